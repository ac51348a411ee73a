/*
 * Formats text with the invariant culture, so numbers the mod writes or shows read the same
 * whatever the player's locale.
 */
using System.Globalization;

namespace ShieldGolf.Core
{
    /// Locale-independent number formatting for every string the mod persists or errors on.
    public static class Invariant
    {
        /// string.Format with CultureInfo.InvariantCulture.
        public static string F(string fmt, params object[] a)
        {
            return string.Format(CultureInfo.InvariantCulture, fmt, a);
        }
    }
}
