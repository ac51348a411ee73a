/*
 * Resumes disc flights on whichever client owns the disc. A postfix on ItemDrop.Start turns off
 * auto-pickup for drops that carry a thrower ID, and it adds this watcher to drops whose prefab
 * name is a configured disc class. The watcher reads the stored state string and its timestamp,
 * then either clears that state or adds a DiscFlight and resumes from it.
 */
using System;
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
    /// <summary>
    /// Lives on every disc. When the owner holds a disc that has no flight
    /// running but carries a fresh flight state in its ZDO, the flight is
    /// resumed from that state; stale or mismatched state is cleared.
    /// Checked every tenth of a second.
    /// </summary>
    public class DiscWatcher : MonoBehaviour
    {
        private const float CheckEverySec = 0.1f;

        /// <summary>Older than this the stored flight state is stale.</summary>
        private const double MaxStateAgeSec = 1;

        private ZNetView _nview;
        private float _timer;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void FixedUpdate()
        {
            // The timer resets to zero rather than subtracting, so checks are at least 0.1 s
            // apart.
            _timer += Time.fixedDeltaTime;
            if (_timer < CheckEverySec)
                return;
            _timer = 0f;

            // Only the ZDO's owner resumes a flight, and a running DiscFlight means there is
            // nothing to resume.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || GetComponent<DiscFlight>() != null)
                return;

            ZDO zdo = _nview.GetZDO();
            string state = zdo.GetString("shieldgolf_state", "");
            if (state.Length == 0)
                return;

            // Stale, unreadable or another class's state is scrapped.
            long stamp = zdo.GetLong("shieldgolf_stamp", 0);
            // The age is ZNet time in ticks minus the stamp, in seconds. Without ZNet, or with a
            // missing stamp of 0, the state counts as stale.
            double age = ZNet.instance != null ? (ZNet.instance.GetTime().Ticks - stamp) / (double)TimeSpan.TicksPerSecond : double.MaxValue;
            if (age > MaxStateAgeSec || !FlightState.TryDecode(state, out FlightState flight) ||
                !Plugin.Classes.TryGetValue(Utils.GetPrefabName(gameObject), out DiscClass c) ||
                c.Name != flight.ClassName)
            {
                // Only the state string is cleared; an empty string stops later checks early.
                zdo.Set("shieldgolf_state", "");
                return;
            }

            gameObject.AddComponent<DiscFlight>().Resume(c, flight);
        }

        [HarmonyPatch(typeof(ItemDrop), "Start")]
        private static class ItemDropStartPatch
        {
            private static void Postfix(ItemDrop __instance)
            {
                if (__instance == null)
                    return;
                // A thrown disc is not picked up automatically.
                try
                {
                    ZDO zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
                    // A nonzero thrower ID marks the drop as thrown. A failure is logged, and the
                    // watcher is still attached.
                    if (zdo != null && zdo.GetLong(ShieldZdo.ThrowerHash, 0L) != 0)
                        __instance.m_autoPickup = false;
                }
                catch (Exception e) { Plugin.Log.LogError($"[shieldgolf] auto-pickup guard failed: {e.Message}"); }

                // This guard keeps a drop from getting two watchers.
                if (__instance.GetComponent<DiscWatcher>() != null)
                    return;
                string name = Utils.GetPrefabName(__instance.gameObject);
                if (Plugin.Classes.ContainsKey(name))
                    __instance.gameObject.AddComponent<DiscWatcher>();
            }
        }
    }
}
