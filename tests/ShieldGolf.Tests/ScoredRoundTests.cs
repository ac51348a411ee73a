/*
 * Drives the host program through HostRun with a shared course script, then reads its printed
 * output to check three things: the host's course setup, a scored round played to holed, and the
 * per-world tournament file across a restart and a corrupt write. The lower tests call Tournament
 * directly, with no process. ThrownToALie builds one in-memory state, and each rule test takes a
 * fresh copy from it. Each HostRun has its own temporary root. Runs share settings and tournament
 * files only when a test reuses the same HostRun, as the restart test does.
 */
using System.IO;
using System.Linq;
using ShieldGolf.Core;
using Xunit;

namespace ShieldGolf.Tests
{
    // Scored rounds in a world this game hosts: the host is the server's seat and its client. Courses
    // and holes, a round played to holed, the tournament file across restarts; then the Tournament
    // rules these rest on that CoreRulesTests does not cover.
    public class ScoredRoundTests
    {
        // A course "Park": hole 1's tee is two floor pieces at z = 2, its basket at z = 6.5, par 3.
        static readonly string[] Course =
        {
            "devcommands", "confirmcheats", "nocost", "course new Park",
            "spawn wood_floor_1x1 2", "@wait 0.2", "@move 0 2", "disctee 1",
            "@move 0 0", "discbasket 5 6.5", "@wait 0.2", "@move 0 4", "@look 0 20", "dischole 1 3",
        };

        /// <summary>
        /// Course comes first in the new array, so hole 1's tee and basket exist before any of the
        /// test's own commands run. The static Course array itself is never changed.
        /// </summary>
        static string[] With(params string[] more) => Course.Concat(more).ToArray();

        [Fact]
        public void TheHostSetsUpACourseWithATeeAndAHole()
        {
            // The rename and list run after the course script. A bare round join with no name is
            // checked to be refused.
            string output = new HostRun().Run("--world W --player Ann",
                With("course rename 1 Big Park", "course list", "round join"));
            Assert.Contains("disctee: hole 1's tee is 2 floor pieces, 1.5 by 1.0 m; sent to the server", output);
            Assert.Contains("[chat] ShieldGolf: Park, hole 1: basket set, par 3", output);
            // The pin count printed after the course script has set one tee and one basket.
            Assert.Contains("map pins: 2", output);
            Assert.Contains("[chat] ShieldGolf: 1. Big Park · 1 hole, par 3", output);
            // The bare join stops at the usage message, and the next assert shows it never reaches
            // the admin log line for a join.
            Assert.Contains("round: join needs a scored round's name or number", output);
            Assert.DoesNotContain("admin Ann (local, host): join", output);
        }

        [Fact]
        public void ARoundPlayedFromTheTeeToHoledShowsTheCard()
        {
            // The strokes are a putt from the tee, a pick-up from behind, and a tap-in from the
            // lie. That makes 2 strokes on a par 3, which is the -1 asserted below.
            string output = new HostRun().Run("--world W --player Ann", With(new[] {
                // The server's restart pass runs on its first tick, 2 s after the start: throw after it.
                "discshields", "round create", "@wait 2.5", "@see", "@move 0 2", "@look 0 30", "@equip ShieldBronzeBuckler",
                // A putt at the ground 2 m ahead (a tap-in shot) rests short of the basket.
                "@press SecondaryAttack", "@wait 0.2", "@press SecondaryAttack", "@hold Attack", "@wait 0.3", "@release Attack", "@wait 5",
                // Pick the shield up from behind it, then tap in from the lie.
                }.Concat(HostRun.PickUpBehindTheTee())
                .Concat(new[] { "@wait 0.3", "@see", "@move 0 4.3", "@look 0 20", "@wait 0.2", "@press Attack", "@wait 0.5" }).ToArray()));
            Assert.Contains("[chat] ShieldGolf: Ann: starts a round in", output);
            Assert.Contains("tournament: pickup Ann (local, host)", output);
            // The next-tee ring is centred at z = 2, where the course script put the tee.
            Assert.Contains("[see] line shieldgolf_next_tee 10 points around (0.25, 31.05, 2.00) mean 0.56 m", output);
            // The regex allows the lie ring's z to be 3.x or 4.x: short of the basket at 6.5 and
            // past the tee at 2.
            Assert.Matches(@"\[see\] line shieldgolf_lie_ring \d+ points around \(-?0\.\d+, 31\.05, [34]\.\d+\)", output);
            // While the player stands on the lie, the panel shows stroke 1 and the tap-in prompt.
            Assert.Matches(@"\[gui\] \w+ · hole 1 · stroke 1 · .* · TAP IN: click", output);
            // 2 strokes against par 3: 2 − 3 = −1, for the hole and for the total.
            Assert.Contains("[hud] IN the basket! Hole 1: 2 (par 3) -1 · total 2 (-1)", output);
            Assert.Contains("[chat] ShieldGolf: Round finished: 2 (-1) · 1st of 1", output);
        }

