/*
 * Shipped disc class lines in the form ClassTable parses, plus a helper that turns a
 * comma-separated prefab list into a set.
 */
using System;
using System.Collections.Generic;

namespace ShieldGolf.Core
{
    public static class DefaultTable
    {
        public const string PuttAlso = "ShieldWood";

        // Prefab names from a comma-separated list, blanks dropped.
        public static HashSet<string> Names(string list)
        {
            // Ordinal comparison makes names case-sensitive; a null list gives an empty set, and "
            // A, ,B,A" gives {A, B}.
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (list == null) return set;
            foreach (var name in list.Split(','))
                if (name.Trim().Length > 0) set.Add(name.Trim());
            return set;
        }

        /// <summary>
        /// ParseLine divides the optional fifth number by 100, so ultimate's 27.3 becomes a 0.273 m
        /// diameter; the other classes keep 0, which FlightModel.Dia reads as the standard disc.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] Lines =
        {
            new KeyValuePair<string, string>("putter",
                "ShieldBronzeBuckler,ShieldIronBuckler,ShieldCarapaceBuckler,ShieldGoldBuckler: 2, 3, 0, 1"),
            new KeyValuePair<string, string>("mid",
                "ShieldWood,ShieldBanded: 5, 4, -1, 1"),
            new KeyValuePair<string, string>("fairway",
                "ShieldSilver: 7, 5, 0, 2"),
            new KeyValuePair<string, string>("driver",
                "ShieldBlackmetal,ShieldFlametal,ShieldGold: 11, 5, -1, 3"),
            new KeyValuePair<string, string>("ultimate",
                "ShieldRoots: 2, 7, -1, 1, 27.3"),
        };
    }
}
