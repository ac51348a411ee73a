using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace ShieldGolf.Core
{
    /// <summary>
    /// Scoring for shield golf: a course, and rounds played on it.
    ///
    /// This is rules, not throwing. It takes positions the mod observed and
    /// says what happens. The Game layer does the observing, and nothing here
    /// touches the game; that is what makes it testable.
    ///
    /// A scored round is played on a copy of the course taken when it was
    /// created, hole numbers and positions.
    ///
    /// One throw from a legal place is one stroke. A throw that lands in the
    /// water costs a stroke and is played again from the last dry point.
    ///
    /// A miss is ended by finding the shield or reporting it lost.
    /// </summary>
    public sealed class Tournament
    {
        public readonly SortedDictionary<int, Hole> Holes = new SortedDictionary<int, Hole>();

        // scored rounds, and everyone's individual round on a course
        public readonly List<Event> Events = new List<Event>();

        /// <summary>How close you must come to a throw's end to take your next one.</summary>
        public const float LieRadius = 1.5f;
        /// <summary>How far in front of the lie you may stand: about the player's reach.</summary>
        public const float Forward = 0.5f;
        /// <summary>Allowance for a body snapping to a walkable point.</summary>
        public const float Slack = 1f;
        /// <summary>How far a shield may have been dragged without a throw.</summary>
        public const float MoveSlack = 3f;
        public const float TeleportMetres = 200f;
        /// <summary>How long a shield may be seen gone before the round is called lost.</summary>
        public const float LostGraceSec = 15f;

        public const int DefaultPar = 3;

        /// <summary>Beyond this from the lie, a throw is taken as one made somewhere else entirely.</summary>
        const float FarFromLie = 20f;
        /// <summary>How far past the basket's footprint a lie may be for a tap-in.</summary>
        public const float TapInReach = 2f;

        /// <summary>How far the last throw left the thrower's stand-point from their lie.</summary>
        public float LastGap;

        // A destructive scored-round command has to be asked for twice: the first
        // says what would go and gives a code, the second with the code does it.
        struct PendingClose
        {
            public string Event;
            public int Code;
            public double At;
        }

        public const double CloseCodeSec = 60;
        readonly Dictionary<string, PendingClose> _pendingClose = new Dictionary<string, PendingClose>();

        // -------------------------------------------------------------------
        // The area a throw may be taken from, and favour forward
        // -------------------------------------------------------------------

        /// <summary>How far ahead of the lie, towards the basket, a throw may be taken from.</summary>
        public static float LegalForward { get { return Forward; } }

        /// <summary>
        /// This is the basket's horizontal reach from its origin. It is used to widen the legal
        /// stance and tap-in distance when the lie is on the basket.
        /// </summary>
        public static float Footprint(Hole h)
        {
            // a round basket's reach is its radius, any other its larger half-extent
            return h.Catch.Round
                ? h.Catch.Radius
                : Math.Max(h.Catch.HalfX, h.Catch.HalfZ);
        }

        public static float LegalRadius(Round r)
        {
            // the catch extends past the throw's landing, so a landing that far
            // short of the rim is still on the basket.
            return 2.5f + (r.LieOnBasket && r.HoleIndex < r.Holes.Count ? Footprint(r.Current) : 0f);
        }

        /// <summary>Unit vector from the lie towards the basket: the direction of play.</summary>
        public static V3 Toward(Round r)
        {
            // The HoleIndex test guards Current, which indexes Holes directly and would throw past
            // the last hole.
            if (r.LieOnBasket || r.HoleIndex >= r.Holes.Count)
            {
                return V3.Zero;
            }
            var h = r.Current;
            // Only X and Z are used, so height differences never tilt the direction of play. A lie
            // exactly on the basket origin gives a zero vector, which InLieArea treats as no
            // direction.
            return new V3(h.Origin.X - r.Lie.X, 0f, h.Origin.Z - r.Lie.Z).Normalized;
        }

        /// <summary>
        /// The lie area is a horizontal circle of the given radius around the lie, cut off at
        /// forward metres ahead of it towards the basket. With no lie there is no area.
        /// </summary>
        public static bool InLieArea(Round r, V3 pos, float radius, float forward)
        {
            if (!r.HasLie)
            {
                return false;
            }
            V3 off = new V3(pos.X - r.Lie.X, 0f, pos.Z - r.Lie.Z);
            if (off.Length > radius)
            {
                return false;
            }
            V3 toward = Toward(r);
            // When the lie is on the basket, or no hole is left, Toward is zero, so only the
            // circle applies and any side of the lie will do.
            return toward.Length < 0.5f || V3.Dot(off, toward) <= forward;
        }

        /// <summary>
        /// This is the same widening as LegalRadius, but based on LieRadius (1.5 m) instead of the
        /// 2.5 m throwing radius.
        /// </summary>
        public static float LockRadius(Round r)
        {
            return LieRadius + (r.LieOnBasket && r.HoleIndex < r.Holes.Count ? Footprint(r.Current) : 0f);
        }

        static string F(string fmt, params object[] a)
        {
            return string.Format(CultureInfo.InvariantCulture, fmt, a);
        }

        // -------------------------------------------------------------------
        // Course building
        // -------------------------------------------------------------------

        Hole HoleAt(int number)
        {
            Hole h;
            if (!Holes.TryGetValue(number, out h))
            {
                Holes[number] = h = new Hole { Number = number };
            }
            return h;
        }

        /// <summary>Set a hole's tee box.</summary>
        /// <returns>An error, or null.</returns>
        public string SetTee(int number, TeeBox box)
        {
            if (number < 1)
            {
                return "hole numbers start at 1";
            }
            Hole h = HoleAt(number);
            h.Tee = box;
            h.HasTee = true;
            return null;
        }

        /// <summary>Set a hole's basket and par.</summary>
        /// <returns>An error, or null.</returns>
        public string SetBasket(int number, int par, long basketId, V3 origin, float yawDeg, int design, Catch c)
        {
            if (number < 1)
            {
                return "hole numbers start at 1";
            }
            if (par < 1)
            {
                return "par must be at least 1";
            }
            // Index 0 of the calibration table is never a valid design, so designs run from 1 to
            // its length minus one.
            if (design < 1 || design >= BasketCatch.Calibrated.Length)
            {
                return F("no basket design {0}", design);
            }
            Hole h = HoleAt(number);
            h.Par = par;
            h.BasketId = basketId;
            h.Origin = origin;
            h.YawDeg = yawDeg;
            h.Design = design;
            h.Catch = c;
            h.HasBasket = true;
            return null;
        }

        /// <summary>
        /// Holes run 1..N, each with both a tee and a basket.
        /// </summary>
        /// <returns>What is wrong with the course, or null.</returns>
        public string HoleTableError()
        {
            if (Holes.Count == 0)
            {
                return "no holes";
            }
            if (!Holes.ContainsKey(1))
            {
                return "no hole 1";
            }
            // Count the unbroken run of hole numbers from 1. If any key is left over, the first
            // key past the run shows where the gap is; for example, keys 1, 2, 4 report "holes
            // 1..2 then 4: 3 is missing".
            int last = 1;
            while (Holes.ContainsKey(last + 1))
            {
                last++;
            }
            if (last < Holes.Count)
            {
                int gap = 0;
                foreach (int n in Holes.Keys)
                {
                    if (n > last)
                    {
                        gap = n;
                        break;
                    }
                }
                return F("holes {0} then {1}: {2} is missing", last == 1 ? "1" : "1.." + last, gap, last + 1);
            }
            foreach (Hole h in Holes.Values)
            {
                if (!h.HasTee)
                {
                    return F("hole {0} has no tee", h.Number);
                }
                if (!h.HasBasket)
                {
                    return F("hole {0} has no basket", h.Number);
                }
            }
            return null;
        }

        /// <summary>Players out on it now, in event order.</summary>
        public List<Round> Playing()
        {
            var result = new List<Round>();
            foreach (Event e in Events)
            {
                if (e.Closed)
                {
                    continue;
                }
                foreach (Round r in e.Rounds.Values)
                {
                    if (r.Status == RoundStatus.Playing)
                    {
                        result.Add(r);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// After a restart the world comes back in its saved state and a restored
        /// shield is still where it was left: neither is a course edit. Take them
        /// as the baseline rather than as moves, so everyone out then doesn't find
        /// themselves voided for a shield that never moved.
        /// </summary>
        public void Rebaseline(double now, Func<string, V3?> shieldPos)
        {
            foreach (Round r in Playing())
            {
                // Clearing LastWatch makes the next watch count as the first, so the jump from the
                // restart does not void the round as a teleport.
                r.LastWatch = 0;
                r.ShieldGoneSince = 0;
                // mid-throw the shield travels legitimately, so leave it to the
                // next watch rather than logging a move the player did not make
                if (r.HasLie && !r.ThrowOpen && !r.NoShield && r.Shield != null)
                {
                    V3? p = shieldPos(r.Shield);
                    if (p != null)
                    {
                        r.Lie = p.Value;
                        r.Rest = p.Value;
                    }
                }
            }
        }

        /// <summary>The event this player is in, if any.</summary>
        public Event EventOf(string userId)
        {
            foreach (Event e in Events)
            {
                if (e.Holds(userId))
                {
                    return e;
                }
            }
            return null;
        }

        /// <summary>
        /// A scored round by number or by name.
        ///
        /// The number is into the order the open rounds are listed in.
        /// </summary>
        public Event Find(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            key = key.Trim();
            int n;
            // Any integer key is a position in the open list, never a name, which is why Create
            // refuses numeric names.
            if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                List<Event> open = Open();
                // The number is 1-based and counts only open rounds, so the same number can point
                // to a different round once one closes.
                return n >= 1 && n <= open.Count ? open[n - 1] : null;
            }
            foreach (Event e in Events)
            {
                if (string.Equals(e.Name, key, StringComparison.OrdinalIgnoreCase))
                {
                    return e;
                }
            }
            return null;
        }

        /// <summary>The open scored rounds, in the order the list numbers them in.</summary>
        public List<Event> Open()
        {
            var result = new List<Event>();
            foreach (Event e in Events)
            {
                if (!e.Closed)
                {
                    result.Add(e);
                }
            }
            return result;
        }

        static string NotFound(string key)
        {
            return F("no scored round called {0} (round list shows them)", key);
        }

        /// <summary>Start a scored round and take its creator's place in it.</summary>
        public string Create(string name, string userId, string playerName, double now)
        {
            string course = HoleTableError();
            if (course != null)
            {
                return course;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                return "a scored round needs a name";
            }
            name = name.Trim();
            // a number would be taken as a list index when looked up
            int asNumber;
            if (int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out asNumber))
            {
                return "a scored round's name cannot be a number";
            }
            if (Find(name) != null)
            {
                return F("a scored round called {0} already exists", name);
            }
            // A player can be in only one open scored round at a time; EventOf returns the first
            // one that holds them.
            Event there = EventOf(userId);
            if (there != null)
            {
                return F("you are in {0}: finish your round, leave it, or wait for it to close", there.Name);
            }
            var e = new Event { Name = name, Creator = userId, CreatorName = playerName, CreatedAt = now };
            foreach (Hole h in Holes.Values)
            {
                // Holes are copied shallowly with MemberwiseClone. Hole holds only value fields,
                // so later course edits do not reach this round.
                e.Holes.Add(h.Clone());
            }
            e.Rounds[userId] = NewRound(e, userId, playerName);
            Events.Add(e);
            return null;
        }

        /// <summary>A round not yet started, with its own copy of the event's holes.</summary>
        static Round NewRound(Event e, string userId, string playerName)
        {
            var r = new Round { UserId = userId, Name = playerName, Status = RoundStatus.Idle };
            foreach (Hole h in e.Holes)
            {
                r.Holes.Add(h.Clone());
            }
            return r;
        }

        /// <summary>Take your place in a scored round until everyone in it has started.</summary>
        /// <returns>An error, or null.</returns>
        public string Join(string userId, string key, string playerName)
        {
            Event e = Find(key);
            if (e == null)
            {
                return NotFound(key);
            }
            if (e.Closed)
            {
                return F("{0} is closed", e.Name);
            }
            Event there = EventOf(userId);
            if (ReferenceEquals(there, e))
            {
                return F("you are already in {0}", e.Name);
            }
            if (there != null)
            {
                return F("you are in {0}: finish your round, leave it, or wait for it to close", there.Name);
            }
            Round earlier;
            // A player who left before starting has no entry, so they can come back; one who has
            // played or been voided keeps their entry and cannot.
            if (e.Rounds.TryGetValue(userId, out earlier) && earlier.Status != RoundStatus.Idle)
            {
                return F("you already played {0}", e.Name);
            }
            if (e.UnderWay())
            {
                return F("{0} is under way: everyone in it has played hole 1", e.Name);
            }
            e.Rounds[userId] = NewRound(e, userId, playerName);
            return null;
        }

        /// <summary>
        /// Leave the scored round you are in. A round not yet started is dropped;
        /// one in progress is voided.
        /// </summary>
        public string Leave(string userId)
        {
            Event e = EventOf(userId);
            if (e == null)
            {
                return "you are not in a scored round";
            }
            // EventOf found the event through this user, so the key is present and the indexer
            // cannot throw.
            Round r = e.Rounds[userId];
            if (r.Status == RoundStatus.Playing)
            {
                r.Status = RoundStatus.Void;
                r.Why = "left";
                r.ThrowOpen = false;
                r.HoleOpen = false;
            }
            else
            {
                e.Rounds.Remove(userId);
            }
            return null;
        }

        /// <summary>End a scored round, abandoning the rounds still in play. Only its creator or an admin.</summary>
        /// <returns>An error, or null.</returns>
        public string Close(string key, string byUserId, bool admin)
        {
            Event e = Find(key);
            if (e == null)
            {
                return NotFound(key);
            }
            if (e.Closed)
            {
                return F("{0} is already closed", e.Name);
            }
            if (!admin && e.Creator != byUserId)
            {
                return F("only {0} or an admin can close {1}", e.CreatorName, e.Name);
            }
            e.Closed = true;
            foreach (Round r in e.Rounds.Values)
            {
                if (r.Status == RoundStatus.Playing)
                {
                    r.Status = RoundStatus.Void;
                    r.Why = "scored round closed";
                    r.ThrowOpen = false;
                    r.HoleOpen = false;
                }
            }
            return null;
        }

        /// <summary>
        /// Ask to close, and give back the code that makes it happen. A key names
        /// the round, else it is the one this player is in, else the latest open
        /// one they have a place in.
        /// </summary>
        /// <returns>What is asked for, for confirmation, or why not.</returns>
        public string RequestClose(string userId, string key, bool admin, double now, int code)
        {
            Event e = string.IsNullOrWhiteSpace(key) ? EventOf(userId) : Find(key);
            // no key and no round of their own: the latest open one they have a place in
            if (e == null && string.IsNullOrWhiteSpace(key))
            {
                // The search runs from the newest round back, so the most recently created open
                // round the player is in wins.
                for (int i = Events.Count - 1; i >= 0 && e == null; i--)
                {
                    if (!Events[i].Closed && Events[i].Rounds.ContainsKey(userId))
                    {
                        e = Events[i];
                    }
                }
            }
            if (e == null)
            {
                return string.IsNullOrWhiteSpace(key) ? "you are not in a scored round: round close <name or number>" : NotFound(key);
            }
            if (e.Closed)
            {
                return F("{0} is already closed", e.Name);
            }
            if (!admin && e.Creator != userId)
            {
                return F("only {0} or an admin can close {1}", e.CreatorName, e.Name);
            }
            var stale = new List<string>();
            foreach (KeyValuePair<string, PendingClose> kv in _pendingClose)
            {
                if (now - kv.Value.At > CloseCodeSec)
                {
                    stale.Add(kv.Key);
                }
            }
            foreach (string s in stale)
            {
                _pendingClose.Remove(s);
            }
            // Each user has at most one pending request; asking again replaces the code and the
            // target round. Codes older than CloseCodeSec (60 s) are swept here, so old entries do
            // not build up.
            _pendingClose[userId] = new PendingClose { Event = e.Name, Code = code, At = now };
            return F("Close {0}? Rounds in play are abandoned. Confirm with: round close {1}", e.Name, code);
        }

        public string ConfirmClose(string userId, int code, double now, bool admin)
        {
            PendingClose p;
            // The code is removed only on success; a wrong code leaves the pending request so the
            // player can retry within the time limit.
            if (!_pendingClose.TryGetValue(userId, out p) || p.Code != code || now - p.At > CloseCodeSec)
            {
                return "wrong or expired code: round close asks for a new one";
            }
            _pendingClose.Remove(userId);
            return Close(p.Event, userId, admin);
        }

        public bool IsCloseCode(string userId, string word, double now)
        {
            PendingClose p;
            int n;
            return _pendingClose.TryGetValue(userId, out p)
                && now - p.At <= CloseCodeSec
                && int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
                && n == p.Code;
        }

        /// <summary>Open scored rounds, numbered in the order <c>round scores</c> and <c>round close</c> use.</summary>
        public List<string> List()
        {
            var lines = new List<string>();
            List<Event> es = Open();
            for (int i = 0; i < es.Count; i++)
            {
                int played = 0;
                foreach (Round r in es[i].Rounds.Values)
                {
                    if (r.Status == RoundStatus.Finished)
                    {
                        played++;
                    }
                }
                lines.Add(F("{0}. {1}: {2} player{3}, {4} finished",
                    i + 1, es[i].Name, es[i].Rounds.Count, es[i].Rounds.Count == 1 ? "" : "s", played));
            }
            if (lines.Count == 0)
            {
                lines.Add("No open scored rounds: round create starts one.");
            }
            return lines;
        }

        public string Scores(string key, string userId = null)
        {
            Event e = string.IsNullOrWhiteSpace(key)
                ? (userId != null ? EventOf(userId) : null)
                : Find(key);
            if (e == null)
            {
                return string.IsNullOrWhiteSpace(key)
                    ? "you are not in a scored round: round scores <name or number>"
                    : NotFound(key);
            }
            return e.Name + "\n" + Scorecard.Leaderboard(e.Finished(), e.InPlay(), e.Pars());
        }

        /// <summary>
        /// The round this player finished, or the last one they played, for the
        /// "Round finished:" message, which goes once they are out of it.
        /// </summary>
        public Round LastRound(string userId, out Event e)
        {
            for (int i = Events.Count - 1; i >= 0; i--)
            {
                Round r;
                if (Events[i].Rounds.TryGetValue(userId, out r))
                {
                    e = Events[i];
                    return r;
                }
            }
            e = null;
            return null;
        }

        static string Ordinal(int n)
        {
            // The 11 to 13 test comes first, so 11, 112 and 213 get "th" and not "st", "nd" or
            // "rd".
            return n + (n % 100 >= 11 && n % 100 <= 13 ? "th"
                : n % 10 == 1 ? "st"
                : n % 10 == 2 ? "nd"
                : n % 10 == 3 ? "rd"
                : "th");
        }

        /// <summary>The result line sent when a round finishes, or null.</summary>
        public string FinishText(string userId)
        {
            Event e;
            Round r = LastRound(userId, out e);
            if (r == null || r.Status != RoundStatus.Finished)
            {
                return null;
            }
            int total = Scorecard.Total(r.Card);
            // Position is one plus the number of finished rounds with a strictly lower total, so
            // tied players share a place. For example, totals 10, 12, 12 put both 12s in 2nd.
            int position = 1;
            int finished = 0;
            foreach (Round o in e.Rounds.Values)
            {
                if (o.Status != RoundStatus.Finished)
                {
                    continue;
                }
                finished++;
                if (Scorecard.Total(o.Card) < total)
                {
                    position++;
                }
            }
            bool over = true;
            foreach (Round o in e.Rounds.Values)
            {
                if (o.Status == RoundStatus.Idle || o.Status == RoundStatus.Playing)
                {
                    over = false;
                }
            }
            return F("Round finished: {0} ({1}) · {2} {3}",
                total, Scorecard.ToParText(Scorecard.ToPar(r.Card, e.Pars())),
                Ordinal(position), over ? "of " + finished : "so far");
        }

        /// <summary>
        /// Close a scored round that everyone in it has finished or thrown away.
        /// </summary>
        /// <returns>The line announcing the winner, or null if it is not over.</returns>
        public string Complete(Event e)
        {
            // An empty event is never completed; Leave can empty one, and it then stays open until
            // Close.
            if (e == null || e.Closed || e.Rounds.Count == 0)
            {
                return null;
            }
            foreach (Round r in e.Rounds.Values)
            {
                if (r.Status == RoundStatus.Idle || r.Status == RoundStatus.Playing)
                {
                    return null;
                }
            }
            e.Closed = true;
            // Only finished rounds compete; voided ones are skipped, and everyone tied on the
            // lowest total wins, sorted by ordinal name order.
            int best = int.MaxValue;
            var winners = new List<string>();
            foreach (Round r in e.Rounds.Values)
            {
                if (r.Status != RoundStatus.Finished)
                {
                    continue;
                }
                int t = Scorecard.Total(r.Card);
                if (t < best)
                {
                    best = t;
                    winners.Clear();
                }
                if (t == best)
                {
                    winners.Add(r.Name);
                }
            }
            if (winners.Count == 0)
            {
                return F("{0} is over: nobody finished", e.Name);
            }
            winners.Sort(string.CompareOrdinal);
            string toPar = Scorecard.ToParText(best - SumPars(e));
            return winners.Count == 1
                ? F("{0} is over: {1} wins with {2} ({3})", e.Name, winners[0], best, toPar)
                : F("{0} is over: {1} tie with {2} ({3})", e.Name, string.Join(" and ", winners.ToArray()), best, toPar);
        }

        /// <summary>Close every scored round whose last round has been played. For the watch.</summary>
        public List<string> CompleteAll()
        {
            var lines = new List<string>();
            foreach (Event e in Events)
            {
                string line = Complete(e);
                if (line != null)
                {
                    lines.Add(line);
                }
            }
            return lines;
        }

        static int SumPars(Event e)
        {
            int total = 0;
            foreach (int p in e.Pars())
            {
                total += p;
            }
            return total;
        }

        // -------------------------------------------------------------------
        // Scored-round rules
        // -------------------------------------------------------------------

        Round RoundOf(string userId, out Event e)
        {
            e = EventOf(userId);
            return e == null ? null : e.Rounds[userId];
        }

        /// <summary>
        /// A player has thrown. A throw from the tee or the lie is a stroke; one
        /// from anywhere else is a fault and not counted.
        /// </summary>
        public List<Verdict> Throw(string userId, string name, V3 playerPos, string shieldId, double now)
        {
            return Throw(userId, name, playerPos, shieldId, now, 0);
        }

        public List<Verdict> Throw(string userId, string name, V3 playerPos, string shieldId, double now, long playerId)
        {
            var v = new List<Verdict>();
            Event e;
            Round r = RoundOf(userId, out e);
            if (r == null)
            {
                v.Add(new Verdict(VerdictKind.Casual, userId, "casual throw: round create, or round join <name or number>, to play a scored round"));
                return v;
            }
            r.Name = name;
            if (playerId != 0)
            {
                r.PlayerId = playerId;
            }
            if (r.Status == RoundStatus.Idle)
            {
                // The 1 m slack lets a player standing just outside the tee box edge still start.
                if (!r.Holes[0].Tee.Contains(playerPos, 1f))
                {
                    v.Add(new Verdict(VerdictKind.Casual, userId, F("{0}: throw from tee 1 to start your round", e.Name)));
                    return v;
                }
                r.Status = RoundStatus.Playing;
                r.StartedAt = now;
                LastGap = 0;
                // Starting the round also opens hole 1 with stroke 1, so the first throw is both
                // the start and a counted stroke.
                Open(r, shieldId, 1, playerPos);
                v.Add(new Verdict(VerdictKind.Started, userId, F("starts a round in {0}, {1} hole{2}", e.Name, r.Holes.Count, r.Holes.Count == 1 ? "" : "s")));
                return v;
            }
            // An unsettled throw blocks the next one, so a second shield cannot be counted while
            // the first is still out.
            if (r.ThrowOpen)
            {
                v.Add(new Verdict(VerdictKind.Casual, userId, "a shield is still out: pick it up first, or /round lost"));
                return v;
            }
            if (!r.HoleOpen)
            {
                if (!r.Current.Tee.Contains(playerPos, 1f))
                {
                    v.Add(new Verdict(VerdictKind.Casual, userId, F("between holes: throw from tee {0} to continue", r.Current.Number)));
                    return v;
                }
                LastGap = 0;
                Open(r, shieldId, 1, playerPos);
                v.Add(new Verdict(VerdictKind.Stroke, userId, F("hole {0}, stroke 1", r.Current.Number)));
                return v;
            }
            // HoleOpen with no lie means the tee shot was lost or faulted before it settled a lie,
            // so the replay must again come from the tee.
            if (!r.HasLie)
            {
                if (!r.Current.Tee.Contains(playerPos, 1f))
                {
                    return Fault(r, v, F("thrown from outside the tee of hole {0}: not counted, fetch the shield and throw again from the tee", r.Current.Number));
                }
                LastGap = 0;
            }
            else
            {
                // LastGap is set before the legality test, so a fault still leaves the distance
                // that caused it available to callers.
                LastGap = V3.DistXz(playerPos, r.Lie);
                if (!InLieArea(r, playerPos, LegalRadius(r), LegalForward))
                {
                    // The message depends on distance: beyond FarFromLie (20 m) the lie is
                    // reported as far off, beyond the legal radius the gap is given, and otherwise
                    // the throw was taken from ahead of the lie.
                    return Fault(r,
                        v,
                        LastGap > FarFromLie
                            ? F("hole {0} is not finished: your lie is {1:0} m away: not counted, fetch the shield and throw from the lie", r.Current.Number, LastGap)
                            : LastGap > LegalRadius(r)
                                ? F("thrown {0:0.0} m from your lie: not counted, fetch the shield and throw again from the lie", LastGap)
                                : "thrown from in front of your lie: not counted, fetch the shield and throw again from behind the lie");
                }
            }
            // Strokes are counted only here, when the stance is legal; the message reads r.Strokes
            // after Open has set it.
            Open(r, shieldId, r.Strokes + 1, playerPos);
            v.Add(new Verdict(VerdictKind.Stroke, userId, F("hole {0}, stroke {1}", r.Current.Number, r.Strokes)));
            return v;
        }

        static void Open(Round r, string shieldId, int strokes, V3 playerPos)
        {
            r.LastPlayerPos = playerPos;
            r.Strokes = strokes;
            r.HoleOpen = true;
            r.ThrowOpen = true;
            r.InHand = false;
            r.NoShield = false;
            r.Shield = shieldId;
            r.ShieldGoneSince = 0;
            r.LieOnBasket = false;
        }

        /// <summary>
        /// A throw has come to rest: where the shield stopped, and whether it
        /// was in the water.
        /// </summary>
        /// <returns>
        /// What happened; empty if this shield is not the open throw of a round in play.
        /// </returns>
        public List<Verdict> Settle(string userId, string shieldId, V3 point, bool water, V3 lastDry, double now = 0)
        {
            var v = new List<Verdict>();
            Event e;
            Round r = RoundOf(userId, out e);
            // a shield that has already moved on is not this throw being settled
            if (r == null || r.Status != RoundStatus.Playing || !r.ThrowOpen || r.Shield != shieldId)
            {
                return v;
            }
            // ThrowOpen is cleared before any outcome, so every path below leaves the round
            // waiting for a new throw.
            r.ThrowOpen = false;
            var s = r.Current;

            // In the water it is +1 with no catch test, and the next shot goes from
            // the last dry point.
            if (water)
            {
                r.Strokes++;
                // The lie moves to the last dry point while Rest stays on the wet landing, so
                // Watch measures shield movement from where the shield actually is.
                r.Lie = lastDry;
                r.Rest = point;
                r.HasLie = true;
                v.Add(new Verdict(VerdictKind.Water, userId,
                    F("water, +1 (hole {0}, {1} so far), play from the last dry point",
                        r.Current.Number, r.Strokes)));
                return v;
            }

            if (BasketCatch.Holed(s, point))
            {
                HoleOut(r, v, now);
            }
            else
            {
                // Off the basket the landing point becomes both the lie and the rest point, so
                // Watch measures later shield movement from here and lets the lie follow the
                // shield while the two still coincide.
                r.Lie = point;
                r.Rest = point;
                r.HasLie = true;
                // Catch is copied here, so widening its height band to the whole float range
                // changes only this local copy and leaves the hole's catch untouched for the next
                // Holed test.
                Catch basket = s.Catch;
                basket.Low = float.MinValue;
                basket.High = float.MaxValue;
                // With no height limit, this asks only whether the landing sits over the basket's
                // footprint, which then widens LegalRadius and LockRadius by that footprint.
                r.LieOnBasket = BasketCatch.Holds(basket, s.Origin, s.YawDeg, point);
            }
            return v;
        }

        /// <summary>
        /// Strokes go on the card before they are reset to 0, and the hole number and par are read
        /// before HoleIndex moves on.
        /// </summary>
        static void HoleOut(Round r, List<Verdict> v, double now)
        {
            Hole h = r.Current;
            r.Card.Add(r.Strokes);
            v.Add(new Verdict(VerdictKind.Card, r.UserId, "IN the basket! " + Scorecard.Line(h.Number, r.Strokes, h.Par)));
            r.HoleOpen = false;
            r.HasLie = false;
            r.Strokes = 0;
            r.HoleIndex++;
            // On the last hole HoleIndex is put back to the final hole so Current stays valid
            // after the round finishes.
            if (r.HoleIndex >= r.Holes.Count)
            {
                r.HoleIndex = r.Holes.Count - 1;
                r.Status = RoundStatus.Finished;
                r.FinishedAt = now;
                v.Add(new Verdict(VerdictKind.Finished, r.UserId, Scorecard.FinishLine(r.Card, r.Pars())));
            }
        }

        /// <summary>
        /// Why a tap-in would be refused, or null if it would be taken.
        /// </summary>
        public static string TapInRefusal(Round r, V3 playerPos)
        {
            return TapInRefusal(r, playerPos, r != null && r.InHand);
        }

        public static string TapInRefusal(Round r, V3 playerPos, bool inHand)
        {
            if (r == null || r.Status != RoundStatus.Playing || !r.HoleOpen || !r.HasLie)
            {
                return "no lie on this hole yet";
            }
            // An open throw is refused even if inHand is true, because the shield is still in
            // flight and has not settled a lie.
            if (r.ThrowOpen || !inHand)
            {
                return "pick up your shield first";
            }
            // For example, a round basket of radius 1 allows a lie up to 3 m from the origin,
            // measured flat; the 2 m matches TapInReach.
            if (V3.DistXz(r.Lie, r.Current.Origin) > Footprint(r.Current) + 2f)
            {
                return "too far from the basket for a tap-in";
            }
            // the same stance a throw from the lie would need
            if (!InLieArea(r, playerPos, LegalRadius(r), LegalForward))
            {
                return "stand on your lie to tap in";
            }
            return null;
        }

        /// <summary>
        /// Tap the shield into the basket from the lie: one stroke, holed.
        /// </summary>
        public List<Verdict> TapIn(string userId, V3 playerPos, double now)
        {
            var v = new List<Verdict>();
            Event e;
            Round r = RoundOf(userId, out e);
            string refusal = TapInRefusal(r, playerPos);
            if (refusal != null)
            {
                v.Add(new Verdict(VerdictKind.Say, userId, "no tap-in: " + refusal));
                return v;
            }
            // The tap-in adds its stroke and holes out directly, with no Settle, so it always
            // counts exactly one more stroke.
            r.Strokes++;
            HoleOut(r, v, now);
            return v;
        }

        /// <summary>
        /// The player picked up a shield. It becomes the round's shield, in hand,
        /// if it is the one thrown or no throw is out.
        /// </summary>
        public List<Verdict> Pickup(string userId, string shieldId, double now)
        {
            var v = new List<Verdict>();
            Event e;
            Round r = RoundOf(userId, out e);
            // A different shield can be adopted only when no throw is out; while one is, only that
            // thrown shield may be picked up.
            if (r != null && r.Status == RoundStatus.Playing && (r.Shield == shieldId || !r.ThrowOpen))
            {
                r.Shield = shieldId;
                r.InHand = true;
                r.NoShield = false;
                r.ShieldGoneSince = 0;
            }
            return v;
        }

        /// <summary>
        /// Point the round at a different shield. Does not put it in hand.
        /// </summary>
        public void Relocate(string userId, string shieldId)
        {
            Event e;
            Round r = RoundOf(userId, out e);
            if (r == null || r.Status != RoundStatus.Playing)
            {
                return;
            }
            r.Shield = shieldId;
            r.NoShield = false;
            r.ShieldGoneSince = 0;
        }

        /// <summary>
        /// Player says their shield is gone.
        /// One stroke, and they throw again from the lie.
        /// </summary>
        public List<Verdict> Lost(string userId)
        {
            var v = new List<Verdict>();
            Event e;
            Round r = RoundOf(userId, out e);
            if (r == null || r.Status != RoundStatus.Playing || !r.HoleOpen)
            {
                return v;
            }
            // After a fault or an earlier loss, nothing counted is out, so calling it lost again
            // would add a stroke for nothing.
            if (r.NoShield && !r.ThrowOpen)
            {
                v.Add(new Verdict(VerdictKind.Say, userId, "no counted shield is out: nothing to call lost, throw from your lie"));
                return v;
            }
            MarkLost(r, v);
            return v;
        }

        /// <summary>
        /// Loss adds one stroke and leaves the lie alone, so the next throw comes from the last
        /// lie, or from the tee if there was none.
        /// </summary>
        void MarkLost(Round r, List<Verdict> v)
        {
            r.Strokes++;
            r.ThrowOpen = false;
            r.NoShield = true;
            r.InHand = false;
            r.ShieldGoneSince = 0;
            v.Add(new Verdict(VerdictKind.Lost, r.UserId, F("shield lost, +1 (hole {0}, {1} so far), throw another from the lie", r.Current.Number, r.Strokes)));
        }

        /// <summary>
        /// Watch this player's round, called periodically from the mods tick.
        ///
        /// Three things void a running hole: dying, a teleport, and the shield
        /// moving without a throw.
        /// </summary>
        /// <param name="shieldPos">
        /// Where the player's shield is now, or null if it does not exist at all.
        /// </param>
        public List<Verdict> Watch(string userId, V3? shieldPos, V3? playerPos, float health, double now)
        {
            var v = new List<Verdict>();
            Event e;
            Round r = RoundOf(userId, out e);
            if (r == null || r.Status != RoundStatus.Playing || !playerPos.HasValue)
            {
                return v;
            }
            // LastWatch is 0 on a new round and after Rebaseline, so the first watch has no
            // earlier position to compare and skips the teleport test.
            bool first = r.LastWatch <= 0;
            V3 prevPos = r.LastPlayerPos;
            // The position is recorded before the HoleOpen test, so walking between holes still
            // updates it and the first watch of the next hole does not read that walk as a
            // teleport.
            r.LastPlayerPos = playerPos.Value;
            r.LastWatch = now;

            if (!r.HoleOpen)
            {
                return v;
            }
            if (health <= 0)
            {
                return Void(r, v, "died during the hole");
            }
            // a jump this far between two watches is a teleport, not walking
            if (!first)
            {
                // The full 3D distance is used here, so a drop or climb of more than
                // TeleportMetres (200 m) also counts.
                if ((playerPos.Value - prevPos).Length > TeleportMetres)
                {
                    return Void(r, v, "teleported during the hole");
                }
            }
            // The shield is checked only while it lies still at a known rest point; in flight, in
            // hand, lost or faulted it may move or vanish without voiding.
            if (r.ThrowOpen || !r.HasLie || r.InHand || r.NoShield)
            {
                return v;
            }
            if (shieldPos.HasValue)
            {
                // Seeing the shield again cancels any running lost timer, so a missed scan or two
                // does not add up toward LostGraceSec.
                r.ShieldGoneSince = 0;
                float d = V3.DistXz(shieldPos.Value, r.Rest);
                if (d > MoveSlack)
                {
                    return Void(r, v, F("shield moved without a throw ({0:0.0} m)", d));
                }
                // while the lie still stands on the rest point, follow the
                // shield where it settled within the slack
                if (V3.DistXz(r.Lie, r.Rest) < 0.01f)
                {
                    // Rest is not updated, so small creeps add up against the fixed rest point and
                    // are capped at MoveSlack (3 m) in total.
                    r.Lie = shieldPos.Value;
                }
                return v;
            }
            // Gone: give the scan a moment's benefit of the doubt, then call it
            // lost rather than making them type it.
            if (r.ShieldGoneSince <= 0)
            {
                r.ShieldGoneSince = now;
            }
            else if (now - r.ShieldGoneSince > LostGraceSec)
            {
                MarkLost(r, v);
            }
            return v;
        }

        /// <summary>
        /// A fault counts no stroke and leaves Strokes, the lie and HoleOpen as they were; NoShield
        /// makes Watch stop tracking the thrown shield and makes Lost refuse, since a fault throw
        /// is not a counted shield.
        /// </summary>
        List<Verdict> Fault(Round r, List<Verdict> v, string why)
        {
            r.Faults++;
            r.InHand = false;
            r.NoShield = true;
            r.ShieldGoneSince = 0;
            v.Add(new Verdict(VerdictKind.Fault, r.UserId, why));
            return v;
        }

        /// <summary>
        /// Void the caller's scored round, for the mods own cause. The same
        /// round-voiding path an unearned shield movement or a death takes.
        /// </summary>
        public List<Verdict> VoidRound(string userId, string why)
        {
            var v = new List<Verdict>();
            Event e;
            Round r = RoundOf(userId, out e);
            if (r != null && r.Status == RoundStatus.Playing)
            {
                Void(r, v, why);
            }
            return v;
        }

        List<Verdict> Void(Round r, List<Verdict> v, string why)
        {
            r.Status = RoundStatus.Void;
            r.Why = why;
            r.ThrowOpen = false;
            r.HoleOpen = false;
            v.Add(new Verdict(VerdictKind.Void, r.UserId, "round void: " + why));
            return v;
        }
    }

    public struct TeeBox
    {
        public float MinX;
        public float MaxX;
        public float MinZ;
        public float MaxZ;
        public float Y;

        public bool Contains(V3 p, float slack)
        {
            // Only X and Z are tested; Y plays no part in containment.
            return p.X >= MinX - slack && p.X <= MaxX + slack
                && p.Z >= MinZ - slack && p.Z <= MaxZ + slack;
        }

        /// <summary>
        /// The result starts from the first box and keeps its Y, so an empty list throws.
        /// </summary>
        public static TeeBox Union(IList<TeeBox> boxes)
        {
            TeeBox u = boxes[0];
            foreach (TeeBox b in boxes)
            {
                u.MinX = Math.Min(u.MinX, b.MinX);
                u.MaxX = Math.Max(u.MaxX, b.MaxX);
                u.MinZ = Math.Min(u.MinZ, b.MinZ);
                u.MaxZ = Math.Max(u.MaxZ, b.MaxZ);
            }
            return u;
        }
    }

    /// <summary>One hole of the course: its tee and its basket.</summary>
    public sealed class Hole
    {
        public int Number;
        public long BasketId;
        public V3 Origin;
        public float YawDeg;
        /// <summary>Which basket design this is, for reading its catch.</summary>
        public int Design;
        /// <summary>The basket's catch geometry.</summary>
        public Catch Catch;

        /// <summary>The tee box this hole is thrown from.</summary>
        public TeeBox Tee;

        public bool HasTee = false;
        public bool HasBasket = false;
        public int Par = Tournament.DefaultPar;

        public Hole Clone()
        {
            return (Hole)MemberwiseClone();
        }

        /// <summary>Pars in hole order, the round's as well as the course's.</summary>
        public static List<int> Pars(List<Hole> holes)
        {
            var p = new List<int>();
            foreach (Hole h in holes)
            {
                p.Add(h.Par);
            }
            return p;
        }
    }

    /// <summary>One player's shield-golf round.</summary>
    public sealed class Round
    {
        public string UserId;
        public string Name;
        /// <summary>
        /// The player's id. 0 until a throw arrives carrying it.
        /// </summary>
        public long PlayerId;
        public List<Hole> Holes = new List<Hole>();

        public int HoleIndex;
        public int Strokes;
        public int Faults;
        public List<int> Card = new List<int>();

        public V3 Lie;
        /// <summary>Where this hole's shield was as the last throw settled.</summary>
        public V3 Rest;
        public bool HasLie;
        public bool HoleOpen;
        public bool ThrowOpen;
        public bool InHand;
        public bool NoShield;
        /// <summary>Whether the last throw came to rest on the basket rather than beside it.</summary>
        public bool LieOnBasket;
        public string Shield;

        public RoundStatus Status;
        public string Why;
        public double StartedAt;
        public double FinishedAt;
        public double LastWatch;
        public double ShieldGoneSince;
        public V3 LastPlayerPos;

        /// <summary>
        /// This throws once HoleIndex is past the last hole, so callers check HoleIndex against
        /// Holes.Count first.
        /// </summary>
        public Hole Current
        {
            get
            {
                return Holes[HoleIndex];
            }
        }

        public List<int> Pars()
        {
            return Hole.Pars(Holes);
        }
    }
}
