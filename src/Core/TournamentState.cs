/*
 * The save file's root and its mapping to and from Tournament through the Snapshot.cs shapes. From
 * copies the courses and rounds out, ToTournament builds them back, and Validate says why a file
 * read from disk cannot be used, before ToTournament can trip on it. Top-level holes are a
 * schema 1 file's single layout, which ToTournament turns into the first course. FileName,
 * SafeWorld and ShouldMoveLegacy settle the per-world file name and the move of the old shared
 * file.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ShieldGolf.Core
{
    /// <summary>
    /// The whole tournament as saved: plain fields named as they appear in the JSON.
    /// </summary>
    public sealed class TournamentState
    {
        /// <summary>
        /// The layout written now. A schema 1 file is upgraded by the loader before Validate sees
        /// it, and any other number is refused.
        /// </summary>
        public const int Schema = 2;

        public int               schema;
        /// <summary>
        /// A schema 1 file's holes, kept as the first course. From leaves this empty.
        /// </summary>
        public List<HoleState>   holes   = new List<HoleState>();
        public List<CourseState> courses = new List<CourseState>();
        public List<RoundState>  rounds  = new List<RoundState>();
        /// <summary>
        /// The event log, newest last. Null when the file has none.
        /// </summary>
        public List<string>      log;

        /// <summary>
        /// "tournament-{world}.json". An empty world name gives "tournament-.json", which never
        /// names the old shared tournament.json.
        /// </summary>
        public static string FileName(string world)
        {
            return "tournament-" + SafeWorld(world) + ".json";
        }

        /// <summary>
        /// The world name fit for a file name: letters, digits, '-' and '_' stay, and every other
        /// character becomes '_'. Null gives "".
        /// </summary>
        public static string SafeWorld(string world)
        {
            var sb = new StringBuilder();
            foreach (char c in world ?? "")
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return sb.ToString();
        }

        /// <summary>
        /// The old shared file is read in place of the world's only while the world has no file
        /// of its own.
        /// </summary>
        public static bool ShouldMoveLegacy(bool worldExists, bool legacyExists)
        {
            return !worldExists && legacyExists;
        }

        public static TournamentState From(Tournament t)
        {
            var s = new TournamentState { schema = Schema, log = new List<string>() };
            foreach (Course c in t.Courses)
            {
                var cs = new CourseState { name = c.Name, holes = new List<HoleState>() };
                foreach (Hole h in c.Holes.Values) cs.holes.Add(ToState(h));
                s.courses.Add(cs);
            }
            foreach (Round r in t.Rounds)
            {
                var rs = new RoundState
                {
                    name = r.Name, creator = r.Creator, creatorName = r.CreatorName, layout = r.Course,
                    createdAt = r.CreatedAt, closed = r.Closed,
                    holes = ToStates(r.Holes), rounds = new List<CardState>(),
                };
                foreach (Card c in r.Cards.Values) rs.rounds.Add(ToState(c));
                s.rounds.Add(rs);
            }
            return s;
        }

        /// <summary>
        /// Expects a state that Validate passed.
        /// </summary>
        public Tournament ToTournament()
        {
            var t = new Tournament();
            if (holes.Count > 0)
            {
                var first = new Course { Name = Tournament.FirstCourseName };
                foreach (HoleState h in holes) first.Holes[h.number] = ToHole(h);
                t.Courses.Add(first);
            }
            foreach (CourseState cs in courses)
            {
                var c = new Course { Name = cs.name };
                foreach (HoleState h in cs.holes) c.Holes[h.number] = ToHole(h);
                t.Courses.Add(c);
            }
            foreach (RoundState rs in rounds)
            {
                var r = new Round
                {
                    Name = rs.name, Creator = rs.creator, CreatorName = rs.creatorName, Course = rs.layout,
                    CreatedAt = rs.createdAt, Closed = rs.closed, Holes = ToHoles(rs.holes),
                };
                foreach (CardState cs in rs.rounds) r.Cards[cs.userId] = ToCard(cs);
                t.Rounds.Add(r);
            }
            return t;
        }

        /// <summary>
        /// Why this state cannot be loaded, or null when ToTournament can build it.
        /// </summary>
        public string Validate()
        {
            if (schema != Schema) return Invariant.F("schema {0}, this build reads {1}", schema, Schema);
            if (holes == null) return "no holes list";
            if (courses == null) return "no courses list";
            if (rounds == null) return "no rounds list";
            string why = HolesError(holes, "holes");
            if (why != null) return why;
            for (int i = 0; i < courses.Count; i++)
            {
                CourseState c = courses[i];
                string at = Invariant.F("course {0}", i + 1);
                if (c == null) return at + " is empty";
                if (string.IsNullOrWhiteSpace(c.name)) return at + " has no name";
                if (c.holes == null) return at + " has no holes list";
                why = HolesError(c.holes, at);
                if (why != null) return why;
            }
            for (int i = 0; i < rounds.Count; i++)
            {
                RoundState r = rounds[i];
                string at = Invariant.F("round {0}", i + 1);
                if (r == null) return at + " is empty";
                if (string.IsNullOrWhiteSpace(r.name)) return at + " has no name";
                at = "round " + r.name;
                if (r.holes == null) return at + " has no holes list";
                if (r.rounds == null) return at + " has no cards list";
                why = HolesError(r.holes, at);
                if (why != null) return why;
                var users = new HashSet<string>();
                foreach (CardState c in r.rounds)
                {
                    if (c == null) return at + " has an empty card";
                    if (string.IsNullOrEmpty(c.userId)) return at + " has a card with no user";
                    if (!users.Add(c.userId)) return at + " has two cards for " + c.userId;
                    why = CardError(c, at + ", card of " + c.userId);
                    if (why != null) return why;
                }
            }
            return null;
        }

        static string CardError(CardState c, string at)
        {
            if (c.status == null || !Enum.IsDefined(typeof(CardStatus), c.status))
                return at + ": no card status " + (c.status ?? "(none)");
            if (c.holes == null || c.holes.Count == 0) return at + " has no holes";
            string why = HolesError(c.holes, at);
            if (why != null) return why;
            if (c.holeIndex < 0 || c.holeIndex >= c.holes.Count)
                return Invariant.F("{0}: hole index {1} of {2} holes", at, c.holeIndex, c.holes.Count);
            if (c.card == null) return at + " has no scores list";
            if (c.card.Count > c.holes.Count)
                return Invariant.F("{0}: {1} scores for {2} holes", at, c.card.Count, c.holes.Count);
            if (c.strokes < 0 || c.faults < 0) return at + ": a negative count";
            if (!IsVector(c.lie) || !IsVector(c.rest)) return at + ": a position is not three numbers";
            return null;
        }

        static string HolesError(List<HoleState> list, string at)
        {
            var seen = new HashSet<int>();
            foreach (HoleState h in list)
            {
                if (h == null) return at + " has an empty hole";
                if (h.number < 1) return Invariant.F("{0}: hole number {1}", at, h.number);
                if (!seen.Add(h.number)) return Invariant.F("{0}: hole {1} twice", at, h.number);
                if (h.par < 1) return Invariant.F("{0}: hole {1} has par {2}", at, h.number, h.par);
                if (!IsVector(h.origin)) return Invariant.F("{0}: hole {1}'s origin is not three numbers", at, h.number);
                if (h.hasTee && h.tee == null) return Invariant.F("{0}: hole {1} has no tee box", at, h.number);
                if (h.hasBasket && (h.design < 1 || h.design > BasketDesigns.Count))
                    return Invariant.F("{0}: hole {1} has basket design {2}", at, h.number, h.design);
                if (h.hasBasket && h.@catch == null) return Invariant.F("{0}: hole {1} has no catch", at, h.number);
            }
            return null;
        }

        /// <summary>
        /// Absent reads as zero, so only a present vector needs three parts.
        /// </summary>
        static bool IsVector(float[] v)
        {
            return v == null || v.Length == 3;
        }

        static float[] ToArray(V3 v) { return new[] { v.X, v.Y, v.Z }; }
        static V3 ToV3(float[] v) { return v == null ? V3.Zero : new V3(v[0], v[1], v[2]); }

        static HoleState ToState(Hole h)
        {
            return new HoleState
            {
                number = h.Number, par = h.Par, design = h.Design, basketId = h.BasketId,
                origin = ToArray(h.Origin), yaw = h.YawDeg,
                @catch = new CatchState { round = h.Catch.Round, radius = h.Catch.Radius, halfX = h.Catch.HalfX,
                    halfZ = h.Catch.HalfZ, low = h.Catch.Low, high = h.Catch.High },
                tee = new TeeState { minX = h.Tee.MinX, maxX = h.Tee.MaxX, minZ = h.Tee.MinZ, maxZ = h.Tee.MaxZ, y = h.Tee.Y },
                hasTee = h.HasTee, hasBasket = h.HasBasket,
            };
        }

        static Hole ToHole(HoleState h)
        {
            var hole = new Hole
            {
                Number = h.number, Par = h.par, Design = h.design, BasketId = h.basketId,
                Origin = ToV3(h.origin), YawDeg = h.yaw, HasTee = h.hasTee, HasBasket = h.hasBasket,
            };
            if (h.@catch != null)
                hole.Catch = new Catch { Round = h.@catch.round, Radius = h.@catch.radius, HalfX = h.@catch.halfX,
                    HalfZ = h.@catch.halfZ, Low = h.@catch.low, High = h.@catch.high };
            if (h.tee != null)
                hole.Tee = new TeeBox { MinX = h.tee.minX, MaxX = h.tee.maxX, MinZ = h.tee.minZ, MaxZ = h.tee.maxZ, Y = h.tee.y };
            return hole;
        }

        static List<HoleState> ToStates(List<Hole> list)
        {
            var l = new List<HoleState>();
            foreach (Hole h in list) l.Add(ToState(h));
            return l;
        }

        static List<Hole> ToHoles(List<HoleState> list)
        {
            var l = new List<Hole>();
            foreach (HoleState h in list) l.Add(ToHole(h));
            return l;
        }

        static CardState ToState(Card c)
        {
            return new CardState
            {
                userId = c.UserId, name = c.Name, status = c.Status.ToString(), why = c.Why, shield = c.Shield,
                playerId = c.PlayerId, holes = ToStates(c.Holes), holeIndex = c.HoleIndex,
                strokes = c.Strokes, faults = c.Faults, card = new List<int>(c.Scores),
                lie = ToArray(c.Lie), rest = ToArray(c.Rest),
                hasLie = c.HasLie, holeOpen = c.HoleOpen, throwOpen = c.ThrowOpen, inHand = c.InHand,
                noShield = c.NoShield, lieOnBasket = c.LieOnBasket,
                startedAt = c.StartedAt, finishedAt = c.FinishedAt,
            };
        }

        static Card ToCard(CardState c)
        {
            return new Card
            {
                UserId = c.userId, Name = c.name, Status = (CardStatus)Enum.Parse(typeof(CardStatus), c.status),
                Why = c.why, Shield = c.shield, PlayerId = c.playerId, Holes = ToHoles(c.holes),
                HoleIndex = c.holeIndex, Strokes = c.strokes, Faults = c.faults, Scores = new List<int>(c.card),
                Lie = ToV3(c.lie), Rest = ToV3(c.rest),
                HasLie = c.hasLie, HoleOpen = c.holeOpen, ThrowOpen = c.throwOpen, InHand = c.inHand,
                NoShield = c.noShield, LieOnBasket = c.lieOnBasket,
                StartedAt = c.startedAt, FinishedAt = c.finishedAt,
            };
        }
    }
}
