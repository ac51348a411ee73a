/*
 * Names the RPCs between client and server and fixes the binary layout of each message sent on
 * them. Every message starts with the protocol version written by Wire.Head, and every reader
 * calls Wire.Check first. Each reader then pulls the same fields in the same order its writer
 * pushed them. The layout carries no field tags or sizes, so a change to a writer needs the same
 * change to its reader. Lists travel as an int count followed by the items, with the count bounded
 * on read, and some strings use "" to stand for null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ShieldGolf.Core
{
    /// <summary>
    /// Where a message's fields are written, one after another in the order of the calls.
    /// </summary>
    public interface IPacketWriter
    {
        void Int(int v);
        void Long(long v);
        void Float(float v);
        void Bool(bool v);
        void String(string s);
    }

    /// <summary>
    /// Reads the fields back in the order they were written.
    /// </summary>
    public interface IPacketReader
    {
        int Int();
        long Long();
        float Float();
        bool Bool();
        string String();
    }

    /// <summary>
    /// The RPC names, one per message:
    ///   SG1_Hello     C -> S  who I am and what I speak
    ///   SG1_Throw     C -> S  my shield is away
    ///   SG1_Pickup    C -> S  I have it back
    ///   SG1_Lost      C -> S  the shield rolled free
    ///   SG1_TapIn     C -> S  I landed in a basket
    ///   SG1_Admin     C -> S  tee the round off for the group
    ///   SG1_Menu      C -> S  this is where my menu is
    ///   SG1_State     S -> C  the round, its holes and your card
    ///   SG1_Card      S -> C  your card
    ///   SG1_Say       S -> C  text to show
    ///   SG1_MenuState S -> C  the round menu's content
    ///   SG1_Pins      S -> C  where to mark the map
    /// </summary>
    public static class Rpc
    {
        public const string Hello    = "SG1_Hello";
        public const string Throw    = "SG1_Throw";
        public const string Pickup   = "SG1_Pickup";
        public const string Lost     = "SG1_Lost";
        public const string Admin    = "SG1_Admin";
        public const string TapIn    = "SG1_TapIn";
        public const string State    = "SG1_State";
        public const string Card     = "SG1_Card";
        public const string Say      = "SG1_Say";
        public const string Menu      = "SG1_Menu";
        public const string MenuState = "SG1_MenuState";
        public const string Pins      = "SG1_Pins";

        /// <summary>
        /// The same names split by direction: the server receives the seven in ToServer and clients
        /// receive the five in ToClient. Each constant appears in exactly one list.
        /// </summary>
        public static readonly IReadOnlyList<string> ToServer = new[] { Hello, Throw, Pickup, Lost, TapIn, Admin, Menu };
        public static readonly IReadOnlyList<string> ToClient = new[] { State, Card, Say, MenuState, Pins };
    }

    /// <summary>
    /// A thrown shield's name: "&lt;userId&gt;:&lt;id&gt;".
    /// </summary>
    public static class ThrownShield
    {
        public static string Id(long userId, uint id)
        {
            // The invariant culture keeps locale formatting out of the digits, so userId 12 and id
            // 7 give "12:7" on every machine and TryParseId can read it back.
            return userId.ToString(CultureInfo.InvariantCulture) + ":" + id.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParseId(string shield, out long userId, out uint id)
        {
            userId = 0;
            id = 0;
            if (string.IsNullOrEmpty(shield)) { return false; }
            // The split is at the last colon, so everything before it must parse as the user id.
            // "12:7" gives 12 and 7, while "a:b:7" fails because "a:b" is not a number. No colon,
            // or a colon at index 0, returns false with both outputs at 0.
            var c = shield.LastIndexOf(':');
            if (c <= 0) { return false; }
            // NumberStyles.Integer allows a sign, so "-12:7" yields user id -12, while "12:-7"
            // fails because the id is a uint.
            return long.TryParse(shield.Substring(0, c), NumberStyles.Integer, CultureInfo.InvariantCulture, out userId)
                && uint.TryParse(shield.Substring(c + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
        }
    }

    internal static class Wire
    {
        /// <summary>
        /// Upper bound on any list count read from the wire, so a damaged count cannot make a
        /// reader allocate or loop without limit.
        /// </summary>
        private const int MaxCount = 1024;

        /// <summary>
        /// The protocol version, written first in every message.
        /// </summary>
        public const int Version = ModInfo.Protocol;

        /// <summary>
        /// This must be the first write of every message, because Check reads the first int as the
        /// version.
        /// </summary>
        public static void Head(IPacketWriter w) { w.Int(Version); }

        /// <summary>
        /// Reads the version and refuses a message of any other version.
        /// </summary>
        public static void Check(IPacketReader r)
        {
            var v = r.Int();
            if (v != Version)
            {
                // A peer on version 4 gets "protocol 4, this build speaks 5", and nothing after
                // the version is read.
                throw new ProtocolException("protocol " + v + ", this build speaks " + Version);
            }
        }
        public static int Count(IPacketReader r)
        {
            // Accepts 0 through 1024. A count of -1 or 1025 throws, for example "list of 1025",
            // before anything is allocated.
            var n = r.Int();
            if (n < 0 || n > MaxCount)
            {
                throw new ProtocolException("list of " + n);
            }
            return n;
        }

        /// <summary>
        /// An empty wire string means "absent".
        /// </summary>
        public static string OrNull(IPacketReader r)
        {
            var s = r.String();
            // Writers pair this with ?? "" so that null survives the trip. Fields read with plain
            // r.String keep an empty string as "".
            return s == "" ? null : s;
        }

        public static T Enum<T>(IPacketReader r) where T : struct
        {
            // The int is checked against T's defined members before the cast, so an unknown number
            // throws instead of becoming an out-of-range enum value. The unboxing cast needs T's
            // underlying type to be int.
            var i = r.Int();
            if (!System.Enum.IsDefined(typeof(T), i))
            {
                throw new ProtocolException(typeof(T).Name + " " + i);
            }
            return (T)(object)i;
        }

        /// <summary>
        /// A vector is three floats in X, Y, Z order with no prefix.
        /// </summary>
        public static void V3(IPacketWriter w, V3 v) { w.Float(v.X); w.Float(v.Y); w.Float(v.Z); }
        public static V3 V3(IPacketReader r) { return new V3(r.Float(), r.Float(), r.Float()); }

        public static void Tee(IPacketWriter w, TeeBox t)
        {
            // Five floats in field order. The reader's object initializer assigns left to right,
            // as C# evaluates initializers, so its reads line up with these writes.
            w.Float(t.MinX); w.Float(t.MaxX); w.Float(t.MinZ); w.Float(t.MaxZ); w.Float(t.Y);
        }
        public static TeeBox Tee(IPacketReader r)
        {
            return new TeeBox { MinX = r.Float(), MaxX = r.Float(), MinZ = r.Float(), MaxZ = r.Float(), Y = r.Float() };
        }

        public static void Catch(IPacketWriter w, Catch c)
        {
            // The flag and all five floats always travel, whatever the flag is set to.
            w.Bool(c.Round); w.Float(c.Radius); w.Float(c.HalfX); w.Float(c.HalfZ);
            w.Float(c.Low); w.Float(c.High);
        }
        public static Catch Catch(IPacketReader r)
        {
            return new Catch { Round = r.Bool(), Radius = r.Float(), HalfX = r.Float(), HalfZ = r.Float(), Low = r.Float(), High = r.Float() };
        }

        public static void Geometry(IPacketWriter w, HoleGeometry g)
        {
            // The same five fields that Hole writes after its number and par, in the same order.
            w.Long(g.BasketId); V3(w, g.Origin); w.Float(g.YawDeg); w.Int(g.Design);
            Catch(w, g.Catch);
        }
        public static HoleGeometry Geometry(IPacketReader r)
        {
            return new HoleGeometry { BasketId = r.Long(), Origin = V3(r), YawDeg = r.Float(), Design = r.Int(), Catch = Catch(r) };
        }

        public static void Hole(IPacketWriter w, Hole h)
        {
            // Tee and basket data are written even when HasTee or HasBasket is false. Every hole
            // is therefore three ints, one long, fourteen floats and three bools, and the reader
            // never branches.
            w.Int(h.Number); w.Int(h.Par); w.Long(h.BasketId);
            V3(w, h.Origin); w.Float(h.YawDeg); w.Int(h.Design);
            Catch(w, h.Catch);
            Tee(w, h.Tee);
            w.Bool(h.HasTee);
            w.Bool(h.HasBasket);
        }
        public static Hole Hole(IPacketReader r)
        {
            return new Hole
            {
                Number = r.Int(), Par = r.Int(),
                BasketId = r.Long(), Origin = V3(r),
                YawDeg = r.Float(), Design = r.Int(),
                Catch = Catch(r),
                Tee = Tee(r), HasTee = r.Bool(), HasBasket = r.Bool(),
            };
        }

        public static void Holes(IPacketWriter w, List<Hole> holes)
        {
            w.Int(holes.Count);
            foreach (var h in holes) { Hole(w, h); }
        }
        public static List<Hole> Holes(IPacketReader r)
        {
            // The capacity comes from a count already bounded by Count.
            var n = Count(r);
            var l = new List<Hole>(n);
            for (var i = 0; i < n; i++) { l.Add(Hole(r)); }
            return l;
        }

        public static void Card(IPacketWriter w, Card c)
        {
            // PlayerId, Faults, Rest, StartedAt, FinishedAt, LastWatch, ShieldGoneSince and
            // LastPlayerPos are not written, so a card read from the wire has them at their
            // defaults.
            w.String(c.UserId);
            w.String(c.Name);
            Holes(w, c.Holes);
            w.Int(c.HoleIndex);
            w.Int(c.Strokes);
            // Scores travel as their own count-prefixed list of ints.
            w.Int(c.Scores.Count);
            foreach (var s in c.Scores) { w.Int(s); }
            V3(w, c.Lie);
            w.Bool(c.HasLie);
            w.Bool(c.HoleOpen);
            w.Bool(c.ThrowOpen);
            w.Bool(c.InHand);
            w.Bool(c.NoShield);
            w.Bool(c.LieOnBasket);
            w.String(c.Shield);
            // Status goes as its int value and comes back through Wire.Enum, so a status the
            // reader's CardStatus does not define rejects the whole card.
            w.Int((int)c.Status);
            w.String(c.Why);
        }
        public static Card Card(IPacketReader r)
        {
            // Reads in written order: user id, name, holes, hole index, strokes. UserId and Name
            // use plain r.String, so an empty string stays empty.
            var c = new Card { UserId = r.String(), Name = r.String(), Holes = Holes(r), HoleIndex = r.Int(), Strokes = r.Int() };
            var scores = Count(r);
            for (var i = 0; i < scores; i++) { c.Scores.Add(r.Int()); }
            c.Lie = V3(r);
            c.HasLie = r.Bool();
            c.HoleOpen = r.Bool();
            c.ThrowOpen = r.Bool();
            c.InHand = r.Bool();
            c.NoShield = r.Bool();
            c.LieOnBasket = r.Bool();
            // Shield and Why come back through OrNull, so an empty string on the wire becomes null
            // here.
            c.Shield = OrNull(r);
            c.Status = Enum<CardStatus>(r);
            c.Why = OrNull(r);
            return c;
        }

        public static void Course(IPacketWriter w, CourseOffer c)
        {
            // Number, the name, five ints from hole count through MaxM, then the line text.
            w.Int(c.Number); w.String(c.Name); w.Int(c.Holes); w.Int(c.Par);
            w.Int(c.LengthM); w.Int(c.MinM); w.Int(c.MaxM); w.String(c.Line);
        }
        public static CourseOffer Course(IPacketReader r)
        {
            return new CourseOffer
            {
                Number = r.Int(), Name = r.String(), Holes = r.Int(), Par = r.Int(),
                LengthM = r.Int(), MinM = r.Int(), MaxM = r.Int(), Line = r.String(),
            };
        }

        public static void MenuRounds(IPacketWriter w, List<MenuRound> rounds)
        {
            // Each round is its name, its creator and its under-way flag, followed by a
            // count-prefixed player list. Each player is a name, a status, a hole and a score to
            // par.
            w.Int(rounds.Count);
            foreach (var r in rounds)
            {
                w.String(r.Name); w.String(r.Creator); w.Bool(r.UnderWay);
                w.Int(r.Players.Count);
                foreach (var p in r.Players) { w.String(p.Name); w.Int((int)p.Status); w.Int(p.Hole); w.Int(p.ToPar); }
            }
        }
        /// <summary>
        /// Appends to the caller's list instead of returning a new one, so existing entries stay.
        /// Both the round count and each player count go through Count.
        /// </summary>
        public static void MenuRounds(IPacketReader r, List<MenuRound> into)
        {
            var n = Count(r);
            for (var i = 0; i < n; i++)
            {
                var m = new MenuRound { Name = r.String(), Creator = r.String(), UnderWay = r.Bool() };
                var p = Count(r);
                // Player status goes through Wire.Enum, so one undefined status rejects the whole
                // message.
                for (var j = 0; j < p; j++) { m.Players.Add(new MenuPlayer { Name = r.String(), Status = Enum<CardStatus>(r), Hole = r.Int(), ToPar = r.Int() }); }
                into.Add(m);
            }
        }

        public static void MenuHole(IPacketWriter w, MenuHole c)
        {
            // A null course name or line is written as "". The reader uses plain r.String, so they
            // arrive as "" rather than null.
            w.Int(c.Course); w.String(c.CourseName ?? ""); w.Int(c.Hole); w.Int(c.Par); w.Int(c.Metres);
            w.String(c.Line ?? "");
        }
        public static MenuHole MenuHole(IPacketReader r)
        {
            return new MenuHole
            {
                Course = r.Int(), CourseName = r.String(), Hole = r.Int(), Par = r.Int(), Metres = r.Int(),
                Line = r.String(),
            };
        }
    }

    /// <summary>Client to server: who I am and what I speak — SG1_Hello</summary>
    public sealed class HelloMsg
    {
        public string Version;

        /// <summary>
        /// The version string follows the protocol int. Read passes it through uncompared, because
        /// only the int written by Head is checked.
        /// </summary>
        public void Write(IPacketWriter w) { Wire.Head(w); w.String(Version); }
        public static HelloMsg Read(IPacketReader r) { Wire.Check(r); return new HelloMsg { Version = r.String() }; }
    }

    /// <summary>Client to server: "my shield is away" — SG1_Throw</summary>
    public sealed class ThrowMsg
    {
        public string Shield;

        public void Write(IPacketWriter w) { Wire.Head(w); w.String(Shield); }
        public static ThrowMsg Read(IPacketReader r) { Wire.Check(r); return new ThrowMsg { Shield = r.String() }; }
    }

    /// <summary>Client to server: picked a shield back up — SG1_Pickup</summary>
    public sealed class PickupMsg
    {
        public string Shield;

        public void Write(IPacketWriter w) { Wire.Head(w); w.String(Shield); }
        public static PickupMsg Read(IPacketReader r) { Wire.Check(r); return new PickupMsg { Shield = r.String() }; }
    }

    /// <summary>Client to server: "the shield rolled free" — SG1_Lost</summary>
    public sealed class LostMsg
    {
        /// <summary>
        /// The message is the version int alone. Reading it still runs Check, so a peer on another
        /// version is refused.
        /// </summary>
        public void Write(IPacketWriter w) { Wire.Head(w); }
        public static LostMsg Read(IPacketReader r) { Wire.Check(r); return new LostMsg(); }
    }

    /// <summary>Client to server: "I landed in a basket" — SG1_TapIn</summary>
    public sealed class TapInMsg
    {
        /// <summary>
        /// Like LostMsg, only the version int travels.
        /// </summary>
        public void Write(IPacketWriter w) { Wire.Head(w); }
        public static TapInMsg Read(IPacketReader r) { Wire.Check(r); return new TapInMsg(); }
    }

    /// <summary>
    /// Client to server: "tee the group off" — SG1_Admin. Carries the tee
    /// boxes and the basket.
    /// </summary>
    public sealed class AdminMsg
    {
        public string         Text;
        public bool           HasBasket;
        public List<TeeBox>   Tees = new List<TeeBox>();
        public HoleGeometry   Basket;

        public void Write(IPacketWriter w)
        {
            Wire.Head(w);
            w.String(Text);
            w.Int(Tees.Count);
            foreach (var t in Tees) { Wire.Tee(w, t); }
            w.Bool(HasBasket);
            // The basket geometry is written even when HasBasket is false, and Read always reads
            // it back, so the layout stays in step whatever the flag.
            Wire.Geometry(w, Basket);
        }
        public static AdminMsg Read(IPacketReader r)
        {
            Wire.Check(r);
            var m = new AdminMsg { Text = r.String() };
            // The tee count is bounded by Count before any tee is read.
            var t = Wire.Count(r);
            for (var i = 0; i < t; i++) { m.Tees.Add(Wire.Tee(r)); }
            m.HasBasket = r.Bool();
            m.Basket = Wire.Geometry(r);
            return m;
        }
    }

    /// <summary>
    /// Server to client — SG1_State: the round's name, its holes, your card
    /// and the server's version.
    /// </summary>
    public sealed class StateMsg
    {
        public Card       Mine;            // null before they have a card
        public string     ServerVersion;

        public void Write(IPacketWriter w)
        {
            Wire.Head(w);
            w.String(Tournament);
            Wire.Holes(w, Holes);
            // A bool says whether a card follows. The reader reads the card only when the bool is
            // true, so a null Mine arrives as null.
            w.Bool(Mine != null);
            if (Mine != null) { Wire.Card(w, Mine); }
            w.String(ServerVersion);
        }
        public static StateMsg Read(IPacketReader r)
        {
            Wire.Check(r);
            // Tournament is read with plain r.String, so an empty name stays "".
            var m = new StateMsg { Tournament = r.String(), Holes = Wire.Holes(r) };
            if (r.Bool()) { m.Mine = Wire.Card(r); }
            m.ServerVersion = r.String();
            return m;
        }

        /// <summary>
        /// These fields are declared after the methods, but they are written first, straight after
        /// the version.
        /// </summary>
        public string       Tournament = "";
        public List<Hole>   Holes = new List<Hole>();
    }

    /// <summary>
    /// SG1_Card — your card: hole, strokes, par, total, score to par and
    /// whether you are done.
    /// </summary>
    public sealed class CardMsg
    {
        public int    Hole, Strokes, Par, Total, ToPar;
        public bool   Finished;

        public void Write(IPacketWriter w)
        {
            Wire.Head(w);
            // Five ints and then the finished flag, in field order. ToPar is sent as given;
            // neither side works it out from Total and Par.
            w.Int(Hole); w.Int(Strokes); w.Int(Par); w.Int(Total);
            w.Int(ToPar);
            w.Bool(Finished);
        }
        public static CardMsg Read(IPacketReader r)
        {
            Wire.Check(r);
            return new CardMsg { Hole = r.Int(), Strokes = r.Int(), Par = r.Int(), Total = r.Int(), ToPar = r.Int(), Finished = r.Bool() };
        }
    }

    /// <summary>SG1_Say — text to show.</summary>
    public sealed class SayMsg
    {
        public string Text;
        public bool   Center;

        /// <summary>
        /// Center travels as one bool after the text.
        /// </summary>
        public void Write(IPacketWriter w) { Wire.Head(w); w.String(Text); w.Bool(Center); }
        public static SayMsg Read(IPacketReader r) { Wire.Check(r); return new SayMsg { Text = r.String(), Center = r.Bool() }; }
    }

    /// <summary>
    /// SG1_Menu — the position of the client's menu pad.
    /// </summary>
    public sealed class MenuMsg
    {
        public float X, Y, Z;

        /// <summary>
        /// Three floats in X, Y, Z order, read back without any range check.
        /// </summary>
        public void Write(IPacketWriter w) { Wire.Head(w); w.Float(X); w.Float(Y); w.Float(Z); }
        public static MenuMsg Read(IPacketReader r) { Wire.Check(r); return new MenuMsg { X = r.Float(), Y = r.Float(), Z = r.Float() }; }
    }

    /// <summary>SG1_MenuState — the round menu's content: the course offers,
    /// the open and under-way rounds, the player's own round, and the tee holes.</summary>
    public static class MenuStateMsg
    {
        public static void Write(IPacketWriter w, RoundMenuView v)
        {
            Wire.Head(w);
            // Reason, MineName and MineWhere go out as "" when null and come back through OrNull
            // as null, so absence survives the trip. After the kind and reason come the course
            // offers, the open rounds with their extra count, the under-way rounds with theirs,
            // the player's own round, a position and the tee holes.
            w.Int((int)v.Kind); w.String(v.Reason ?? "");
            w.Int(v.Courses.Count);
            foreach (var c in v.Courses) { Wire.Course(w, c); }
            Wire.MenuRounds(w, v.Open);
            // OpenMore and UnderWayMore are plain ints. Unlike the list counts, they do not go
            // through Count.
            w.Int(v.OpenMore);
            Wire.MenuRounds(w, v.UnderWay);
            w.Int(v.UnderWayMore);
            w.String(v.MineName ?? "");
            w.String(v.MineWhere ?? "");
            w.Float(v.X); w.Float(v.Y); w.Float(v.Z);
            w.Int(v.TeeHoles.Count);
            foreach (var h in v.TeeHoles) { Wire.MenuHole(w, h); }
        }
        public static RoundMenuView Read(IPacketReader r)
        {
            Wire.Check(r);
            // Kind goes through Wire.Enum, so an undefined menu kind rejects the message.
            var v = new RoundMenuView { Kind = Wire.Enum<RoundMenuKind>(r), Reason = Wire.OrNull(r) };
            var courses = Wire.Count(r);
            for (var i = 0; i < courses; i++) { v.Courses.Add(Wire.Course(r)); }
            Wire.MenuRounds(r, v.Open);
            v.OpenMore = r.Int();
            Wire.MenuRounds(r, v.UnderWay);
            v.UnderWayMore = r.Int();
            v.MineName = Wire.OrNull(r);
            v.MineWhere = Wire.OrNull(r);
            v.X = r.Float(); v.Y = r.Float(); v.Z = r.Float();
            var teeHoles = Wire.Count(r);
            for (var i = 0; i < teeHoles; i++) { v.TeeHoles.Add(Wire.MenuHole(r)); }
            return v;
        }
    }

    /// <summary>
    /// SG1_Pins — where to mark the map.
    /// </summary>
    public sealed class PinsMsg
    {
        public List<MapPin> Pins = new List<MapPin>();
        public void Write(IPacketWriter w)
        {
            Wire.Head(w);
            // A null pin list is sent as zero pins, and a null name as "".
            var pins = Pins ?? new List<MapPin>();
            w.Int(pins.Count);
            foreach (var p in pins) { w.Int((int)p.Kind); Wire.V3(w, p.Pos); w.String(p.Name ?? ""); }
        }
        public static PinsMsg Read(IPacketReader r)
        {
            Wire.Check(r);
            var n = Wire.Count(r);
            var m = new PinsMsg();
            for (var i = 0; i < n; i++)
            {
                // Each pin reads its kind, position and name in that order. A name sent as ""
                // stays "" here.
                m.Pins.Add(new MapPin { Kind = Wire.Enum<MapMark>(r), Pos = Wire.V3(r), Name = r.String() });
            }
            return m;
        }
    }
}
