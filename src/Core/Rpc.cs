/*
 * Holds the shared game data for shield golf: tee-box rectangles, holes, pre-designed courses,
 * each player's card and the round that groups cards by user id, plus the chat verdict, generated
 * round names and the protocol error type. A round owns its hole list and its cards. Each card
 * carries its own hole list and walks it through HoleIndex, and both get their par lists from
 * Hole.Pars. Round works out its under-way state and its in-play and finished summaries from the
 * cards' statuses and scores on every call, so nothing is cached.
 */
using System;
using System.Collections.Generic;

namespace ShieldGolf.Core
{
    /// <summary>
    /// One tee box, as data for the wire: an axis-aligned area on the ground
    /// and its height.
    /// </summary>
    public struct TeeBox
    {
        /// <summary>
        /// X and Z bound the box on the ground plane. Y is carried as its height and plays no part
        /// in Contains or in the bounds that Union widens.
        /// </summary>
        public float MinX, MaxX, MinZ, MaxZ, Y;

        /// <summary>
        /// Only X and Z are tested, and slack pushes every edge outward. For a box from 0 to 2 on
        /// both axes with slack 0.5, a point at X 2.4, Z 1 is inside and X 2.6 is not. A negative
        /// slack shrinks the box.
        /// </summary>
        public bool Contains(V3 p, float slack)
        {
            return p.X >= MinX - slack && p.X <= MaxX + slack && p.Z >= MinZ - slack && p.Z <= MaxZ + slack;
        }

        /// <summary>
        /// The smallest box holding every box in the list. The list must not be empty.
        /// </summary>
        public static TeeBox Union(IList<TeeBox> boxes)
        {
            // Starting from the first box keeps the result within real coordinates, and meeting it
            // again in the loop changes nothing. Y is never widened, so the union keeps the first
            // box's height. An empty list throws at this index.
            var u = boxes[0];
            foreach (var b in boxes)
            {
                u.MinX = Math.Min(u.MinX, b.MinX);
                u.MaxX = Math.Max(u.MaxX, b.MaxX);
                u.MinZ = Math.Min(u.MinZ, b.MinZ);
                u.MaxZ = Math.Max(u.MaxZ, b.MaxZ);
            }
            return u;
        }
    }

    /// <summary>
    /// One hole of one round: its basket, where it stands, how it is turned,
    /// which design it uses, how a throw is caught, and its tee.
    /// </summary>
    public sealed class Hole
    {
        public int    Number;
        /// <summary>
        /// A hole built without a par counts as par 3.
        /// </summary>
        public int    Par = Tournament.DefaultPar;
        public long   BasketId;
        public V3     Origin;
        public float  YawDeg;
        public int    Design;
        public Catch  Catch;
        public TeeBox Tee;
        public bool   HasTee;
        public bool   HasBasket;

        /// <summary>
        /// MemberwiseClone makes a shallow copy: struct fields such as Tee are copied by value, and
        /// any reference a field holds is shared with the original.
        /// </summary>
        public Hole Clone() { return (Hole)MemberwiseClone(); }

        /// <summary>
        /// The par of each hole, in order.
        /// </summary>
        public static List<int> Pars(List<Hole> holes)
        {
            // A new list is built on each call, so callers may change it without touching the
            // holes. No holes gives an empty list.
            var pars = new List<int>();
            foreach (var h in holes) { pars.Add(h.Par); }
            return pars;
        }
    }

    /// <summary>
    /// Where a basket stands and how it catches, as data for the wire: the part of a hole that
    /// the basket sets.
    /// </summary>
    public struct HoleGeometry
    {
        public long  BasketId;
        public V3    Origin;
        public float YawDeg;
        public int   Design;
        public Catch Catch;
    }

    /// <summary>
    /// A pre-designed course: a name and its holes by number.
    /// </summary>
    public sealed class Course
    {
        public string Name;
        public readonly SortedDictionary<int, Hole> Holes = new SortedDictionary<int, Hole>();

        /// <summary>
        /// Summed afresh on every read. A course with no holes has par 0.
        /// </summary>
        public int Par
        {
            get
            {
                var p = 0;
                foreach (var h in Holes.Values) { p += h.Par; }
                return p;
            }
        }
    }

    /// <summary>
    /// Where a card stands: Idle until a throw from tee 1, then Playing until it is Finished or
    /// Void. The int values travel on the wire, so members are only ever added at the end.
    /// </summary>
    public enum CardStatus
    {
        Idle,
        Playing,
        Finished,
        Void,
    }

    /// <summary>One player's line on the shared card.</summary>
    public sealed class Card
    {
        public string         UserId;
        public string         Name;
        public long           PlayerId;
        public List<Hole>     Holes = new List<Hole>();
        public int            HoleIndex;
        public int            Strokes;
        public int            Faults;
        public List<int>      Scores = new List<int>();
        public V3             Lie;
        public V3             Rest;
        public bool           HasLie;
        public bool           HoleOpen;
        public bool           ThrowOpen;
        public bool           InHand;
        public bool           NoShield;
        public bool           LieOnBasket;
        public string         Shield;
        public double         StartedAt, FinishedAt;
        public double         LastWatch;
        public double         ShieldGoneSince;
        public V3             LastPlayerPos;
        public CardStatus     Status;
        public string         Why;

