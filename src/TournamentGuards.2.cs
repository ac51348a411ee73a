/*
 * Three Harmony prefixes on tree, log and destructible damage share Allow, whose false return
 * skips the game's damage method. Hits are refused only when the local player struck them during a
 * playing round. One shared timestamp limits the notice to one per three seconds across all three
 * patches, and any exception lets the hit through.
 */
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf;

/// <summary>
/// While the local player's round is in play, their hits leave trees, logs and destructible trees alone: the course stays
/// as it is.
/// </summary>
public static class TournamentGuards
{
    private static float _lastMessage = -100f;

    public static bool RoundInPlay => TournamentClient.On && TournamentClient.State.Mine is { Status: RoundStatus.Playing };

    private static bool Allow(HitData hit)
    {
        try
        {
            var me = Player.m_localPlayer;
            if (me == null || hit is null || hit.GetAttacker() != me || !RoundInPlay) return true;
            // With a notice at 10.0 s, a hit at 12.5 s is blocked silently, and only a hit after
            // 13.0 s shows the notice again.
            if (Time.time - _lastMessage > 3f)
            {
                _lastMessage = Time.time;
                Notify.Refusal("Not during a scored round: the course stays as it is");
            }
            return false;
        }
        catch { return true; }
    }

    [HarmonyPatch(typeof(TreeBase), "Damage")]
    private static class TreeBasePatch
    {
        private static bool Prefix(HitData hit) => Allow(hit);
    }

    [HarmonyPatch(typeof(TreeLog), "Damage")]
    private static class TreeLogPatch
    {
        private static bool Prefix(HitData hit) => Allow(hit);
    }

    [HarmonyPatch(typeof(Destructible), "Damage")]
    private static class DestructiblePatch
    {
        /// <summary>
        /// Destructibles without the Tree flag never reach Allow, so they always take damage.
        /// </summary>
        private static bool Prefix(Destructible __instance, HitData hit)
            => __instance == null || ((__instance.GetDestructibleType() & DestructibleType.Tree) == 0) || Allow(hit);
    }
}
