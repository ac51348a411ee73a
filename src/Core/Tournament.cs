/*
 * Tracks courses of numbered holes and the scored rounds played on them, and turns each reported
 * throw, landing, pickup and periodic position check into verdicts for the caller to announce.
 * Course editing (AddCourse, SetTee, SetBasket) fills Courses. Create then gives a ready course's
 * holes, through Clone, to a Round and to each Card, and from then on play reads only the card. A
 * card moves from Idle to Playing on a throw from tee 1. Throw then opens a stroke, Settle ends it
 * at a lie, in water or in the basket, and HoleOut moves on to the next hole until the card is
 * Finished. Watch, Leave and Close can void a Playing card, and Complete closes a round once no
 * card is Idle or Playing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ShieldGolf.Core
{
    /// <summary>
    /// Scored rounds: a group of players on a course, each with their own shield.
    /// A lie may be played from anywhere within LieRadius of it (widened by the
    /// basket's footprint while the lie is on the basket), and only up to Forward m
    /// toward the basket. Water restarts play from the last dry point with a
    /// one-stroke penalty.
    /// </summary>
    public sealed class Tournament
    {
        /// <summary>
        /// Numbered from 1 everywhere outside this class: course n is Courses[n - 1], so every
        /// public method takes and returns these 1-based numbers.
        /// </summary>
        public readonly List<Course> Courses = new List<Course>();
        /// <summary>
        /// Holds closed rounds too. The numbers players type count only the open ones, in this
        /// list's order (see Open and Find).
        /// </summary>
        public readonly List<Round> Rounds = new List<Round>();

        /// <summary>
        /// Radius of a lie's base area. LockRadius adds the basket's footprint to it, and
        /// LegalRadius adds Slack on top of that.
        /// </summary>
        public const float LieRadius = 1.5f;
        /// <summary>
        /// How far past the lie toward the basket the lock area reaches. ForwardLimit drops this
        /// limit once the lie is on the basket.
        /// </summary>
        public const float Forward = 0.5f;
        /// <summary>
        /// Extra radius allowed when judging where a throw came from: off the basket, LegalRadius
        /// is 1.5 + 1 = 2.5.
        /// </summary>
        public const float Slack = 1f;
        /// <summary>
        /// Horizontal distance a resting shield may drift from card.Rest before Watch voids the
        /// card.
        /// </summary>
        public const float MoveSlack = 3f;
        public const int DefaultPar = 3;
        /// <summary>
        /// Name EnsureCourse gives the course it adds when there is none.
        /// </summary>
        public const string FirstCourseName = "Course 1";
        /// <summary>
        /// Seconds a close confirmation code stays valid. RequestClose also purges older pending
        /// entries on each call.
        /// </summary>
        public const double CloseCodeSec = 60d;

        /// <summary>
        /// Returns null on success, with number set to the new course's 1-based number. Otherwise
        /// it returns an error text and leaves number at 0. Passing 0 as the exception makes the
        /// duplicate check compare against every existing course.
        /// </summary>
        public string AddCourse(string name, out int number)
        {
            number = 0;
            string err = CourseNameError(ref name, 0);
            if (err != null) return err;
            Courses.Add(new Course { Name = name });
            number = Courses.Count;
            return null;
        }

        public const int MaxCourseName = 32;

        /// <summary>
        /// Trims name in place, so the caller stores the trimmed form, then rejects empty,
        /// overlong, purely numeric and case-insensitive duplicate names. except is the 1-based
        /// number of the course being renamed, so renaming course 2 from "Meadow" to "MEADOW" is
        /// allowed. Numeric names are refused because FindCourse reads any integer as a course
        /// number.
        /// </summary>
        string CourseNameError(ref string name, int except)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return "a layout needs a name";
            if (name.Length > MaxCourseName)
                return Invariant.F("a layout's name is at most {0} characters", MaxCourseName);
            int whole;
            if (int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole))
                return "a layout's name cannot be a number";
            for (int i = 0; i < Courses.Count; i++)
                if (i + 1 != except && string.Equals(Courses[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    return Invariant.F("a layout called {0} already exists", Courses[i].Name);
            return null;
        }

        public string RenameCourse(int number, string name)
        {
            // Checks the number before the name, so an unknown course reports that rather than a
            // name problem.
            if (number < 1 || number > Courses.Count) return Invariant.F("no course {0}", number);
            string err = CourseNameError(ref name, number);
            if (err != null) return err;
            Courses[number - 1].Name = name;
            return null;
        }

        // By number or by name (any case).
        public int FindCourse(string key)
        {
            // An integer key never falls back to a name match: "3" with two courses returns 0.
            // Returns 0 when nothing matches, or else the 1-based number.
            key = (key ?? "").Trim();
            int n;
            if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                return n >= 1 && n <= Courses.Count ? n : 0;
            for (int i = 0; i < Courses.Count; i++)
                if (string.Equals(Courses[i].Name, key, StringComparison.OrdinalIgnoreCase))
                    return i + 1;
            return 0;
        }

        public int EnsureCourse()
        {
            // Returns 1 whether or not it had to add a course, so the caller always gets the first
            // course's number.
            if (Courses.Count == 0) Courses.Add(new Course { Name = FirstCourseName });
            return 1;
        }

        /// <summary>
        /// Creates and stores an empty hole on first use, so setting a tee or basket for any
        /// positive number adds that hole. Any gaps this leaves are reported by HoleTableError.
        /// </summary>
        Hole HoleAt(Course course, int number)
        {
            Hole h;
            if (!course.Holes.TryGetValue(number, out h))
                course.Holes[number] = h = new Hole { Number = number };
            return h;
        }

        /// <summary>
        /// Returns null on success or an error text. The box replaces any earlier tee for that
        /// hole.
        /// </summary>
        public string SetTee(int course, int number, TeeBox box)
        {
            if (course < 1 || course > Courses.Count)
                return Invariant.F("no course {0}", course);
            if (number < 1) return "hole numbers start at 1";
            Hole h = HoleAt(Courses[course - 1], number);
            h.Tee = box;
            h.HasTee = true;
            return null;
        }

        /// <summary>
        /// Validates course, hole number, par and design (1 to 9) before HoleAt runs, so a rejected
        /// call adds no hole. basketId is what SharedNote matches on. Origin, YawDeg and Catch are
        /// what BasketCatch and Footprint read when judging holing and lies on the basket.
        /// </summary>
        public string SetBasket(int course, int number, int par, long basketId, V3 origin,
                                float yawDeg, int design, Catch c)
        {
            if (course < 1 || course > Courses.Count)
                return Invariant.F("no course {0}", course);
            if (number < 1) return "hole numbers start at 1";
            if (par < 1) return "par must be at least 1";
            if (design < 1 || design > BasketDesigns.Count) return Invariant.F("no basket design {0}", design);
            Hole h = HoleAt(Courses[course - 1], number);
            h.Par = par;
            h.BasketId = basketId;
            h.Origin = origin;
            h.YawDeg = yawDeg;
            h.Design = design;
            h.Catch = c;
            h.HasBasket = true;
            return null;
        }

        /// <summary>A course is playable on holes 1..n with no gaps and both parts of
        /// every hole marked. Null when it is.</summary>
        public string HoleTableError(int course)
        {
            if (course < 1 || course > Courses.Count)
                return Invariant.F("no course {0}", course);
            var holes = Courses[course - 1].Holes;
            if (holes.Count == 0) return "no holes";
            if (!holes.ContainsKey(1)) return "no hole 1";
            // Counts up the unbroken run of hole numbers from 1. A run shorter than the hole count
            // means a gap: with holes 1, 2 and 4, top is 2 and the count is 3, so the text names a
            // key above 2 (here 4) and reports 3 as missing.
            int top = 1;
            while (holes.ContainsKey(top + 1)) top++;
            if (top < holes.Count)
            {
                int missing = 0;
                foreach (int n in holes.Keys)
                    if (n > top) { missing = n; break; }
                return Invariant.F("holes {0} then {1}: {2} is missing",
                    top == 1 ? "1" : "1.." + top, missing, top + 1);
            }
            // Numbering is checked before completeness, so a gap is reported even when some hole
            // also lacks a tee or basket.
            foreach (Hole h in holes.Values)
            {
                if (!h.HasTee) return Invariant.F("hole {0} has no tee", h.Number);
                if (!h.HasBasket) return Invariant.F("hole {0} has no basket", h.Number);
            }
            return null;
        }

        string CourseLine(int n)
        {
            // Expects a valid 1-based number, since it indexes Courses without a range check.
            Course crs = Courses[n - 1];
            return Invariant.F("{0}. {1} · {2} hole{3}, par {4}",
                n, crs.Name, crs.Holes.Count, crs.Holes.Count == 1 ? "" : "s", crs.Par);
        }

        /// <summary>Why a tag that names no course cannot go ahead. Null when there can
        /// be no conflict.</summary>
        public string TagCourseError(bool picked, int number, bool tee)
        {
            // No conflict is possible once a course was picked or while none exists. With several
            // courses the caller must pick one first. With exactly one, only a hole that already
            // has the same part marked (tee or basket, chosen by tee) is a conflict.
            if (picked || Courses.Count == 0) return null;
            if (Courses.Count > 1)
                return "pick the course first: course edit <number> (course list shows them)";
            Course crs = Courses[0];
            Hole h;
            if (!crs.Holes.TryGetValue(number, out h) || !(tee ? h.HasTee : h.HasBasket))
                return null;
            return Invariant.F(
                "{0} already has a hole {1} {2}: course edit 1 to replace it, or course new <name> for a new course",
                crs.Name, number, tee ? "tee" : "basket");
        }

        /// <summary>Every course with its state, numbered from 1.</summary>
        public List<string> CourseList()
        {
            var lines = new List<string>();
            for (int i = 1; i <= Courses.Count; i++)
            {
                // Each course shows either its summary or the first reason HoleTableError gives.
                string why = HoleTableError(i);
                lines.Add(why == null
                    ? CourseLine(i)
                    : Invariant.F("{0}. {1} · not ready: {2}", i, Courses[i - 1].Name, why));
            }
            if (lines.Count == 0) lines.Add("No courses yet: disctee 1 on a tee starts Course 1.");
            return lines;
        }

        /// <summary>Which course a round goes on. Courses that are not ready are left
        /// out; an explicit number that is not ready says why.</summary>
        public string ChooseCourse(V3 playerPos, int asked, out int course)
        {
            course = 0;
            // asked is 0 when no course was named. Any other value must be a ready course.
            if (asked != 0)
            {
                if (asked < 1 || asked > Courses.Count) return Invariant.F("no course {0} (course list shows them)", asked);
                string why = HoleTableError(asked);
                if (why != null) return Invariant.F("course {0} is not ready: {1}", asked, why);
                course = asked;
                return null;
            }
            var ready = new List<int>();
            // With no number given, only ready courses are candidates, and a single ready course
            // is chosen outright.
            for (int n = 1; n <= Courses.Count; n++) if (HoleTableError(n) == null) ready.Add(n);
            if (ready.Count == 1) { course = ready[0]; return null; }
            if (ready.Count == 0)
            {
                if (Courses.Count == 0) return "no holes";
                if (Courses.Count == 1) return Invariant.F("course 1 is not ready: {0}", HoleTableError(1));
                return "no course is ready\n" + string.Join("\n", CourseList());
            }
            // More than one is ready: the first tee the player stands on decides.
            var starts = new List<int>();
            // Holes[1] exists in every ready course, because HoleTableError requires hole 1.
            // Example: courses 1 and 3 are ready and both start on the tee the player stands on,
            // so the reply lists both and suggests round create 1 or round create 3.
            foreach (int n in ready)
                if (Courses[n - 1].Holes[1].Tee.Contains(playerPos, 1f))
                    starts.Add(n);
            if (starts.Count == 1) { course = starts[0]; return null; }
            var reply = new StringBuilder(starts.Count > 0
                ? Invariant.F("This tee starts {0} courses:", starts.Count)
                : "Which course? Stand on its first tee, or pick one:");
            // When the player stands on no first tee, the choice is offered among all ready
            // courses.
            var pool = starts.Count > 0 ? starts : ready;
            foreach (int n in pool) reply.Append('\n').Append(CourseLine(n));
            reply.Append('\n').Append(pool.Count == 2
                ? Invariant.F("round create {0}  or  round create {1}", pool[0], pool[1])
                : Invariant.F("round create <number>, e.g. round create {0}", pool[0]));
            return reply.ToString();
        }

        /// <summary>Holes in the OTHER courses that use the same basket.</summary>
        public string SharedNote(int course, long basketId)
        {
            // Example: basket 42 is used by hole 4 of course 2, and the call asks about course 1,
            // so the text reads "also hole 4 in" plus course 2's name. The method returns null
            // when no other course uses the basket.
            var named = new List<string>();
            for (int n = 1; n <= Courses.Count; n++)
                if (n != course)
                    foreach (Hole o in Courses[n - 1].Holes.Values)
                        if (o.HasBasket && o.BasketId == basketId)
                            named.Add(Invariant.F("also hole {0} in {1}", o.Number, Courses[n - 1].Name));
            return named.Count == 0 ? null : string.Join(", ", named);
        }

        /// <summary>How far toward the hole a throw may come from when it is judged
        /// against the legal area.</summary>
        public static float LegalForward
        {
            get { return LieRadius; }
        }

        /// <summary>How far a basket spreads a lie's area: half its wider side, or its
        /// radius when it is round.</summary>
        public static float Footprint(Hole h)
        {
            // Catch.Round picks the measure: a box with half sizes 0.6 and 0.4 spreads 0.6, while
            // a round catch spreads its Radius.
            return !h.Catch.Round ? Math.Max(h.Catch.HalfX, h.Catch.HalfZ) : h.Catch.Radius;
        }

        /// <summary>The farthest from a card's lie it may put its next throw.</summary>
        public static float LegalRadius(Card card)
        {
            // Example: 1.5 + 0 + 1 = 2.5 off the basket. On a basket with footprint 0.6 it is 1.5
            // + 0.6 + 1 = 3.1.
            return LockRadius(card) + Slack;
        }

        /// <summary>The unit direction from a card's lie toward the hole it is playing,
        /// or zero when the lie is on the basket or there is no hole left.</summary>
        public static V3 Toward(Card card)
        {
            // Uses only X and Z, so height differences do not change the direction. HoleIndex is
            // checked because Current is read only while a hole remains.
            if (!card.LieOnBasket && card.HoleIndex < card.Holes.Count)
            {
                V3 b = card.Current.Origin;
                return new V3(b.X - card.Lie.X, 0f, b.Z - card.Lie.Z).Normalized;
            }
            return V3.Zero;
        }

        /// <summary>A lie's area: within radius of the lie, and no more than forward
        /// along the line toward the hole.</summary>
        public static bool InLieArea(Card card, V3 pos, float radius, float forward)
        {
            // A card with no lie has no area, so every position fails.
            if (!card.HasLie) return false;
            V3 off = new V3(pos.X - card.Lie.X, 0f, pos.Z - card.Lie.Z);
            if (off.Length > radius) return false;
            V3 toward = Toward(card);
            // A zero direction (lie on the basket, or no hole left) lifts the forward limit.
            // Otherwise the offset's projection on the line to the basket must not exceed forward.
            // With forward 0.5, a point 0.4 ahead and 1 to the side passes, while one 0.6 ahead
            // fails.
            return toward.Length < 0.5f ? true : V3.Dot(off, toward) <= forward;
        }

        /// <summary>A lie ON the basket widens the circle by the basket's footprint.</summary>
        public static float LockRadius(Card card)
        {
            // The footprint is added only while the lie is on the basket and a hole remains to
            // read it from.
            return LieRadius + (card.LieOnBasket && card.HoleIndex < card.Holes.Count
                ? Footprint(card.Current) : 0);
        }

        /// <summary>The line's reach toward the hole; unlimited once the lie is on the
        /// basket.</summary>
        public static float ForwardLimit(Card card)
        {
            return card.LieOnBasket ? float.MaxValue : Forward;
        }

        /// <summary>
        /// The tighter area: LockRadius around the lie and, off the basket, only Forward ahead of
        /// it.
        /// </summary>
        public static bool InLockArea(Card card, V3 pos)
        {
            return InLieArea(card, pos, LockRadius(card), ForwardLimit(card));
        }

        /// <summary>The area a throw may come FROM.</summary>
        public static bool InLegalArea(Card card, V3 pos)
        {
            // Looser than the lock area: Slack more radius and LegalForward ahead. Throw, and
            // TapIn through TapInRefusal, judge the thrower's position against it.
            return InLieArea(card, pos, LegalRadius(card), LegalForward);
        }

        /// <summary>Every card in an open round that is playing.</summary>
        public List<Card> Playing()
        {
            var result = new List<Card>();
            foreach (Round round in Rounds)
                if (!round.Closed)
                    foreach (Card card in round.Cards.Values)
                        if (card.Status == CardStatus.Playing) result.Add(card);
            return result;
        }

        /// <summary>Re-anchor every playing card's shield to where the world actually has
        /// it, so a shield that moved since the save is not judged against old coordinates.</summary>
        public void Rebaseline(Func<string, V3?> shieldPos)
        {
            // Resets LastWatch so the next Watch takes a new baseline instead of comparing with a
            // position from before the save, and clears the gone timer for every playing card.
            // Only a resting, tracked shield moves the lie. Lie and Rest both move, so the next
            // Watch sees zero drift.
            foreach (Card card in Playing())
            {
                card.LastWatch = 0;
                card.ShieldGoneSince = 0;
                if (!card.HasLie || card.ThrowOpen || card.NoShield || card.Shield == null) continue;
                V3? p = shieldPos(card.Shield);
                if (p == null) continue;
                card.Lie = p.Value;
                card.Rest = p.Value;
            }
        }

        /// <summary>The open round a player is in, or null.</summary>
        public Round RoundOf(string userId)
        {
            foreach (Round round in Rounds)
                if (round.HasLiveCard(userId)) return round;
            return null;
        }

        /// <summary>One named round by its name or its number in the open list.</summary>
        public Round Find(string key)
        {
            // An integer key is a position in Open(), not in Rounds, so closed rounds never take a
            // number. Any other key matches a name case-insensitively, closed rounds included.
            if (string.IsNullOrWhiteSpace(key)) return null;
            key = key.Trim();
            int n;
            if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                List<Round> open = Open();
                return n >= 1 && n <= open.Count ? open[n - 1] : null;
            }
            foreach (Round round in Rounds)
                if (string.Equals(round.Name, key, StringComparison.OrdinalIgnoreCase))
                    return round;
            return null;
        }

        public List<Round> Open()
        {
            var open = new List<Round>();
            foreach (Round round in Rounds) if (!round.Closed) open.Add(round);
            return open;
        }

        static string NotFound(string key)
        {
            return Invariant.F("no scored round called {0} (round list shows them)", key);
        }

        public string Create(string userId, string name, string playerName, int course, double now)
        {
            // Returns null on success. The course must be ready before anything else is checked.
            // Names that parse as integers are refused because Find reads them as list positions,
            // and a name used by any round, open or closed, is refused. The creator's card is
            // added straight away in Idle state.
            string why = HoleTableError(course);
            if (why != null) return why;
            if (string.IsNullOrWhiteSpace(name)) return "a scored round needs a name";
            name = name.Trim();
            int whole;
            if (int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole))
                return "a scored round's name cannot be a number";
            if (Find(name) != null) return Invariant.F("a scored round called {0} already exists", name);
            Round mine = RoundOf(userId);
            if (mine != null)
                return Invariant.F("you are in {0}: finish your round, leave it, or wait for it to close", mine.Name);
            var round = new Round { Name = name, Creator = userId, CreatorName = playerName, CreatedAt = now,
                Course = Courses[course - 1].Name };
            // The round's holes, and through NewCard every card's holes, are what Clone returns
            // for each course hole.
            foreach (Hole h in Courses[course - 1].Holes.Values) round.Holes.Add(h.Clone());
            round.Cards[userId] = NewCard(round, userId, playerName);
            Rounds.Add(round);
            return null;
        }

        static Card NewCard(Round round, string userId, string playerName)
        {
            // Cards start Idle. Throw turns a card Playing only when it is thrown from the first
            // hole's tee. HoleIndex walks this card's own hole list.
            var card = new Card { UserId = userId, Name = playerName, Status = CardStatus.Idle };
            foreach (Hole h in round.Holes) card.Holes.Add(h.Clone());
            return card;
        }

        public string Join(string userId, string key, string playerName)
        {
            // A card left Idle is replaced when its player joins again, while any other status
            // means the player already took part. A round that UnderWay reports as started takes
            // no new players.
            Round round = Find(key);
            if (round == null) return NotFound(key);
            if (round.Closed) return Invariant.F("{0} is closed", round.Name);
            Round mine = RoundOf(userId);
            if (mine == round) return Invariant.F("you are already in {0}", round.Name);
            if (mine != null)
                return Invariant.F("you are in {0}: finish your round, leave it, or wait for it to close", mine.Name);
            Card card;
            if (round.Cards.TryGetValue(userId, out card) && card.Status != CardStatus.Idle)
                return Invariant.F("you already played {0}", round.Name);
            if (round.UnderWay())
                return Invariant.F("{0} is under way: everyone in it has played hole 1", round.Name);
            round.Cards[userId] = NewCard(round, userId, playerName);
            return null;
        }

        public string Leave(string userId)
        {
            // A Playing card is voided and kept, which then blocks Join because its status is no
            // longer Idle. Otherwise the card is removed.
            Round round = RoundOf(userId);
            if (round == null) return "you are not in a scored round";
            Card card = round.Cards[userId];
            if (card.Status == CardStatus.Playing) MarkVoid(card, "left");
            else round.Cards.Remove(userId);
            return null;
        }

        public string Close(string userId, string key, bool admin)
        {
            // Lookup, state and permission are checked in that order, and only the creator or an
            // admin may close. Every Playing card is voided with a fixed reason, while other cards
            // keep their status.
            Round round = Find(key);
            if (round == null) return NotFound(key);
            if (round.Closed) return Invariant.F("{0} is already closed", round.Name);
            if (!admin && round.Creator != userId)
                return Invariant.F("only {0} or an admin can close {1}", round.CreatorName, round.Name);
            round.Closed = true;
            foreach (Card card in round.Cards.Values)
                if (card.Status == CardStatus.Playing) MarkVoid(card, "scored round closed");
            return null;
        }

        // Two steps: a typo in the key does nothing, and the code can only come from
        // the reply someone saw.
        public string RequestClose(string userId, string key, bool admin, int code, double now,
                                   out string prompt)
        {
            prompt = null;
            // An empty key means the caller's own live round rather than a name or number lookup.
            Round round = string.IsNullOrWhiteSpace(key) ? RoundOf(userId) : Find(key);
            // No key and no live card: the most recent open round the caller is on.
            if (round == null && string.IsNullOrWhiteSpace(key))
                for (int i = Rounds.Count - 1; i >= 0 && round == null; i--)
                    if (!Rounds[i].Closed && Rounds[i].Cards.ContainsKey(userId)) round = Rounds[i];
            if (round == null)
                return string.IsNullOrWhiteSpace(key)
                    ? "you are not in a scored round: round close <name or number>"
                    : NotFound(key);
            if (round.Closed) return Invariant.F("{0} is already closed", round.Name);
            if (!admin && round.Creator != userId)
                return Invariant.F("only {0} or an admin can close {1}", round.CreatorName, round.Name);
            // Expired codes from every user are purged first. Then the caller's entry is replaced,
            // so only the newest request per user can be confirmed. The code is supplied by the
            // caller, and this method only stores and echoes it.
            var due = new List<string>();
            foreach (var entry in _pendingClose)
                if (now - entry.Value.At > CloseCodeSec) due.Add(entry.Key);
            foreach (string expired in due) _pendingClose.Remove(expired);
            _pendingClose[userId] = new PendingClose { Round = round.Name, Code = code, At = now };
            prompt = Invariant.F("Close {0}? Rounds in play are abandoned. Confirm with: round close {1}",
                round.Name, code);
            return null;
        }

        public string ConfirmClose(string userId, int code, bool admin, double now, out string closed)
        {
            // Fails unless a pending entry exists, its code matches and it is at most CloseCodeSec
            // old. The entry is removed before Close runs, so a failed close needs a new request.
            // Close repeats the permission check and finds the round by its stored name, which
            // Find treats as a name because round names cannot be integers.
            closed = null;
            PendingClose pending;
            if (!_pendingClose.TryGetValue(userId, out pending) || pending.Code != code
                || now - pending.At > CloseCodeSec)
                return "wrong or expired code: round close asks for a new one";
            _pendingClose.Remove(userId);
            string err = Close(userId, pending.Round, admin);
            if (err == null) closed = pending.Round;
            return err;
        }

        public bool IsCloseCode(string userId, string word, double now)
        {
            // Tells whether word is the caller's live code without removing anything, so a bare
            // number can be routed to ConfirmClose. Example: code 4812 stored 30 s ago with word
            // "4812" gives true. The same word 61 s after storing gives false.
            PendingClose pending;
            int code;
            return _pendingClose.TryGetValue(userId, out pending) && now - pending.At <= CloseCodeSec
                && int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out code)
                && code == pending.Code;
        }

        public List<string> List()
        {
            // The numbers in this listing match Find's numeric keys because both come from Open().
            var lines = new List<string>();
            List<Round> open = Open();
            for (int i = 0; i < open.Count; i++)
            {
                int done = 0;
                foreach (Card c in open[i].Cards.Values)
                    if (c.Status == CardStatus.Finished) done++;
                lines.Add(Invariant.F("{0}. {1} · {5}: {2} player{3}, {4} finished",
                    i + 1, open[i].Name, open[i].Cards.Count, open[i].Cards.Count == 1 ? "" : "s", done,
                    open[i].Course));
            }
            if (lines.Count == 0) lines.Add("No open scored rounds: round create starts one.");
            return lines;
        }

        public string Scores(string key, string userId = null)
        {
            // With no key, userId selects the caller's live round. With neither, the reply asks
            // for a name or number.
            Round round = string.IsNullOrWhiteSpace(key)
                ? (userId != null ? RoundOf(userId) : null) : Find(key);
            if (round == null)
                return string.IsNullOrWhiteSpace(key) ? "you are not in a scored round: round scores <name or number>" : NotFound(key);
            return round.Name + " · " + round.Course + "\n" + Scorecard.Leaderboard(
                round.Finished(), round.InPlay(), round.Pars());
        }

        /// <summary>The user's most recent card, wherever it is, for the finish text.</summary>
        public Card LastCard(string userId, out Round round)
        {
            // Scans from the newest round, so the latest card wins when the user played in several
            // rounds.
            for (int i = Rounds.Count - 1; i >= 0; i--)
            {
                Card c;
                if (Rounds[i].Cards.TryGetValue(userId, out c)) { round = Rounds[i]; return c; }
            }
            round = null;
            return null;
        }

        static string Ordinal(int n)
        {
            // Endings 11, 12 and 13 (also 111 to 113) take th despite their last digit. Otherwise
            // 1, 2 and 3 take st, nd and rd, as in 21st, 22nd and 103rd.
            return n + (n % 100 >= 11 && n % 100 <= 13 ? "th"
                : n % 10 == 1 ? "st" : n % 10 == 2 ? "nd" : n % 10 == 3 ? "rd" : "th");
        }

        /// <summary>The full-scored closing line, or null when the card is not finished.</summary>
        public string FinishText(string userId)
        {
            Round round;
            Card card = LastCard(userId, out round);
            if (card == null || card.Status != CardStatus.Finished) return null;
            // Place counts the finished cards with a strictly lower total, so ties share a place:
            // totals 50, 52 and 52 put both 52s in 2nd.
            int total = Scorecard.Total(card.Scores), place = 1, done = 0;
            foreach (Card c in round.Cards.Values)
                if (c.Status == CardStatus.Finished)
                {
                    done++;
                    if (Scorecard.Total(c.Scores) < total) place++;
                }
            // While any card is still Idle or Playing, the place is shown as "so far" instead of
            // out of the finishers.
            bool all = true;
            foreach (Card c in round.Cards.Values)
                if (c.Status == CardStatus.Idle || c.Status == CardStatus.Playing) all = false;
            return Invariant.F("Round finished: {0} ({1}) · {2} {3}",
                total, Scorecard.ToParText(Scorecard.ToPar(card.Scores, round.Pars())),
                Ordinal(place), all ? "of " + done : "so far");
        }

        /// <summary>Ends ONE round once everyone who joined is done with it, and says
        /// who won. Null while a round is still running.</summary>
        public string Complete(Round round)
        {
            // A round completes only when none of its cards is Idle or Playing. It is then closed,
            // so later calls return null for it.
            if (round == null || round.Closed || round.Cards.Count == 0) return null;
            foreach (Card card in round.Cards.Values)
                if (card.Status == CardStatus.Idle || card.Status == CardStatus.Playing) return null;
            round.Closed = true;
            // The lowest total wins. A new best clears the leaders before it is added, and equal
            // totals join them: 54, 52 and 52 leave both 52 players, sorted ordinally so the text
            // is stable. Void cards are skipped, so a round where nobody finished reports that.
            int best = int.MaxValue;
            var leaders = new List<string>();
            foreach (Card card in round.Cards.Values)
            {
                if (card.Status != CardStatus.Finished) continue;
                int t = Scorecard.Total(card.Scores);
                if (t < best) { best = t; leaders.Clear(); }
                if (t == best) leaders.Add(card.Name);
            }
            if (leaders.Count == 0) return Invariant.F("{0} is over: nobody finished", round.Name);
            leaders.Sort(StringComparer.Ordinal);
            // The to-par figure uses the sum of the round's own pars.
            string said = Scorecard.ToParText(best - SumPars(round));
            return leaders.Count == 1
                ? Invariant.F("{0} is over: {1} wins with {2} ({3})", round.Name, leaders[0], best, said)
                : Invariant.F("{0} is over: {1} tie with {2} ({3})", round.Name,
                    string.Join(" and ", leaders), best, said);
        }

        public List<string> CompleteAll()
        {
            // Closes every round that has become complete and returns one announcement per round
            // closed on this call. Already-closed rounds give null from Complete and are skipped.
            var result = new List<string>();
            foreach (Round round in Rounds)
            {
                string line = Complete(round);
                if (line != null) result.Add(line);
            }
            return result;
        }

        static int SumPars(Round round)
        {
            int sum = 0;
            foreach (int p in round.Pars()) sum += p;
            return sum;
        }

        Card CardOf(string userId, out Round round)
        {
            // Gives the caller's live card, or null with round null when the caller is in no
            // round. round.Cards is indexed by userId directly.
            round = RoundOf(userId);
            return round == null ? null : round.Cards[userId];
        }

        /// <summary>A throw.</summary>
        public List<Verdict> Throw(string userId, string name, V3 playerPos, string shieldId,
                                   double now, long playerId)
        {
            // Returns the verdicts for one release, checked in this order. Without a card the
            // throw is casual, and an Idle card starts only from tee 1. An open throw blocks a
            // second shield, and between holes only the next tee counts. Mid-hole, a throw with no
            // lie must come from the tee and one with a lie must come from the legal area. The
            // card's name and any nonzero playerId are refreshed on every call.
            var v = new List<Verdict>();
            Round round;
            Card card = CardOf(userId, out round);
            if (card == null)
            {
                v.Add(Casual(userId, "use a course sign (E), or round create / round join <name or number>, to play a scored round"));
                return v;
            }
            card.Name = name;
            if (playerId != 0) card.PlayerId = playerId;
            if (card.Status == CardStatus.Idle)
            {
                // Holes[0] is the first hole of the card's own list. A throw from anywhere else
                // leaves the card Idle.
                if (!card.Holes[0].Tee.Contains(playerPos, 1f))
                {
                    v.Add(Casual(userId, Invariant.F("{0}: throw from tee 1 to start your round", round.Name)));
                    return v;
                }
                card.Status = CardStatus.Playing;
                card.StartedAt = now;
                // LastGap is 0 for every tee shot and the distance from the lie otherwise, and is
                // read by callers after Throw returns.
                LastGap = 0;
                Open(card, shieldId, 1, playerPos);
                v.Add(new Verdict(VerdictKind.Started, userId,
                    Invariant.F("starts a round in {0} on {3}, {1} hole{2}",
                    round.Name, card.Holes.Count, card.Holes.Count == 1 ? "" : "s", round.Course)));
                return v;
            }
            if (card.ThrowOpen)
            {
                v.Add(Casual(userId, "a shield is still out: pick it up first, or /round lost"));
                return v;
            }
            // HoleOut leaves HoleOpen false with HoleIndex already on the next hole, so Current
            // here is the hole to tee off.
            if (!card.HoleOpen)
            {
                if (!card.Current.Tee.Contains(playerPos, 1f))
                {
                    v.Add(Casual(userId, Invariant.F("between holes: throw from tee {0} to continue",
                        card.Current.Number)));
                    return v;
                }
                LastGap = 0;
                Open(card, shieldId, 1, playerPos);
                v.Add(new Verdict(VerdictKind.Stroke, userId, Invariant.F("hole {0}, stroke 1",
                    card.Current.Number)));
                return v;
            }
            // A hole in play with no lie means the tee shot was called lost before it came to
            // rest. The next throw must again come from the tee: a tee shot, then a lost call,
            // makes the retee stroke 3.
            if (!card.HasLie)
            {
                if (!card.Current.Tee.Contains(playerPos, 1f))
                    return Fault(card, v, Invariant.F("thrown from outside the tee of hole {0}: not counted, fetch the shield and throw again from the tee", card.Current.Number));
                LastGap = 0;
            }
            else
            {
                // The fault text depends on distance. Beyond FarFromLie (20) the player is treated
                // as elsewhere. Beyond LegalRadius (2.5 off the basket) the gap is quoted.
                // Otherwise the throw was within reach but too far ahead of the lie. A faulted
                // throw adds no stroke.
                LastGap = V3.DistXz(playerPos, card.Lie);
                if (!InLegalArea(card, playerPos))
                    return Fault(card, v, LastGap > FarFromLie
                        ? Invariant.F("hole {0} is not finished: your lie is {1:0} m away: not counted, fetch the shield and throw from the lie", card.Current.Number, LastGap)
                        : LastGap > LegalRadius(card) ? Invariant.F("thrown {0:0.0} m from your lie: not counted, fetch the shield and throw again from the lie", LastGap)
                        : "thrown from in front of your lie: not counted, fetch the shield and throw again from behind the lie");
            }
            // Each counted throw is the next stroke: a lie after 2 strokes makes this stroke 3.
            // Open also clears LieOnBasket until Settle judges the new rest point.
            Open(card, shieldId, card.Strokes + 1, playerPos);
            v.Add(new Verdict(VerdictKind.Stroke, userId, Invariant.F("hole {0}, stroke {1}",
                card.Current.Number, card.Strokes)));
            return v;
        }

        /// <summary>
        /// Unscored play: no round, or a throw that does not count. Never touches a
        /// round's state.
        /// </summary>
        static Verdict Casual(string userId, string text)
        {
            return new Verdict(VerdictKind.Casual, userId, "casual throw: " + text);
        }

        static void Open(Card card, string shieldId, int strokes, V3 playerPos)
        {
            // Starts tracking a new throw with the given stroke count. The shield is out, not in
            // hand and not lost, and the gone timer is cleared so Watch does not carry an old
            // absence over.
            card.LastPlayerPos = playerPos;
            card.Strokes = strokes;
            card.HoleOpen = true;
            card.ThrowOpen = true;
            card.InHand = false;
            card.NoShield = false;
            card.Shield = shieldId;
            card.ShieldGoneSince = 0;
            card.LieOnBasket = false;
        }

        /// <summary>
        /// One thrown shield coming to rest: in the water (a stroke, play from the last
        /// dry point), in the basket, or at a new lie.
        /// </summary>
        public List<Verdict> Settle(string userId, string shieldId, V3 point, bool water,
                                    V3 lastDry, double now)
        {
            var v = new List<Verdict>();
            Round round;
            Card card = CardOf(userId, out round);
            // Only the throw Throw opened is settled. A different shield, no open throw or a card
            // that is not Playing yields no verdicts and changes nothing.
            if (card == null || card.Status != CardStatus.Playing || !card.ThrowOpen
                || card.Shield != shieldId) return v;
            // Cleared first, so every outcome below ends the throw and a repeated settle for the
            // same shield is ignored.
            card.ThrowOpen = false;
            if (water)
            {
                // Lie goes to lastDry, where the next throw is judged from, while Rest keeps the
                // point where the shield sank. Because Lie and Rest now differ, Watch no longer
                // moves the lie with the shield. Example: 2 strokes, then water, gives 3 so far,
                // and the next throw is stroke 4.
                card.Strokes++;
                card.Lie = lastDry;
                card.Rest = point;
                card.HasLie = true;
                v.Add(new Verdict(VerdictKind.Water, userId, Invariant.F("water, +1 (hole {0}, {1} so far), play from the last dry point",
                    card.Current.Number, card.Strokes)));
                return v;
            }
            Hole hole = card.Current;
            // Holing is judged before the lie is set, so a holed throw never leaves a lie behind.
            if (BasketCatch.Holed(hole, point))
            {
                HoleOut(card, v, now);
                return v;
            }
            card.Lie = point;
            card.Rest = point;
            card.HasLie = true;
            // The basket's catch area with no height limits: a lie anywhere over it is on the basket.
            Catch reach = hole.Catch;
            reach.Low = float.MinValue;
            reach.High = float.MaxValue;
            // A true result widens LockRadius and LegalRadius by the basket's footprint and
            // removes the forward limit for the next throw.
            card.LieOnBasket = BasketCatch.Holds(reach, hole.Origin, hole.YawDeg, point);
            return v;
        }

        void HoleOut(Card card, List<Verdict> v, double now)
        {
            // Records the hole's strokes and reports them with the running total and to-par, then
            // resets the per-hole state and moves to the next hole. On the last hole the index is
            // set back to the last hole so Current stays readable. The status becomes Finished
            // before FinishText runs, because FinishText returns null for an unfinished card.
            Hole hole = card.Current;
            card.Scores.Add(card.Strokes);
            bool last = card.HoleIndex + 1 >= card.Holes.Count;
            v.Add(new Verdict(VerdictKind.Card, card.UserId,
                Scorecard.InLine + Scorecard.Line(hole.Number, card.Strokes, hole.Par))
            {
                Card = new HoleCard
                {
                    Hole = hole.Number, Strokes = card.Strokes, Par = hole.Par,
                    Total = Scorecard.Total(card.Scores),
                    ToPar = Scorecard.ToPar(card.Scores, card.Pars()), Finished = last
                }
            });
            card.HoleOpen = false;
            card.HasLie = false;
            card.Strokes = 0;
            card.HoleIndex++;
            if (last)
            {
                card.HoleIndex = card.Holes.Count - 1;
                card.Status = CardStatus.Finished;
                card.FinishedAt = now;
                Round closing;
                // Only the round is used here, and it is attached to the finish verdict.
                LastCard(card.UserId, out closing);
                v.Add(new Verdict(VerdictKind.Finished, card.UserId, Scorecard.FinishLine(card.Scores, card.Pars()))
                {
                    Headline = FinishText(card.UserId), Round = closing
                });
            }
        }

        // Not near enough to call a fault at the lie: the player is somewhere else.
        const float FarFromLie = 20f;

        // How far past the basket's footprint a lie may rest and still be tapped in.
        public const float TapInReach = 2.0f;

        public static string TapInRefusal(Card card, V3 playerPos)
        {
            // Uses the card's own InHand flag. A null card passes false and is refused by the
            // overload.
            return TapInRefusal(card, playerPos, card != null && card.InHand);
        }

        /// <summary>Why a tap-in would be refused, or null when it would count.</summary>
        public static string TapInRefusal(Card card, V3 playerPos, bool inHand)
        {
            // Needs a lie on an open hole, the shield picked up, and the lie within Footprint +
            // TapInReach of the basket origin, measured horizontally. The player must also stand
            // in the legal area of the lie. Example: footprint 0.6 allows a lie up to 2.6 from the
            // origin.
            if (card == null || card.Status != CardStatus.Playing || !card.HoleOpen || !card.HasLie)
                return "no lie on this hole yet";
            if (card.ThrowOpen || !inHand) return "pick up your shield first";
            if (V3.DistXz(card.Lie, card.Current.Origin) > Footprint(card.Current) + TapInReach)
                return "too far from the basket for a tap-in";
            if (!InLegalArea(card, playerPos)) return "stand on your lie to tap in";
            return null;
        }

        public List<Verdict> TapIn(string userId, V3 playerPos, double now)
        {
            // A refused tap-in changes nothing and only says why. An accepted one counts its
            // stroke and holes out through HoleOut like a caught throw.
            var v = new List<Verdict>();
            Round round;
            Card card = CardOf(userId, out round);
            string refusal = TapInRefusal(card, playerPos);
            if (refusal != null)
            {
                v.Add(new Verdict(VerdictKind.Say, userId, "no tap-in: " + refusal));
                return v;
            }
            // A tap-in is a stroke.
            card.Strokes++;
            HoleOut(card, v, now);
            return v;
        }

        public void Pickup(string userId, string shieldId, double now)
        {
            // While a throw is open, only the thrown shield is accepted. Between throws, any
            // shield id is adopted as the card's shield. ThrowOpen is not changed here.
            Round round;
            Card card = CardOf(userId, out round);
            if (card == null || card.Status != CardStatus.Playing) return;
            if (card.Shield != shieldId && card.ThrowOpen) return; // someone else's shield
            card.Shield = shieldId;
            card.InHand = true;
            card.NoShield = false;
            card.ShieldGoneSince = 0;
        }

        /// <summary>A shield replacing the card's tracked one.</summary>
        public void Relocate(string userId, string shieldId)
        {
            // Unlike Pickup, it accepts any shield even during an open throw, and it does not mark
            // the shield in hand.
            Round round;
            Card card = CardOf(userId, out round);
            if (card == null || card.Status != CardStatus.Playing) return;
            card.Shield = shieldId;
            card.NoShield = false;
            card.ShieldGoneSince = 0;
        }

        public List<Verdict> Lost(string userId)
        {
            // Refused when a shield is already counted lost and no throw is out, so one shield
            // cannot draw a second lost penalty.
            var v = new List<Verdict>();
            Round round;
            Card card = CardOf(userId, out round);
            if (card == null || card.Status != CardStatus.Playing || !card.HoleOpen) return v;
            if (card.NoShield && !card.ThrowOpen)
            {
                v.Add(new Verdict(VerdictKind.Say, userId, "no counted shield is out: nothing to call lost, throw from your lie"));
                return v;
            }
            MarkLost(card, v);
            return v;
        }

        void MarkLost(Card card, List<Verdict> v)
        {
            // Adds the one-stroke penalty and marks the shield lost. HasLie is untouched, so the
            // next throw is judged from the existing lie, or from the tee if the tee shot was
            // lost.
            card.Strokes++;
            card.ThrowOpen = false;
            card.NoShield = true;
            card.InHand = false;
            card.ShieldGoneSince = 0;
            v.Add(new Verdict(VerdictKind.Lost, card.UserId, Invariant.F("shield lost, +1 (hole {0}, {1} so far), throw another from the lie",
                card.Current.Number, card.Strokes)));
        }

        /// <summary>Teleport, a death during the hole, a shield that moved without being
        /// thrown, and a shield that has been gone too long.</summary>
        /// <param name="health">NaN when the world could not tell.</param>
        public List<Verdict> Watch(string userId, V3? shieldPos, V3? playerPos,
                                   float health, double now)
        {
            // Called repeatedly with the latest world view, and returns verdicts for any breach it
            // finds.
            var v = new List<Verdict>();
            Round round;
            Card card = CardOf(userId, out round);
            if (card == null || card.Status != CardStatus.Playing || playerPos == null) return v;
            // The first sighting only sets the baseline.
            bool first = card.LastWatch <= 0;
            // The previous position is read before it is overwritten. The baseline updates even
            // between holes, so a jump is only ever measured between consecutive sightings.
            V3 prev = card.LastPlayerPos;
            card.LastPlayerPos = playerPos.Value;
            card.LastWatch = now;
            if (!card.HoleOpen) return v;
            // A NaN health never compares as at or below zero, so an unknown health does not void.
            if (health <= 0f) return Void(card, v, "died during the hole");
            if (!first)
            {
                // Uses the full 3D distance: a jump over TeleportMetres (200) between two
                // sightings voids the card.
                float jump = (playerPos.Value - prev).Length;
                if (jump > TeleportMetres) return Void(card, v, "teleported during the hole");
            }
            // Shield checks apply only while the counted shield rests at a lie, neither thrown, in
            // hand nor lost.
            if (!card.ThrowOpen && card.HasLie && !card.InHand && !card.NoShield)
            {
                if (shieldPos == null)
                {
                    // The first missing sighting starts the clock. If the shield is still missing
                    // more than 15 seconds later, it is marked lost, and NoShield then stops
                    // further checks.
                    if (card.ShieldGoneSince <= 0) card.ShieldGoneSince = now;
                    else if (now - card.ShieldGoneSince > LostGraceSec)
                        MarkLost(card, v);
                    return v;
                }
                card.ShieldGoneSince = 0;
                // Movement is measured horizontally from Rest, where the shield came to rest.
                // Moving more than MoveSlack (3) voids the card.
                float moved = V3.DistXz(shieldPos.Value, card.Rest);
                if (moved > MoveSlack)
                    return Void(card, v, Invariant.F("shield moved without a throw ({0:0.0} m)", moved));
                // While the lie still equals the rest point, it follows small drifts of the
                // shield. After water the lie is the last dry point and stays put.
                if (V3.DistXz(card.Lie, card.Rest) < 0.01f)
                    card.Lie = shieldPos.Value;
            }
            return v;
        }

        public const float TeleportMetres = 200;

        public const float LostGraceSec = 15;

        List<Verdict> Fault(Card card, List<Verdict> v, string why)
        {
            // Handles a throw that does not count. It adds no stroke, but the shield is flagged
            // NoShield, so Watch ignores it and Lost refuses unless a throw is open. Faults are
            // tallied on the card.
            card.Faults++;
            card.InHand = false;
            card.NoShield = true;
            card.ShieldGoneSince = 0;
            v.Add(new Verdict(VerdictKind.Fault, card.UserId, why));
            return v;
        }

        /// <summary>Voids the player's card when it is playing.</summary>
        public List<Verdict> VoidCard(string userId, string why)
        {
            // Does nothing for a card that is not Playing, so a finished or already void card
            // keeps its status.
            var v = new List<Verdict>();
            Round round;
            Card card = CardOf(userId, out round);
            if (card != null && card.Status == CardStatus.Playing) Void(card, v, why);
            return v;
        }

        List<Verdict> Void(Card card, List<Verdict> v, string why)
        {
            // Watch and VoidCard void through here and report it. Leave and Close call MarkVoid
            // directly and produce no verdict.
            MarkVoid(card, why);
            v.Add(new Verdict(VerdictKind.Void, card.UserId, "round void: " + why));
            return v;
        }

        static void MarkVoid(Card card, string why)
        {
            // Status Void makes Settle, Watch, Lost and Pickup ignore the card, and Why keeps the
            // reason.
            card.Status = CardStatus.Void;
            card.Why = why;
            card.ThrowOpen = false;
            card.HoleOpen = false;
        }

        /// <summary>
        /// Pending confirmations keyed by user id, at most one per user, each holding the round
        /// name, the code and the time it was asked.
        /// </summary>
        readonly Dictionary<string, PendingClose> _pendingClose =
            new Dictionary<string, PendingClose>();
        struct PendingClose { public string Round; public int Code; public double At; }

        /// <summary>
        /// Horizontal distance from the lie for the most recent Throw call by any player, or 0 for
        /// tee throws. It is a single value for the whole tournament.
        /// </summary>
        public float LastGap;
    }
}