        /// <summary>
        /// Indexes the card's own hole list, so HoleIndex must lie in 0..Holes.Count-1 or the list
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public Hole Current { get { return Holes[HoleIndex]; } }
        public List<int> Pars() { return Hole.Pars(Holes); }
    }

    /// <summary>
    /// A group playing together: who made it, which course, its holes and
    /// every player's card by user id.
    /// </summary>
    public sealed class Round
    {
        public string                Name;
        public string                Creator;
        public string                CreatorName;
        public double                CreatedAt;
        public bool                  Closed;
        public string                Course;
        public List<Hole>            Holes = new List<Hole>();
        public Dictionary<string, Card> Cards = new Dictionary<string, Card>();

        /// <summary>
        /// True while the round is open and the user's card is not started or in play.
        /// </summary>
        public bool HasLiveCard(string userId)
        {
            Card c;
            return !Closed
                && Cards.TryGetValue(userId, out c)
                && (c.Status == CardStatus.Idle || c.Status == CardStatus.Playing);
        }

        /// <summary>
        /// True only when there is at least one card, no card is Idle, and every Playing card
        /// already holds a score; cards in any other status never hold it back. For example, a
        /// Finished card plus a Playing card with scores [3] gives true, but adding a Playing card
        /// with no scores gives false.
        /// </summary>
        public bool UnderWay()
        {
            if (Cards.Count == 0) { return false; }
            foreach (var c in Cards.Values)
            {
                if (c.Status == CardStatus.Idle) { return false; }
                if (c.Status == CardStatus.Playing && c.Scores.Count == 0) { return false; }
            }
            return true;
        }

        public List<CardSummary> InPlay()
        {
            var a = new List<CardSummary>();
            foreach (var c in Cards.Values)
            {
                if (c.Status == CardStatus.Playing)
                {
                    // The summary shares the card's Scores list instead of copying it, so later
                    // scores show in a summary already handed out.
                    a.Add(new CardSummary { Name = c.Name, Scores = c.Scores });
                }
            }
            return a;
        }

        public List<CardSummary> Finished()
        {
            var a = new List<CardSummary>();
            foreach (var c in Cards.Values)
            {
                // Same as InPlay, but picks Finished cards.
                if (c.Status == CardStatus.Finished)
                {
                    a.Add(new CardSummary { Name = c.Name, Scores = c.Scores });
                }
            }
            return a;
        }

        public List<int> Pars() { return Hole.Pars(Holes); }
    }

    /// <summary>
    /// A player's name and the scores of the holes finished so far.
    /// </summary>
    public sealed class CardSummary
    {
        public string    Name;
        public List<int> Scores;
    }

    /// <summary>
    /// What a verdict is about, which decides who hears it and whether the state is saved.
    /// </summary>
    public enum VerdictKind
    {
        Say,
        Casual,
        Started,
        Stroke,
        Fault,
        Water,
        Lost,
        Card,
        Finished,
        Void,
    }

    /// <summary>
    /// One finished hole's figures, sent to its player as SG1_Card.
    /// </summary>
    public struct HoleCard
    {
        public int  Hole, Strokes, Par, Total, ToPar;
        public bool Finished;
    }

    /// <summary>
    /// One outcome to bring back to chat: the kind, the account it is for,
    /// its text, and optionally a card, a headline and the round.
    /// </summary>
    public struct Verdict
    {
        public VerdictKind Kind;
        public string      UserId;
        public string      Text;
        public HoleCard    Card;
        public string      Headline;
        public Round       Round;

        /// <summary>
        /// A struct constructor must assign every field, so the card starts at its default and the
        /// headline and round start at null.
        /// </summary>
        public Verdict(VerdictKind kind, string userId, string text)
        {
            Kind = kind;
            UserId = userId;
            Text = text;
            this.Card = default(HoleCard);
            Headline = null;
            this.Round = null;
        }
    }

    /// <summary>
    /// A generated name for a round, drawn from three word lists.
    /// </summary>
    public static class TournamentNames
    {
        private static readonly string[] First  = { "Cold", "Warm", "Misty", "Windy", "Quiet", "Bright", "Grey", "Golden", "Mossy", "Frosty", "Rainy", "Sunny", "Stormy", "Dusty", "Calm", "Wild" };
        private static readonly string[] Second = { "Plain", "Hill", "Marsh", "Shore", "Grove", "Ridge", "Meadow", "Fjord", "Glade", "Valley", "Dune", "Moor", "Creek", "Stone", "Forest", "Field" };
        private static readonly string[] Third  = { "Hare", "Fox", "Boar", "Deer", "Raven", "Wolf", "Lox", "Gull", "Neck", "Seal", "Elk", "Troll", "Drake", "Greyling", "Crow", "Bear" };

        public static string Pick(Random rng)
        {
            // Each word is drawn on its own and the three are joined with no separator, so picks
            // 0, 0 and 0 give "ColdPlainHare". With 16 words per list there are 4096 names, and
            // repeats can occur.
            return First[rng.Next(First.Length)] + Second[rng.Next(Second.Length)] + Third[rng.Next(Third.Length)];
        }
    }

    /// <summary>
    /// Raised by the Wire readers for a wrong version, an out-of-range list count or an undefined
    /// enum value.
    /// </summary>
    public sealed class ProtocolException : Exception
    {
        public ProtocolException(string msg) : base(msg) { }
    }
}