        [Fact]
        public void TheTournamentFileOutlivesARestartAndABadOneIsSetAside()
        {
            var host = new HostRun();
            // The first run saves the round "Fun" and the course. The second run, on the same
            // root, must read both back.
            host.Run("--world W --player Ann", With("round create Fun"));
            string again = host.Run("--world W --player Ann", "round list", "course list");
            Assert.Contains("[chat] ShieldGolf: 1. Fun · Park: 1 player, 0 finished", again);
            Assert.Contains("[chat] ShieldGolf: 1. Park · 1 hole, par 3", again);

            string dir = Path.Combine(host.Config, "shieldgolf"), file = Path.Combine(dir, "tournament-W.json");
            // This copy under the shared name tournament.json sets up the move checked at the end.
            File.Copy(file, Path.Combine(dir, "tournament.json"));
            // Breaks the per-world file so that the next start cannot parse it.
            File.WriteAllText(file, "{ not json");
            string bad = host.Run("--world W --player Ann", "course list");
            Assert.Contains("not read", bad);
            Assert.Contains("[chat] ShieldGolf: No courses yet", bad);
            // The unreadable file is set aside exactly once, under a .bad- suffix, and the world
            // starts with no courses.
            Assert.Single(Directory.GetFiles(dir, "tournament-W.json.bad-*"));

            // The old shared file moves to the first world without a file of its own.
            string moved = host.Run("--world Other --player Ann", "course list");
            // The world Other has no file of its own, so it gets the Park course from the shared
            // copy made above.
            Assert.Contains("[chat] ShieldGolf: 1. Park · 1 hole, par 3", moved);
            // After the move, the shared file is renamed with the receiving world's name.
            Assert.True(File.Exists(Path.Combine(dir, "tournament.json.moved-to-Other")));
        }

        // ------------------------------------------------------------------ the rules beneath

        static readonly V3 OnTee = new V3(1, 0, 1);
        /// <summary>
        /// OnTee lies inside the tee box 0..2 by 0..2. Lie at z = 20 is 10 m short of the basket at
        /// z = 30.
        /// </summary>
        static readonly V3 Lie = new V3(1, 0, 20);

        // One hole, par 3, basket at (1, 0, 30); Ann (u1) created "Morning" and threw from the tee
        // to a lie at Lie.
        static Tournament ThrownToALie()
        {
            var t = new Tournament();
            t.AddCourse("Meadow", out int course);
            t.SetTee(course, 1, new TeeBox { MinX = 0, MaxX = 2, MinZ = 0, MaxZ = 2, Y = 0 });
            // Hole 1 gets par 3 and a round catch of radius 0.6 m, reaching 0 to 1.5 m above the
            // basket's base.
            t.SetBasket(course, 1, 3, 77, new V3(1, 0, 30), 0f, 1, new Catch { Round = true, Radius = 0.6f, Low = 0f, High = 1.5f });
            t.Create("u1", "Morning", "Ann", course, 0);
            t.Throw("u1", "Ann", OnTee, "s1", 1, 5);
            // After this settle, shield s1 rests at Lie with the tee throw counted. Each test then
            // starts from this one stroke.
            t.Settle("u1", "s1", Lie, false, Lie, 2);
            return t;
        }

