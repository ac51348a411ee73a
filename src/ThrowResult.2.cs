using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf;

/// <summary>
/// What the local thrower is told once the disc stops: the distance from the release point, on screen and, if wanted, in chat.
/// A shield with a ZDO is followed until it lies still, since it can keep moving after the flight has ended.
/// </summary>
public static class ThrowResult
{
    public static void Install()
    {
        // Ended fires for every flight; only the local player's own throws are reported.
        DiscFlight.Ended += f =>
        {
            if (f.Thrower == null || f.Thrower != Player.m_localPlayer) return;
            var data = f.GetComponent<ItemDrop>()?.m_itemData;
            // Falls back to the word "shield" when there is no item data or no localization yet.
            string shield = data is not null && Localization.instance is not null ? Localization.instance.Localize(data.m_shared.m_name) : "shield";
            if (f.ShieldId != ZDOID.None)
            {
                // the shield may still roll on after the flight: follow its ZDO until it has stopped
                Plugin.Instance.StartCoroutine(FollowToRest(f.ShieldId, f.ReleasePoint, shield, f.Finished ? f.transform.position : (Vector3?)null));
                return;
            }
            // Without a ZDO there is nothing to follow, so the flight's own distance is shown, and
            // only for a finished flight.
            if (f.Finished && Plugin.ThrowDistanceOn.Value) ShowThrowDistance(f.Distance, shield);
        };
    }

    private static void ShowThrowDistance(float metres, string shield)
    {
        if (Player.m_localPlayer == null) return;
        Notify.Result(metres.ToString("0") + " m");
        if (Plugin.ThrowDistanceChatOn.Value && Chat.instance != null)
            Chat.instance.SendText(Talker.Type.Shout, "threw " + metres.ToString("0") + " m (" + shield + ")");
    }

    private static System.Collections.IEnumerator FollowToRest(ZDOID id, Vector3 release, string shield, Vector3? flightEnd)
    {
        // Infinity on x marks "no position seen yet"; the first sample then always becomes the
        // anchor.
        var last = flightEnd ?? new Vector3(float.PositiveInfinity, 0, 0);
        var anchor = last;
        float still = 0f, waited = 0f;
        string why = "time";
        if (flightEnd is null)
            Plugin.Log.LogInfo("[shieldgolf] following handed-over shield " + id + " from " + release.ToString("F1"));
        // follow until it has stopped somewhere, or is gone, for at most 30 s
        while (waited < 30f)
        {
            yield return new WaitForSeconds(0.2f);
            waited += 0.2f;
            var z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (z is null) { why = "gone"; break; }
            last = z.GetPosition();
            // Movement over 5 cm from the anchor restarts the stillness clock; small jitter below
            // that adds up as rest.
            if (float.IsInfinity(anchor.x) || (last - anchor).magnitude > 0.05f) { anchor = last; still = 0f; }
            else still += 0.2f;
            // Ten samples of 0.2 s within 5 cm of the anchor make 2 s still, which counts as at
            // rest.
            if (still >= 2f) { why = "rest"; break; }
        }
        // A shield gone on the first sample, with no flight end, leaves no position to report.
        if (float.IsInfinity(last.x)) { Plugin.Log.LogInfo("[shieldgolf] follow " + id + ": no position seen (" + why + ")"); yield break; }
        // Distance is measured flat: height change does not count, so 30 m across and 4 m down
        // reads 30 m.
        var away = last - release; away.y = 0;
        string then = flightEnd is null ? "" : ", " + (last - flightEnd.Value).magnitude.ToString("0.00") + " m on from the flight's end";
        Plugin.Log.LogInfo("[shieldgolf] follow " + id + ": " + why + " after " + waited.ToString("0.0") + " s at " + last.ToString("F2") + ", " + away.magnitude.ToString("0.0") + " m" + then);
        if (Plugin.ThrowDistanceOn.Value) ShowThrowDistance(away.magnitude, shield);
    }
}
