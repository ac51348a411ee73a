/*
 * Three Harmony prefixes on tree, log and destructible damage all call Allow, which cancels a hit
 * only when the attacker is the local player and their card is playing.
 */
using ShieldGolf.Core;
using UnityEngine;
using HarmonyLib;

namespace ShieldGolf
{
    // a scored round owns the world it plays: the local player's hits on
    // trees, logs and tree-type destructibles are refused while a round is
    // on the server's books
    public static class TournamentGuards
    {
        public static bool RoundInPlay
        {
            get
            {
                // On already requires State, so State.Mine can be read here.
                return TournamentClient.On && TournamentClient.State.Mine != null
                    && TournamentClient.State.Mine.Status == CardStatus.Playing;
            }
        }

        private static float _lastMessage = -100f;

        private static bool Allow(HitData hit)
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null || hit == null || hit.GetAttacker() != me) return true;     // nothing that is not mine
                if (!RoundInPlay) return true;
                // The refusal message shows at most once every three seconds, but every refused
                // hit is still cancelled.
                if (Time.time - _lastMessage > 3f) { _lastMessage = Time.time; Notify.Refusal("Not during a scored round: the course stays as it is"); }
                return false;
            }
            catch { return true; }    // a failing guard never blocks the hit
        }

        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
        private static class TreeBasePatch { private static bool Prefix(HitData hit) { return Allow(hit); } }

        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
        private static class TreeLogPatch { private static bool Prefix(HitData hit) { return Allow(hit); } }

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        private static class DestructiblePatch
        {
            private static bool Prefix(Destructible __instance, HitData hit)
            {
                // Destructibles without the Tree flag pass without calling Allow; the type is
                // tested as a bit flag, so any type that includes Tree is guarded.
                return __instance == null || (__instance.GetDestructibleType() & DestructibleType.Tree) == 0
                    || Allow(hit);
            }
        }
    }
}