        [Fact]
        public void TheWatchLosesAShieldGonePastTheGraceAndVoidsATeleport()
        {
            var t = ThrownToALie();
            var card = t.Rounds[0].Cards["u1"];
            // Watches at times 10 and 10 + LostGraceSec give no verdict. Only one second later is
            // the shield lost, so the boundary itself still counts as within the grace.
            Assert.Empty(t.Watch("u1", null, Lie, 1f, 10));
            Assert.Empty(t.Watch("u1", null, Lie, 1f, 10 + Tournament.LostGraceSec));
            Assert.Equal(VerdictKind.Lost, t.Watch("u1", null, Lie, 1f, 11 + Tournament.LostGraceSec).Single().Kind);
            // The lost verdict leaves 2 strokes on the card: the tee throw plus one more.
            Assert.Equal(2, card.Strokes);

            t = ThrownToALie();
            // This run passes Lie in the second slot. Two seconds later a point 280 m further
            // along z is passed, and the watch voids the card instead of judging the shot.
            Assert.Empty(t.Watch("u1", Lie, Lie, 1f, 10));
            Assert.Equal(VerdictKind.Void, t.Watch("u1", Lie, new V3(1, 0, 300), 1f, 12).Single().Kind);
            Assert.Equal(CardStatus.Void, t.Rounds[0].Cards["u1"].Status);
        }

        [Fact]
        public void ATapInNeedsTheShieldInHandTheLieNearTheBasketAndThePlayerOnIt()
        {
            var t = ThrownToALie();
            var near = new V3(1, 0, 28);
            t.Pickup("u1", "s1", 3);
            // The shield is in hand, but Lie is 10 m from the basket, so the tap-in is refused as
            // too far.
            Assert.Contains("too far", t.TapIn("u1", Lie, 3).Single().Text);
            t.Throw("u1", "Ann", Lie, "s1", 4, 5);
            // The second throw settles at z = 28, 2 m from the basket, which is close enough for a
            // tap-in.
            t.Settle("u1", "s1", near, false, near, 6);
            Assert.Contains("pick up your shield first", t.TapIn("u1", near, 7).Single().Text);
            t.Pickup("u1", "s1", 8);
            // Standing back at Lie instead of on the new lie at z = 28 is refused, even with the
            // shield in hand.
            Assert.Contains("stand on your lie", t.TapIn("u1", Lie, 9).Single().Text);
            var done = t.TapIn("u1", near, 10);
            Assert.Equal(new[] { VerdictKind.Card, VerdictKind.Finished }, done.Select(v => v.Kind));
            // Tee throw, lie throw and tap-in make 3 strokes, which is exactly par 3, so ToPar is
            // 0.
            Assert.Equal(3, done[0].Card.Strokes);
            Assert.Equal(0, done[0].Card.ToPar);
        }

        [Fact]
        public void CloseNeedsItsOwnCodeFromTheCreatorOrAnAdmin()
        {
            var t = ThrownToALie();
            // A null return means the join succeeded, so u2 is in the round but did not create it.
            Assert.Null(t.Join("u2", "Morning", "Bob"));
            Assert.Contains("only Ann or an admin", t.RequestClose("u2", "Morning", false, 1111, 20, out _));
            // An empty name picks the requester's own round. The code passed in (4321) is the one
            // the prompt asks for.
            Assert.Null(t.RequestClose("u1", "", false, 4321, 20, out string prompt));
            Assert.EndsWith("Confirm with: round close 4321", prompt);
            // The code belongs to the requester alone: u2 cannot use it, and at time 1000 it has
            // expired for u1 too.
            Assert.False(t.IsCloseCode("u2", "4321", 21));
            Assert.False(t.IsCloseCode("u1", "4321", 1000));
            // A wrong code is refused, and the non-null result carries the reason.
            Assert.NotNull(t.ConfirmClose("u1", 1234, false, 21, out _));
            // A new request replaces the code, so only 5678 is checked from here on.
            Assert.Null(t.RequestClose("u1", "", false, 5678, 22, out _));
            Assert.True(t.IsCloseCode("u1", "5678", 23));
            Assert.Null(t.ConfirmClose("u1", 5678, false, 23, out string closed));
            Assert.Equal("Morning", closed);
            Assert.True(t.Rounds[0].Closed);
            // A closed round no longer appears in List.
            Assert.Contains("No open scored rounds", t.List().Single());
        }
    }
}
