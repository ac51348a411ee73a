/*
 * Builds what a sign offers when read. It takes every tee of every course together with its gap
 * from the sign and picks the nearest by Better. It then fills the card of all holes teed from
 * that same spot. Next it offers the courses whose hole 1 shares that tee and whose hole table has
 * no error, and lists those courses' rounds that are not closed. Kind records the outcome: NoTee,
 * LaterHole, NotReady or Courses. NumberFace and CardText turn the finished view's card into sign
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ShieldGolf.Core
{
    // One selectable course, for menu rows.
    public sealed class CourseOffer
    {
        /// <summary>
        /// 1-based position of the course in the tournament's course list.
        /// </summary>
        public int Number;
        public string Name;
        public int Holes;
        public int Par;
        public int LengthM;
        /// <summary>
        /// Shortest and longest hole in whole metres. MinM stays int.MaxValue when the course has
        /// no holes.
        /// </summary>
        public int MinM;
        public int MaxM;
        public string Line;
    }

    // One row of the card teed up at a sign: one hole at one tee. `Metres` is what the row line
    // shows, or -1 when the hole has no basket to reckon from.
    public sealed class MenuHole
    {
        /// <summary>
        /// 1-based position of the course in the layout.
        /// </summary>
        public int Course;
        public string CourseName;
        public int Hole;
        public int Par;
        public int Metres;
        public string Line;
    }

    public sealed class MenuPlayer
    {
        public string Name;
        public CardStatus Status;
        // Where a player under way is: 1-based, 0 when not playing.
        public int Hole;
        /// <summary>
        /// Filled only for rounds under way, as the stroke total over the holes scored so far.
        /// </summary>
        public int ToPar;
    }

    public sealed class MenuRound
    {
        public string Name;
        public string Creator;
        public bool UnderWay;
        public readonly List<MenuPlayer> Players = new List<MenuPlayer>();
    }

    // What a look at a sign came to. The int values travel on the wire in SG1_MenuState.
    public enum RoundMenuKind
    {
        NoTee,
        LaterHole,
        NotReady,
        Courses
    }

    // Everything one look at the sign offers. `MineName` and `MineWhere` describe the player's own
    // tracked round wherever that round lies.
    public sealed class RoundMenuView
    {
        public RoundMenuKind Kind;
        public string Reason = "";
        public readonly List<CourseOffer> Courses = new List<CourseOffer>();
        public readonly List<MenuRound> Open = new List<MenuRound>();
        public readonly List<MenuRound> UnderWay = new List<MenuRound>();
        public readonly List<MenuHole> TeeHoles = new List<MenuHole>();
        // Rounds left out because the panel has no more rows.
        public int OpenMore;
        public int UnderWayMore;
        public string MineName;
        public string MineWhere;
        // The sign's position.
        public float X;
        public float Y;
        public float Z;
    }

    // What a sign offers: tees within SearchM of it count, and LeaveM is the distance for walking away.
    public static class RoundMenu
    {
        public const float SearchM = 15f;
        public const float LeaveM = 5f;
        // Rows one panel can show.
        public const int RowCap = 8;

        // Metres from a point to the nearest part of a tee box, zero on it.
        static float Gap(V3 p, TeeBox b)
        {
            // Per axis, the distance outside the box, clamped to 0 inside it. Y is ignored.
            // Example: p.X = 12 with the box spanning X 2 to 10 and p.Z inside gives 2.
            float dx = Math.Max(0f, Math.Max(b.MinX - p.X, p.X - b.MaxX));
            float dz = Math.Max(0f, Math.Max(p.Z - b.MaxZ, b.MinZ - p.Z));
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        static float Gap(TeeBox a, TeeBox b)
        {
            float dx = Math.Max(0f, Math.Max(b.MinX - a.MaxX, a.MinX - b.MaxX));
            float dz = Math.Max(0f, Math.Max(b.MinZ - a.MaxZ, a.MinZ - b.MaxZ));
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        static int Metres(float m)
        {
            // Halves round up: 12.5 becomes 13, not 12 as the default rounding would give.
            return (int)Math.Round(m, MidpointRounding.AwayFromZero);
        }

        // What to offer when a sign is read at `signPos`. The nearest tee within SearchM is the one
        // teed up, and only courses whose hole 1 is played from it are offered. `userId` finds the
        // player's own tracked round.
        public static RoundMenuView Look(Tournament t, V3 signPos, string userId)
        {
            RoundMenuView v = new RoundMenuView();
            v.X = signPos.X;
            v.Y = signPos.Y;
            v.Z = signPos.Z;
            // Runs before any early return, so even a NoTee view carries the player's own round.
            FillMine(t, v, userId);
            List<Spot> spots = new List<Spot>();
            // c counts from 1 to match the course numbering. There is one spot for each hole that
            // has a tee.
            for (int c = 1; c <= t.Courses.Count; c++)
            {
                foreach (Hole h in t.Courses[c - 1].Holes.Values)
                {
                    if (!h.HasTee)
                    {
                        continue;
                    }
                    spots.Add(new Spot { Course = c, Hole = h.Number, Box = h.Tee, Gap = Gap(signPos, h.Tee) });
                }
            }

            bool any = false;
            Spot near = default(Spot);
            foreach (Spot s in spots)
            {
                if (!any || Better(s, near))
                {
                    near = s;
                    any = true;
                }
            }
            // Written negated so that a NaN gap also counts as no tee.
            if (!any || !(near.Gap <= SearchM))
            {
                v.Kind = RoundMenuKind.NoTee;
                v.Reason = "No tee near this sign.";
                return v;
            }

            // Every hole teed from the nearest tee, in card order.
            FillCards(t, v, spots, near);

            // Courses, by 1-based number, whose hole 1 tee lies within 1 m of the nearest tee's
            // box, the same tolerance FillCards uses. Each course is listed once. The card is
            // already filled here, so a LaterHole or NotReady view still has rows for CardText.
            List<int> starters = new List<int>();
            foreach (Spot s in spots)
            {
                if (s.Hole == 1 && Gap(s.Box, near.Box) <= 1f && !starters.Contains(s.Course))
                {
                    starters.Add(s.Course);
                }
            }
            if (starters.Count == 0)
            {
                v.Kind = RoundMenuKind.LaterHole;
                v.Reason = Invariant.F("This is the tee of hole {0} ({1}); rounds start at hole 1.", near.Hole, t.Courses[near.Course - 1].Name);
                return v;
            }
            // Sorted so courses are offered in layout order, whatever order the spots were found
            // in.
            starters.Sort();

            List<string> skipped = new List<string>();
            foreach (int n in starters)
            {
                // A course whose hole table reports an error is skipped. The reasons only reach
                // the view when every starting course fails, and then they are joined one per
                // line.
                string error = t.HoleTableError(n);
                if (error != null)
                {
                    skipped.Add(Invariant.F("course {0} is not ready: {1}", n, error));
                    continue;
                }
                v.Courses.Add(Offer(t, n));
            }
            if (v.Courses.Count == 0)
            {
                v.Kind = RoundMenuKind.NotReady;
                v.Reason = string.Join("\n", skipped.ToArray());
            }
            else
            {
                v.Kind = RoundMenuKind.Courses;
                // Must run after v.Courses is filled, because rounds are kept only for offered
                // course names.
                FillRounds(t, v);
            }
            return v;
        }

        // The player's own round, wherever it lies and in whatever state.
        static void FillMine(Tournament t, RoundMenuView view, string userId)
        {
            if (userId == null)
            {
                return;
            }
            // A null round leaves MineName and MineWhere null.
            Round round = t.RoundOf(userId);
            if (round == null)
            {
                return;
            }
            view.MineName = round.Name;
            Card card = round.Cards[userId];
            // HoleIndex counts from 0, hence +1. Every status other than Playing reads "not
            // started".
            view.MineWhere = card.Status == CardStatus.Playing
                ? Invariant.F("hole {0}", card.HoleIndex + 1)
                : "not started";
        }

        // The rounds of the offered courses that are not closed, newest first, split into open
        // rounds and rounds under way. Void cards are left out of rounds under way.
        static void FillRounds(Tournament t, RoundMenuView view)
        {
            // Walks from the end. Once a list already holds RowCap rows, each further round only
            // raises that list's More count.
            for (int i = t.Rounds.Count - 1; i >= 0; i--)
            {
                Round round = t.Rounds[i];
                if (round.Closed || !Offered(view, round.Course))
                {
                    continue;
                }
                bool live = round.UnderWay();
                List<MenuRound> into = live ? view.UnderWay : view.Open;
                if (into.Count >= RoundMenu.RowCap)
                {
                    if (live)
                    {
                        view.UnderWayMore++;
                    }
                    else
                    {
                        view.OpenMore++;
                    }
                    continue;
                }
                MenuRound row = new MenuRound();
                row.Name = round.Name;
                row.Creator = round.CreatorName;
                row.UnderWay = live;
                foreach (Card card in round.Cards.Values)
                {
                    // Void cards are dropped only from rounds under way. Open rounds list every
                    // card.
                    if (live && card.Status == CardStatus.Void)
                    {
                        continue;
                    }
                    MenuPlayer player = new MenuPlayer();
                    player.Name = card.Name;
                    player.Status = card.Status;
                    if (live)
                    {
                        if (card.Status == CardStatus.Playing)
                        {
                            player.Hole = card.HoleIndex + 1;
                        }
                        // Compared against card.Pars(), so the figure covers only the holes scored
                        // so far.
                        player.ToPar = Scorecard.ToPar(card.Scores, card.Pars());
                    }
                    row.Players.Add(player);
                }
                // Ordinal order is case-sensitive: "Zed" sorts before "amy".
                row.Players.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                into.Add(row);
            }
        }

        // Is `course` one the panel offers?
        static bool Offered(RoundMenuView view, string course)
        {
            foreach (CourseOffer o in view.Courses)
            {
                // The round is matched to an offer by course name, ignoring case, not by course
                // number.
                if (string.Equals(o.Name, course, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // Nearer wins; on a tie a tee that starts a round (hole 1) wins, then the lower course and
        // hole, so the pick never depends on the order the places were scanned in.
        static bool Better(Spot a, Spot b)
        {
            // Gaps are compared exactly. A tie needs equal values, for example two tee boxes that
            // both contain the sign and so both have gap 0.
            if (a.Gap != b.Gap)
            {
                return a.Gap < b.Gap;
            }
            bool sa = a.Hole == 1;
            bool sb = b.Hole == 1;
            if (sa != sb)
            {
                return sa;
            }
            if (a.Course != b.Course)
            {
                return a.Course < b.Course;
            }
            return a.Hole < b.Hole;
        }

        // The card the sign tees up: every hole of `spots` whose tee is the same tee as the one
        // nearest. Course in the layout's order, holes within a course in number order.
        static void FillCards(Tournament t, RoundMenuView view, List<Spot> spots, Spot near)
        {
            List<Spot> card = new List<Spot>();
            foreach (Spot s in spots)
            {
                // The nearest spot itself always has gap 0, so the card always holds at least one
                // spot.
                if (Gap(s.Box, near.Box) <= 1f)
                {
                    card.Add(s);
                }
            }
            card.Sort(delegate(Spot a, Spot b)
            {
                // Ascending by course number, then by hole number.
                return a.Course != b.Course ? a.Course - b.Course : a.Hole - b.Hole;
            });
            bool many = card.Count > 1;
            foreach (Spot s in card)
            {
                Course course = t.Courses[s.Course - 1];
                // The hole is looked up again by the number stored in the spot. When there is no
                // entry under that key, the row is left out.
                Hole hole;
                if (!course.Holes.TryGetValue(s.Hole, out hole))
                {
                    continue;
                }
                MenuHole row = new MenuHole();
                row.Course = s.Course;
                row.CourseName = course.Name;
                row.Hole = hole.Number;
                row.Par = hole.Par;
                row.Metres = -1;
                if (hole.HasBasket)
                {
                    // Horizontal length from the tee box centre to the basket, rounded. Example:
                    // centre (0, 0) and basket (30, 40) give 50.
                    row.Metres = Metres(V3.DistXz(Centre(hole.Tee), hole.Origin));
                }
                row.Line = CardLine(row, many);
                view.TeeHoles.Add(row);
            }
        }

        static V3 Centre(TeeBox box)
        {
            return new V3((box.MinX + box.MaxX) / 2f, box.Y, (box.MinZ + box.MaxZ) / 2f);
        }

        // The card row: hole and par, then the length in metres when it is known. The course name
        // only appears when the card holds more than one hole.
        static string CardLine(MenuHole c, bool many)
        {
            // Example rows: "North · hole 3 · par 4 · 87 m" when many is true, and "Hole 3 · par
            // 4" for a lone hole with no basket.
            string pos = many ? Invariant.F("{0} · hole {1}", c.CourseName, c.Hole) : Invariant.F("Hole {0}", c.Hole);
            string line = Invariant.F("{0} · par {1}", pos, c.Par);
            if (c.Metres >= 0)
            {
                line += Invariant.F(" · {0} m", c.Metres);
            }
            return line;
        }

        // The distinct hole numbers of the card, sorted, one "#n" per line. Null when there is no
        // hole with a number.
        public static string NumberFace(IList<MenuHole> holes)
        {
            if (holes == null || holes.Count == 0)
            {
                return null;
            }
            List<int> distinct = new List<int>();
            for (int i = 0; i < holes.Count; i++)
            {
                // Holes numbered 0 or below are ignored, and a number shared by several courses is
                // shown once. Example: holes 3, 1 and 3 give "#1\n#3".
                int n = holes[i].Hole;
                if (n > 0 && !distinct.Contains(n))
                {
                    distinct.Add(n);
                }
            }
            if (distinct.Count == 0)
            {
                return null;
            }
            distinct.Sort();
            string[] lines = new string[distinct.Count];
            for (int i = 0; i < distinct.Count; i++)
            {
                lines[i] = "#" + distinct[i].ToString(CultureInfo.InvariantCulture);
            }
            return string.Join("\n", lines);
        }

        // The findable sheet's body: the card, or why it is empty.
        public static string CardText(RoundMenuView v)
        {
            if (v == null || v.TeeHoles.Count == 0)
            {
                // When there is no view, or the view has no reason, the default text is shown
                // instead.
                return v == null || string.IsNullOrEmpty(v.Reason) ? "No tee near this sign." : v.Reason;
            }
            List<string> lines = new List<string>();
            foreach (MenuHole c in v.TeeHoles)
            {
                lines.Add(c.Line);
            }
            return string.Join("\n", lines.ToArray());
        }

        static CourseOffer Offer(Tournament t, int n)
        {
            Course course = t.Courses[n - 1];
            CourseOffer o = new CourseOffer();
            o.Number = n;
            o.Name = course.Name;
            // Counts every hole in the course, with or without a basket.
            o.Holes = course.Holes.Count;
            o.Par = course.Par;
            o.MinM = int.MaxValue;
            foreach (Hole h in course.Holes.Values)
            {
                // The total adds up the rounded hole lengths, so it can differ from rounding the
                // exact sum. Example: 10.4 m + 10.4 m gives 20, not 21.
                int m = Metres(V3.DistXz(Centre(h.Tee), h.Origin));
                o.LengthM += m;
                o.MinM = Math.Min(o.MinM, m);
                o.MaxM = Math.Max(o.MaxM, m);
            }
            // Example: "1 hole · par 3 · 80 m". With two or more holes, " · holes 60-120 m" is
            // added.
            o.Line = Invariant.F("{0} hole{1} · par {2} · {3} m",
                o.Holes, o.Holes == 1 ? "" : "s", o.Par, o.LengthM);
            if (o.Holes >= 2)
            {
                o.Line += Invariant.F(" · holes {0}-{1} m", o.MinM, o.MaxM);
            }
            return o;
        }

        /// <summary>
        /// One hole's tee, with its gap from the sign in metres.
        /// </summary>
        struct Spot
        {
            public int Course;
            public int Hole;
            public TeeBox Box;
            public float Gap;
        }
    }
}
