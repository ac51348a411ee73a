/*
 * Describes buildable baskets as data. A BasketDesign names the building piece for each role plus
 * a few shape numbers, Pieces lists the pieces its kind uses, and BasketDesigns holds nine fixed
 * designs reached by their 1-based number. The ring designs come from one factory that fixes their
 * shared parts, so only their crown, long hanger and shape numbers differ, and Names turns the
 * whole table into a one-line list.
 */
namespace ShieldGolf.Core
{
    /// <summary>
    /// Ring has no case of its own in Pieces; it takes the default branch.
    /// </summary>
    public enum BasketKind { Funnel, Tray, Gallows, Backboard, Ring }

    // A basket design: what it is built from and, for the ring ones, its shape.
    public struct BasketDesign
    {
        public int Number;
        public string Name;
        public BasketKind Kind;
        // The part for each role; unused roles stay null.
        public string Pole, Roof, Crown, Hanger, Rim, Tray, Post, Beam, Wall, Tile, LongHanger;
        public float Low;
        public float Slope;
        public float Lean;
        public float? BandOverRim;
        public float Side;
        public int Chains;                // chain hangers, spaced around the ring
        public float SlantSink;
        public int Tiles;
        public int Rows;
        public int Hangers;

        /// <summary>
        /// Only designs 8 (0.3) and 9 (1) are slanted; the others leave SlantSink at 0.
        /// </summary>
        public bool Slanted { get { return SlantSink > 0; } }

        // What this basket is built from.
        public string[] Pieces
        {
            get
            {
                // Each read builds a new array in the order shown, and a role the design left
                // unset comes through as null; design 3 gives post, beam, hanger, tray, rim.
                switch (Kind)
                {
                    case BasketKind.Funnel: return new[] { Pole, Roof, Crown, Hanger, Rim };
                    case BasketKind.Tray: return new[] { Pole, Tray, Rim, Crown };
                    case BasketKind.Gallows: return new[] { Post, Beam, Hanger, Tray, Rim };
                    case BasketKind.Backboard: return new[] { Pole, Post, Roof, Wall, Beam };
                    default: return new[] { Pole, Crown, Hanger, Beam, Tile, LongHanger };
                }
            }
        }
    }

    public static class BasketDesigns
    {
        /// <summary>
        /// Must equal the length of All, since Get accepts 1 to Count.
        /// </summary>
        public const int Count = 9;

        /// <summary>
        /// Every ring shares the pole, hanger, beam and tile pieces and Low 0.6, Slope 10; the
        /// arguments fill in the rest.
        /// </summary>
        static BasketDesign Ring(int number, string name, string crown, string longHanger, float lean,
            float? bandOverRim, float side, int chains, float slantSink) => new BasketDesign
            {
                Number = number, Name = name, Kind = BasketKind.Ring,
                Pole = "wood_pole_log_4", Crown = crown, Hanger = "wood_pole_log", Beam = "wood_beam_1",
                Tile = "wood_floor_1x1", LongHanger = longHanger,
                Low = 0.6f, Slope = 10,
                Lean = lean, BandOverRim = bandOverRim, Side = side, Chains = chains, SlantSink = slantSink,
            };

        /// <summary>
        /// Numbers are 1-based: Get(1) is All[0], and 0 or anything above Count throws
        /// IndexOutOfRangeException. The struct comes back as a copy, so changing it leaves the
        /// table alone.
        /// </summary>
        public static BasketDesign Get(int number) { return All[number - 1]; }

        public static string Names()
        {
            var parts = new string[All.Length];
            // Gives "1 iron funnel, 2 iron tray, 3 gallows, ..." in table order.
            for (int i = 0; i < All.Length; i++) parts[i] = All[i].Number + " " + All[i].Name;
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Order must follow Number, since Get indexes by Number - 1.
        /// </summary>
        private static readonly BasketDesign[] All =
        {
            new BasketDesign
            {
                Number = 1, Name = "iron funnel", Kind = BasketKind.Funnel,
                Pole = "wood_pole_log_4", Roof = "wood_roof_icorner", Crown = "woodiron_beam",
                Hanger = "woodiron_pole", Rim = "wood_wall_log_4x0.5", Low = 0.6f,
            },
            new BasketDesign
            {
                Number = 2, Name = "iron tray", Kind = BasketKind.Tray,
                Pole = "woodiron_pole", Tray = "iron_floor_2x2", Rim = "woodiron_beam", Crown = "woodiron_beam",
                Low = 0.8f, Tiles = 2,
            },
            new BasketDesign
            {
                Number = 3, Name = "gallows", Kind = BasketKind.Gallows,
                Post = "wood_pole_log_4", Beam = "wood_wall_log_4x0.5", Hanger = "woodiron_pole",
                Tray = "iron_floor_2x2", Rim = "woodiron_beam", Hangers = 4,
            },
            new BasketDesign
            {
                Number = 4, Name = "backboard", Kind = BasketKind.Backboard,
                Pole = "wood_pole_log", Post = "wood_pole_log_4", Roof = "wood_roof_icorner",
                Wall = "wood_wall_half", Beam = "wood_wall_log_4x0.5", Low = 0.6f, Rows = 2,
            },
            new BasketDesign
            {
                Number = 5, Name = "wood funnel", Kind = BasketKind.Funnel,
                Pole = "wood_pole_log_4", Roof = "wood_roof_icorner", Crown = "wood_beam",
                Hanger = "wood_pole2", Rim = "wood_wall_log_4x0.5", Low = 0.6f,
            },
            Ring(6, "wood ring", "wood_beam", "wood_pole_log_4", 45, null, BasketLayout.RingSide, 16, 0f),
            Ring(7, "small wood ring", "wood_beam_1", "wood_pole_log", 30, 2, BasketLayout.SmallRingSide, 16, 0f),
            Ring(8, "light wood ring", "wood_beam", "wood_log_67", 30, 2, BasketLayout.SmallRingSide, 8, BasketLayout.LightRingSink),
            Ring(9, "lowered light wood ring", "wood_beam", "wood_log_67", 30, 2, BasketLayout.SmallRingSide, 8, BasketLayout.LoweredLightRingSink),
        };
    }
}
