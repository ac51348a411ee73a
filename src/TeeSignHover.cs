/*
 * Rewrites the hover text of course and tee signs and takes over their use key. Hover removes the
 * game's own use prompt and adds a single line naming the mod's action. Interact opens the round
 * menu or the tee card instead of the text editor. Both patches read the sign word first and leave
 * every other sign to the game.
 */
using HarmonyLib;
using UnityEngine;

namespace ShieldGolf
{
    // a course sign gets a button (ours alone, every other piece's prompt
    // untouched). 'Course' opens the round menu; 'Tee' opens the card of
    // the tee this plank stands on
    [HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverText))]
    public static class TeeSignHoverPatch
    {
        private static void Postfix(Sign __instance, ref string __result)
        {
            var word = TeeSign.Word(__instance);
            if (word == TeeSign.SignWord.None) return;
            // the label says what the key does, not the word that answers it
            string action = word == TeeSign.SignWord.Course
                ? "Scored rounds"
                : RoundMenuGui.CardHover(__instance.transform.position);
            // game-specific extras are indented a further step than the piece
            // name, which is where the [key] prompt has just been pushed to
            if (action.IndexOf('\n') >= 0) action = action.Replace("\n", "\n    ");
            // vanilla appends its own prompt: ours replaces it, it never
            // stacks a second 'use'
            string text = __result ?? "";
            string owned = Localization.instance.Localize(
                "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
            // The search runs from the end, so only the last occurrence is cut, the prompt the
            // game appended.
            int at = owned.Length > 0 ? text.LastIndexOf(owned, System.StringComparison.Ordinal) : -1;
            if (at >= 0) text = text.Remove(at, owned.Length);
            // the action is its own line under the piece name
            string use = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>]");
            text += "\n" + use + " " + action;
            // whoever has access to the spot can still edit the text
            if (PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false))
                text += Localization.instance.Localize(
                    "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Edit text");
            __result = text;
        }
    }

    [HarmonyPatch(typeof(Sign), nameof(Sign.Interact))]
    public static class TeeSignInteractPatch
    {
        private static bool Prefix(Sign __instance, bool hold, bool alt, ref bool __result)
        {
            var word = TeeSign.Word(__instance);
            // Hold and the alternate key fall through to the game, which keeps the Edit text
            // prompt working; a sign with no word, or no local player, does too.
            if (hold || alt || word == TeeSign.SignWord.None) return true;
            if (Player.m_localPlayer == null) return true;
            if (word == TeeSign.SignWord.Course) RoundMenuGui.Open(__instance);
            else RoundMenuGui.OpenCard(__instance);
            // Returning false skips the game's Interact, so the true set here is what the caller
            // sees as handled.
            __result = true;
            return false;
        }
    }
}
