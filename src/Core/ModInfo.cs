/*
 * Holds the mod's identity and the game build it targets, and reads the running game's version
 * string to check it against BuiltFor.
 */
using System;

namespace ShieldGolf.Core
{
    /// Name/version constants and tiny helpers. No IO, no Unity.
    public static class ModInfo
    {
        public const string Name = "ShieldGolf";
        public const string Version = "2.9.0";

        /// The game's own version, last built and run on. The mod's version is its own
        /// (above); this one tags the mod to the game build it has actually run on.
        public const string BuiltFor = "1.0.21";

        public const int Protocol = 5;

        /// The game's number out of its VersionString: the leading token, with the build's
        /// prefix cut ("prod-1.0.21" -> "1.0.21"). Empty when there is nothing to read.
        public static string GameNumber(string versionString)
        {
            // Only the first whitespace-separated token is kept, and a dash prefix is cut only
            // when the token starts with a letter. "Beta-1.0.21 x" gives "1.0.21", while
            // "1.0.21-rc" stays as it is.
            if (string.IsNullOrEmpty(versionString)) return "";
            var v = versionString.Trim();
            int cut = v.IndexOfAny(new[] { ' ', '\n', '\r', '\t' });
            if (cut >= 0) v = v.Substring(0, cut);
            int dash = v.IndexOf('-');
            if (dash > 0 && char.IsLetter(v[0])) v = v.Substring(dash + 1);
            return v;
        }

        /// True when the running game is the build the mod was last built and run on.
        public static bool IsBuiltFor(string versionString)
        {
            return GameNumber(versionString) == BuiltFor;
        }
    }
}
