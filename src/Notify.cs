/*
 * Shows messages on the game's HUD. Every centre message goes through Center, which also ends the
 * current stack of results. Result adds a line to the results still on screen, keeping at most
 * three, Refusal tints its text, and Hint writes to the top left.
 */
using UnityEngine;

namespace ShieldGolf
{
    public static class Notify
    {
        private const float CenterShows = 4f;
        private const string RefusalColour = "#ffb060";
        private const int MaxResultLines = 3;

        private static string _result;
        /// <summary>
        /// The start value of -100 means the first Result never counts as recent.
        /// </summary>
        private static float _resultAt = -100f;

        public static void Mode(string text)
        {
            Center(text, false);
        }

        public static void Result(string text)
        {
            // If "A" was shown 2 s ago and "B" arrives, the text is "A\nB"; after 4 s only "B" is
            // shown. With "A\nB\nC" on screen, adding "D" keeps the last three lines: "B\nC\nD".
            string shown = _result != null && Time.time - _resultAt < CenterShows ? _result + "\n" + text : text;
            string[] lines = shown.Split('\n');
            if (lines.Length > MaxResultLines)
                shown = string.Join("\n", lines, lines.Length - MaxResultLines, MaxResultLines);
            // Center clears _result, so the stack is stored only after the call.
            Center(shown, true);
            _result = shown;
            _resultAt = Time.time;
        }

        public static void Refusal(string text)
        {
            Center("<color=" + RefusalColour + ">" + text + "</color>", true);
        }

        public static void Hint(string text)
        {
            if (Player.m_localPlayer == null || MessageHud.instance == null)
                return;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
        }

        private static void Center(string text, bool log)
        {
            // Without a player or a HUD nothing is shown and the stack is left as it is.
            if (Player.m_localPlayer == null || MessageHud.instance == null)
                return;
            // Any other centre message ends the stack, so the next Result starts a fresh one.
            _result = null;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, log);
        }
    }
}
