/*
 * Reports the local player's throw distances on screen through Notify and, when enabled, as a chat
 * shout. A handed-over disc is measured horizontally from the release point once it settles;
 * otherwise the finished flight's own Distance is used.
 */
using System.Collections;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
    // Reports how far each throw by the local player went. A disc handed over to
    // another machine is followed through its ZDO until it comes to rest; otherwise
    // the flight's own distance is shown when it finishes.
    public static class ThrowResult
    {
        /// <summary>
        /// Each call adds another handler to DiscFlight.Ended.
        /// </summary>
        public static void Install() =>
            DiscFlight.Ended += f =>
            {
                if (f.Thrower == null || f.Thrower != Player.m_localPlayer) return;

                var item = f.GetComponent<ItemDrop>()?.m_itemData;
                // Without item data or localization, the name falls back to shield.
                var name = item != null && Localization.instance != null
                    ? Localization.instance.Localize(item.m_shared.m_name) : "shield";

                // The flight's end is passed only when the flight finished here, so the log can
                // show how far the disc moved after that point.
                if (f.ShieldId != ZDOID.None)       // the disc is handed over: follow it to rest
                    Plugin.Instance.StartCoroutine(FollowToRest(f.ShieldId, f.ReleasePoint, name, f.Finished ? f.transform.position : (Vector3?)null));
                else if (f.Finished && Plugin.ThrowDistanceOn.Value)
                    ShowThrowDistance(f.Distance, name);
            };

        private static void ShowThrowDistance(float metres, string shield)
        {
            if (Player.m_localPlayer == null) return;       // no local player any more

            Notify.Result(Invariant.F("{0:0} m", metres));

            if (Plugin.ThrowDistanceChatOn.Value && Chat.instance != null)
                Chat.instance.SendText(Talker.Type.Shout, Invariant.F("threw {0:0} m ({1})", metres, shield));
        }

        // Polls the disc's position until it has stood still for two seconds, is gone, or
        // thirty seconds have passed, then reports the distance from the release point.
        private static IEnumerator FollowToRest(ZDOID id, Vector3 release, string shield, Vector3? flightEnd)
        {
            // positiveInfinity marks that no position has been seen yet; without a flight end, the
            // first polled position becomes the anchor.
            var last = flightEnd ?? Vector3.positiveInfinity;
            var anchor = last;
            float still = 0f, waited = 0f;
            var why = "time";

            if (flightEnd == null)
                Plugin.Log.LogInfo($"[shieldgolf] following handed-over shield {id} from {release:F1}");

            while (waited < 30f)
            {
                yield return new WaitForSeconds(0.2f);
                waited += 0.2f;

                var zdo = ZDOMan.instance?.GetZDO(id);
                if (zdo == null) { why = "gone"; break; }

                last = zdo.GetPosition();
                // Moving more than 0.05 from the anchor resets the stillness count, so about two
                // seconds of 0.2 s polls within that range count as rest.
                if (float.IsInfinity(anchor.x) || (last - anchor).magnitude > 0.05f) { anchor = last; still = 0f; }
                else still += 0.2f;
                if (still >= 2f) { why = "rest"; break; }
            }

            // When there was no flight end and the ZDO was gone on the first poll, nothing is
            // reported.
            if (float.IsInfinity(last.x)) { Plugin.Log.LogInfo($"[shieldgolf] follow {id}: no position seen ({why})"); yield break; }

            // Height is dropped, so the distance is horizontal: a disc that lands 30 out and 4
            // below the release reports 30 m.
            var far = last - release; far.y = 0f;
            var past = flightEnd != null ? string.Format(", {0:0.00} m on from the flight's end", (last - flightEnd.Value).magnitude) : "";
            Plugin.Log.LogInfo($"[shieldgolf] follow {id}: {why} after {waited:0.0} s at {last:F2}, {far.magnitude:0.0} m{past}");
            if (Plugin.ThrowDistanceOn.Value) ShowThrowDistance(far.magnitude, shield);
        }
    }
}
