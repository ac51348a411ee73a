/*
 * Converts between the game's ZDOID and the core's string shield id, and holds the synced key
 * under which a thrown shield records its thrower.
 */
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
    public static class ShieldZdo
    {
        public static readonly int ThrowerHash = "shieldgolf_thrower".GetStableHashCode();

        public static string Id(ZDOID z)
        {
            return ThrownShield.Id(z.UserID, z.ID);
        }

        public static bool TryParseId(string shield, out ZDOID id)
        {
            // Set first, so a failed parse leaves the id as ZDOID.None.
            id = ZDOID.None;
            if (!ThrownShield.TryParseId(shield, out long user, out uint idNum)) return false;
            id = new ZDOID(user, idNum);
            return true;
        }
    }
}
