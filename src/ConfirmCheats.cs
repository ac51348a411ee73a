/*
 * Brings back the game's confirmcheats warning, which the game skips whenever a mod is loaded:
 * with [safety] confirm_cheats on, the skip is undone, so a cheat command is refused with the
 * game's own warning until confirmcheats has flagged the character. Off, the game's own
 * behaviour stands.
 */
using HarmonyLib;

namespace ShieldGolf
{
    public static class ConfirmCheats
    {
        [HarmonyPatch(typeof(Terminal), "SkipCheatWarning")]
        private static class SkipCheatWarningPatch
        {
            private static void Postfix(ref bool __result)
            {
                if (Plugin.ConfirmCheatsOn.Value) __result = false;
            }
        }
    }
}
