using UnityEngine;

namespace ShieldGolf {
  /// <summary>
  /// Player messages through <see cref="MessageHud"/>'s centre text — every
  /// place the mod answers the player: mode switch, round commands, the
  /// last-throw rings.  Results stack for a few seconds, up to three lines;
  /// other centre text — refusals, mode changes — replaces the stack rather
  /// than joining it, so it never reads last round's score into a message of
  /// its own.
  /// </summary>
  public static class Notify {
    const float CenterShows = 4f;
    const int MaxResultLines = 3;
    const string RefusalColour = "#ffb060";

    static string _result;
    static float _resultAt = -100f;

    public static void Mode(string text) => Center(text, false);

    public static void Result(string text) {
      // A result within 4 s of the previous one stacks under it; after that it starts fresh.
      string both = _result != null && Time.time - _resultAt < CenterShows ? _result + "\n" + text : text;
      string[] lines = both.Split('\n');
      // Keeps only the last three lines: with four stacked, the oldest is dropped.
      if (lines.Length > MaxResultLines) both = string.Join("\n", lines, lines.Length - MaxResultLines, MaxResultLines);
      // Center clears _result, so it is set again only afterwards; Mode and Refusal leave it
      // cleared and the next result starts alone.
      Center(both, true);
      _result = both;
      _resultAt = Time.time;
    }

    public static void Refusal(string text) => Center("<color=" + RefusalColour + ">" + text + "</color>", true);

    /// <summary>
    /// A thing to press, through the top-left message list rather than the
    /// centre text, so it never covers the middle of the screen, where the
    /// throw is being watched.
    /// </summary>
    public static void Hint(string text) {
      if (Player.m_localPlayer == null || MessageHud.instance == null) return;
      MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
    }

    static void Center(string text, bool log) {
      if (Player.m_localPlayer == null || MessageHud.instance == null) return;
      _result = null;
      MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, log);
    }
  }
}
