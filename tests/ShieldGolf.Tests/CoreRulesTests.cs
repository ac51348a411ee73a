/*
 * Tests Core's rules directly, without a host: a Tournament taken through throws, settles and
 * pickups, the packed aim pose, the built-in disc class table, the admin command parser and the
 * JSON save state. Most tests start from OneHoleRound, whose setup calls each return null on
 * success. They then feed Throw, Settle and Pickup in turn and read back verdict kinds and the
 * card.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ShieldGolf.Core;
using Xunit;

namespace ShieldGolf.Tests
{
    // The pure rules that scored rounds and throws rest on, through Core as the server and
    // the client call it.
    public class CoreRulesTests
    {
        static readonly TeeBox Tee = new TeeBox { MinX = 0, MaxX = 2, MinZ = 0, MaxZ = 2, Y = 0 };
        static readonly V3 OnTee = new V3(1, 0, 1);
        static readonly V3 Basket = new V3(1, 0, 30);

        // A course of one hole, par 3, with a round basket at Basket, and a round created on it.
        static Tournament OneHoleRound()
        {
            var t = new Tournament();
            int course;
            // AddCourse returns an error text or null, and gives the new course's id through the
            // out parameter.
            Assert.Null(t.AddCourse("Meadow", out course));
            Assert.Null(t.SetTee(course, 1, Tee));
            var c = new Catch { Round = true, Radius = 0.6f, Low = 0f, High = 1.5f };
            Assert.Null(t.SetBasket(course, 1, 3, 77, Basket, 0f, 1, c));
            Assert.Null(t.Create("u1", "Morning", "Ann", course, 0));
            return t;
        }

        [Fact]
        public void RoundFromTheTeeToHoled()
        {
            var t = OneHoleRound();
            Assert.True(t.Rounds[0].HasLiveCard("u1"));
            // (10, 0, 10) lies outside the tee box's 0..2 range on x and z, so the throw is
            // casual. OnTee (1, 0, 1) is inside the box and starts the card.
            Assert.Equal(VerdictKind.Casual, t.Throw("u1", "Ann", new V3(10, 0, 10), "s1", 1, 5).Single().Kind);
            Assert.Equal(VerdictKind.Started, t.Throw("u1", "Ann", OnTee, "s1", 1, 5).Single().Kind);
            // A settle short of the basket gives no verdict. After Pickup, the next throw from
            // that lie counts as a stroke.
            Assert.Empty(t.Settle("u1", "s1", new V3(1, 0, 20), false, new V3(1, 0, 20), 2));
            t.Pickup("u1", "s1", 3);
            Assert.Equal(VerdictKind.Stroke, t.Throw("u1", "Ann", new V3(1, 0, 20), "s1", 4, 5).Single().Kind);
            // The disc rests at the basket's x and z with y 0.5, inside the catch's 0..1.5 band
            // and 0.6 radius. It is holed in 2 strokes, which is -1 against par 3.
            var done = t.Settle("u1", "s1", new V3(1, 0.5f, 30), false, new V3(1, 0, 29), 5);
            Assert.Equal(new[] { VerdictKind.Card, VerdictKind.Finished }, done.Select(v => v.Kind));
            Assert.Equal(2, done[0].Card.Strokes);
            Assert.Equal(-1, done[0].Card.ToPar);
            Assert.Equal(CardStatus.Finished, t.Rounds[0].Cards["u1"].Status);
        }

        [Fact]
        public void WaterCostsAStrokeAndReplaysFromTheLastDryPoint()
        {
            var t = OneHoleRound();
            t.Throw("u1", "Ann", OnTee, "s1", 1, 5);
            var dry = new V3(1, 0, 12);
            // Settling with the true flag gives a Water verdict. After one throw the card shows 2
            // strokes, so the penalty is one stroke, and the lie moves to the dry point at z 12.
            Assert.Equal(VerdictKind.Water, t.Settle("u1", "s1", new V3(1, -1, 15), true, dry, 2).Single().Kind);
            var card = t.Rounds[0].Cards["u1"];
            Assert.Equal(2, card.Strokes);
            Assert.Equal(dry.Z, card.Lie.Z);
            t.Pickup("u1", "s1", 3);
            // Throwing from where the disc went in is a fault. Only the dry point counts as a
            // stroke, bringing the card to 3.
            Assert.Equal(VerdictKind.Fault, t.Throw("u1", "Ann", new V3(1, 0, 15), "s1", 4, 5).Single().Kind);
            Assert.Equal(VerdictKind.Stroke, t.Throw("u1", "Ann", dry, "s1", 4, 5).Single().Kind);
            Assert.Equal(3, card.Strokes);
        }

        [Fact]
        public void AimPosePacksAndUnpacks()
        {
            var pose = new AimPose { Armed = true, Forehand = true, TiltDeg = -10f, NoseDeg = 2.25f, Windup = 1f, YawDeg = -30f };
            var back = AimPose.Decode(pose.Encode());
            Assert.True(back.Armed && back.Forehand && !back.Putt);
            Assert.Equal(-10f, back.TiltDeg);
            Assert.Equal(2.25f, back.NoseDeg);
            Assert.Equal(1f, back.Windup);
            // -30 comes back as 330, so yaw is kept in 0..360; the other fields return exactly for
            // these values.
            Assert.Equal(330f, back.YawDeg);
            // An unarmed pose encodes as 0 even with a tilt set.
            Assert.Equal(0L, new AimPose { TiltDeg = 5 }.Encode());
        }

        [Fact]
        public void ClassTableFromTheBuiltInLines()
        {
            var warnings = new List<string>();
            var table = ClassTable.Build(DefaultTable.Lines, warnings.Add);
            Assert.Empty(warnings);
            // The built-in lines yield 11 classes with no warnings. ShieldWood may putt when named
            // in PuttAlso; ShieldSilver may not.
            Assert.Equal(11, table.Count);
            Assert.True(DiscClass.IsPutter(table["ShieldIronBuckler"]));
            Assert.True(DiscClass.CanPutt(table["ShieldWood"], "ShieldWood", DefaultTable.Names(DefaultTable.PuttAlso)));
            Assert.False(DiscClass.CanPutt(table["ShieldSilver"], "ShieldSilver", DefaultTable.Names(DefaultTable.PuttAlso)));
            // A malformed line leaves the table empty and adds exactly one warning, to a list that
            // was empty until now.
            var bad = ClassTable.Build(new[] { new KeyValuePair<string, string>("x", "ShieldWood: 1, 2") }, warnings.Add);
            Assert.Empty(bad);
            Assert.Single(warnings);
        }

        [Fact]
        public void AdminTextParsesAGoodLineAndCatchesAMalformedOne()
        {
            // The double space between the name's words collapses to one.
            var create = AdminText.Parse("create 2 Sunday  League");
            Assert.Equal(AdminKind.Create, create.Kind);
            Assert.Equal(2, create.Course);
            Assert.Equal("Sunday League", create.Name);
            Assert.Null(create.Error);
            var join = AdminText.Parse("join");
            Assert.Equal(AdminKind.Join, join.Kind);
            // A join with no argument keeps the Join kind but carries an error.
            Assert.NotNull(join.Error);
            Assert.Equal(AdminKind.Unknown, AdminText.Parse("fly away").Kind);
            // An unrecognised word gives Unknown, and an empty line gives the usage text as its
            // error.
            Assert.Equal(AdminText.Usage, AdminText.Parse("").Error);
        }

        [Fact]
        public void SaveFileRoundTripsAndADamagedOneIsRefused()
        {
            var t = OneHoleRound();
            t.Throw("u1", "Ann", OnTee, "s1", 1, 5);
            string json = JsonConvert.SerializeObject(TournamentState.From(t));
            Assert.Contains("\"rounds\"", json);
            var back = JsonConvert.DeserializeObject<TournamentState>(json);
            Assert.Null(back.Validate());
            var t2 = back.ToTournament();
            Assert.Equal("Meadow", t2.Courses.Single().Name);
            var card = t2.Rounds.Single().Cards["u1"];
            Assert.Equal(CardStatus.Playing, card.Status);
            Assert.Equal(1, card.Strokes);
            // Turning the Playing status into Waiting in the saved JSON makes Validate return an
            // error.
            var damaged = JsonConvert.DeserializeObject<TournamentState>(json.Replace("\"Playing\"", "\"Waiting\""));
            Assert.NotNull(damaged.Validate());
            // The space in the world name becomes an underscore, between a "tournament-" prefix
            // and a ".json" suffix.
            Assert.Equal("tournament-My_World.json", TournamentState.FileName("My World"));
        }
    }
}
