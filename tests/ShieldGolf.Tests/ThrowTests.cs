/*
 * Checks the throw feature end to end and rule by rule: the first three facts run the host with
 * scripted input and read its tagged output lines ([hud], [gui], [chat], [see]) with regexes, and
 * the rest call Core's landing, rest, slide, guard and flight helpers with chosen numbers. The
 * end-to-end facts append their own steps to PuttArmed, so each run starts with throw mode already
 * on putt. Each fact builds its own HostRun or helper objects and shares no mutable state.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ShieldGolf.Core;
using Xunit;

namespace ShieldGolf.Tests
{
    // Throw mode, aim and the throw through the program's start, and the flight rules the throw
    // rests on through Core.
    public class ThrowTests
    {
        /// <summary>
        /// Only [hud] lines with exactly these texts count as mode changes, so distance readouts
        /// and other HUD lines are filtered out.
        /// </summary>
        static readonly string[] Modes = { "Backhand", "Putt", "Forehand", "Throw mode off" };
        // The shields given, the bronze buckler held, throw mode armed and clicked on to the putt.
        static readonly string[] PuttArmed = { "devcommands", "discshields", "@equip ShieldBronzeBuckler", "@press SecondaryAttack", "@wait 0.1", "@press SecondaryAttack" };

        [Fact]
        public void SecondaryAttackArmsCyclesAndLeavesThrowMode()
        {
            // The press with no shield and the press while a panel is open must show nothing, so
            // the first mode shown comes from the fifth press overall.
            string output = new HostRun().Run("--world W --player Ann",
                "devcommands", "discshields",
                "@press SecondaryAttack", "@wait 0.1",                       // no shield: nothing arms
                "@equip ShieldBronzeBuckler",
                "@press Escape", "@press SecondaryAttack", "@press Escape",  // a panel open: ignored
                "@press SecondaryAttack", "@wait 0.1", "@press SecondaryAttack", "@wait 0.1",
                "@press SecondaryAttack", "@wait 0.1", "@press SecondaryAttack", "@wait 0.1",
                "@hold SecondaryAttack", "@wait 0.7", "@release SecondaryAttack");
            // Substring(6) drops the six-character "[hud] " prefix, and Trim removes a trailing
            // '\r' so the comparison works on either line ending.
            var shown = output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("[hud] ") && Modes.Contains(l.Substring(6)));
            // Trace: the first counted press arms Backhand, the next two give Putt and Forehand,
            // the fourth wraps back to Backhand, and holding for 0.7 s leaves throw mode.
            Assert.Equal(new[] { "[hud] Backhand", "[hud] Putt", "[hud] Forehand", "[hud] Backhand", "[hud] Throw mode off" }, shown);
            // The hint must appear exactly once in the whole run, not once per click.
            Assert.Single(Regex.Matches(output, "click this button for putt and forehand, hold it to leave"));
        }

        [Fact]
        public void APuttAimedAtTheFeetRestsThereAndShowsItsDistance()
        {
            // Holding Block and moving the mouse 10 to the side sets the tilt, looking down 40
            // aims at the feet, and the 5 s wait lets the shield come to rest before the walk over
            // it.
            string output = new HostRun().Run("--world W --player Ann", PuttArmed.Concat(new[] {
                "@hold Block", "@wait 0.1", "@mouse 10 0", "@wait 0.1", "@release Block",
                "@look 0 40", "@hold Attack", "@wait 0.3", "@release Attack", "@wait 5",
                "@move 0 2", "@wait 1.5" }).ToArray());                      // walk onto it: not picked up
            Assert.Contains("[hud] Putt", output);
            Assert.Contains("[gui] Tilt 10° right edge down", output);
            Assert.Contains("[gui] hover: Shield bronze buckler [E] Pick up", output);
            // The \n right after "m" only matches a HUD line that is just the distance, not a
            // number inside a longer line.
            Match hud = Regex.Match(output, @"\[hud\] (\d+) m\n");
            Assert.True(hud.Success, output);
            Assert.InRange(int.Parse(hud.Groups[1].Value), 1, 4);
            // The chat line must report the same metres as the HUD.
            Assert.Contains("[chat] Ann: threw " + hud.Groups[1].Value + " m (Shield bronze buckler)", output);
            // Walking over the resting shield adds nothing to the inventory; the hover line shows
            // pickup is bound to E.
            Assert.DoesNotContain("Added Shield bronze buckler", output);
        }

        [Fact]
        public void DiscfindDrawsThreeRingsAroundTheRestingShield()
        {
            string output = new HostRun().Run("--world W --player Ann", PuttArmed.Concat(new[] {
                "@look 0 40", "@hold Attack", "@wait 0.3", "@release Attack", "@wait 5",
                "discfind", "@wait 0.1", "@see" }).ToArray());
            // If the discfind line is missing, int.Parse throws and the fact fails with that
            // exception.
            int away = int.Parse(Regex.Match(output, @"discfind: your shield is (\d+) m away").Groups[1].Value);
            // Groups give the ring centre's x and z and its mean radius; Skip(1) drops the whole
            // match, and InvariantCulture keeps '.' as the decimal point on any machine culture.
            var rings = Regex.Matches(output, @"\[see\] line shieldgolf_find_\d \d+ points around \(([-\d.]+), [-\d.]+, ([-\d.]+)\) mean ([\d.]+) m")
                .Select(m => m.Groups.Values.Skip(1).Select(g => float.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray()).ToList();
            Assert.Equal(3, rings.Count);
            // Radii are rounded to whole metres and must come in the order 10, 20, 50.
            Assert.Equal(new[] { 10f, 20f, 50f }, rings.Select(r => MathF.Round(r[2])));
            // Each ring's centre is the shield, as far from the player at (0, 31, 0) as discfind says.
            Assert.All(rings, r => Assert.InRange(MathF.Sqrt(r[0] * r[0] + r[1] * r[1]), away - 0.6f, away + 0.6f));
        }

        [Fact]
        public void LandingKindsFromHowTheDiscMeetsASurface()
        {
            var up = new V3(0, 1, 0);
            // Worked: flat ground and velocity (0, -2, 15) give a skip with Z 15 → 12 and Y -2 →
            // 0.6.
            LandingOutcome skip = Landing.Outcome(new V3(0, -2, 15), 0f, up, 0f);
            Assert.Equal(LandingKind.Skip, skip.Kind);
            Assert.Equal(12f, skip.Velocity.Z, 3);
            Assert.Equal(0.6f, skip.Velocity.Y, 3);
            // At 60° the disc rolls, with Z 10 → 5.
            LandingOutcome roll = Landing.Outcome(new V3(0, -5, 10), FlightModel.Rad(60), up, 0f);
            Assert.Equal(LandingKind.Roll, roll.Kind);
            Assert.Equal(5f, roll.Velocity.Z, 3);
            // A steep drop of (0, -10, 3) gives no skip or roll, flat or at 60° with the last
            // argument 100.
            Assert.Equal(LandingKind.None, Landing.Outcome(new V3(0, -10, 3), 0f, up, 0f).Kind);
            Assert.Equal(LandingKind.None, Landing.Outcome(new V3(0, -10, 3), FlightModel.Rad(60), up, 100f).Kind);
            Assert.Equal(LandingKind.None, Landing.Outcome(new V3(0, -1, 5), 0f, up, 0f).Kind);   // too slow to skip

            var wall = new V3(0, 0, -1);
            // Worked: against a wall facing -Z, velocity (10, 0, 3) glances off with X 10 → 8 and
            // Z 3 → -0.9, while the mostly head-on (2, 0, 10) does not glance.
            LandingOutcome glance = Landing.Hit(new V3(10, 0, 3), wall);
            Assert.Equal(LandingKind.Glance, glance.Kind);
            Assert.Equal(8f, glance.Velocity.X, 3);
            Assert.Equal(-0.9f, glance.Velocity.Z, 3);
            Assert.Equal(LandingKind.None, Landing.Hit(new V3(2, 0, 10), wall).Kind);
            Assert.Equal(ContactKind.Ground, ContactKinds.From(LandingKind.None));
            Assert.Equal(ContactKind.Roll, ContactKinds.From(LandingKind.Roll));
        }

        [Fact]
        public void RestRollAndSlideEndOnlyWhenTheirRuleHolds()
        {
            var rest = new StillTimer(FlightRules.RestSpeed, FlightRules.RestSec);
            // Two 0.25 s frames below RestSpeed reach rest, so RestSec is at most 0.5 s.
            Assert.False(rest.Feed(0.2f, 0.25f));
            Assert.True(rest.Feed(0.2f, 0.25f));
            rest.Reset();
            Assert.False(rest.Feed(0.2f, 0.25f));
            Assert.False(rest.Feed(0.5f, 0.25f));                // moving again starts the count over
            Assert.False(rest.Feed(0.2f, 0.25f));
            Assert.False(rest.Feed(0.2f, 0.25f, false));         // not grounded: no rest
            // Still false, so the ungrounded frame also restarted the count; otherwise this would
            // be the second slow frame in a row.
            Assert.False(rest.Feed(0.2f, 0.25f));

            // A slow roll at 0.9 stops after 1 s, a faster one does not, and any roll stops once
            // MaxRollSec is reached.
            Assert.True(FlightRules.RollStops(0.9f, 1f));
            Assert.False(FlightRules.RollStops(2f, 1f));
            Assert.True(FlightRules.RollStops(2f, FlightRules.MaxRollSec));

            var at = new V3(0, 0, 0);
            var slide = new SlideState();
            slide.Start(at);
            // With no movement from the start point, the first step still pushes and the second
            // reports Stuck.
            Assert.Equal(SlideVerdict.Push, slide.Step(0.3f, 0, true, at));
            SlideVerdict stuck = slide.Step(0.3f, 0, true, at);
            Assert.Equal(SlideVerdict.Stuck, stuck);
            Assert.True(SlideState.Blocks(stuck));
            // More air frames than SlideAirFrames give Edge, and a step with the third argument
            // false gives Standable.
            Assert.Equal(SlideVerdict.Edge, slide.Step(0.1f, FlightRules.SlideAirFrames + 1, true, at));
            Assert.Equal(SlideVerdict.Standable, slide.Step(0.1f, 0, false, at));
            // A normal tilted about 45° from up is too steep for a 38° limit; one tilted about 6°
            // is not.
            Assert.True(Landing.TooSteep(new V3(0.7f, 0.7f, 0), 38f));
            Assert.False(Landing.TooSteep(new V3(0.1f, 1f, 0), 38f));
        }

        [Fact]
        public void WaterGravityAndWhoFliesTheDisc()
        {
            Assert.True(FlightGuard.HitWater(29.9f, 30f));
            Assert.False(FlightGuard.HitWater(30.1f, 30f));
            Assert.False(FlightGuard.HitWater(31f, -10000f));
            // The correction brings any gravity to -9.81: zero at -9.81 and +10.19 at -20.
            Assert.Equal(0f, FlightGuard.GravityCorrection(-9.81f), 4);
            Assert.Equal(-9.81f, -20f + FlightGuard.GravityCorrection(-20f), 4);
            // The four ownership outcomes follow from the three flags as listed.
            Assert.Equal(FlightOwnership.Continue, FlightGuard.Ownership(true, true, false));
            Assert.Equal(FlightOwnership.End, FlightGuard.Ownership(false, true, true));
            Assert.Equal(FlightOwnership.Watch, FlightGuard.Ownership(false, false, true));
            Assert.Equal(FlightOwnership.Reclaim, FlightGuard.Ownership(false, false, false));
        }

        [Fact]
        public void AFullDriverThrowCarriesFartherThanAShortPutt()
        {
            // The no-op callback discards any warnings from building the table.
            var table = ClassTable.Build(DefaultTable.Lines, w => { });
            var k = FlightConstants.Default;
            var drive = FlightModel.Simulate(table["ShieldBlackmetal"], new Launch
            {
                Speed = ThrowMath.LaunchSpeed(k.ArmSpeed, ThrowMath.Power(1.2f, 1.2f), 0f, k.SpeedAtZeroSkill),
                PitchDeg = 10f, ReleaseHeight = 1.5f, Mass = 0.18f, Skill = 0f,
            }, k);
            // The putt uses PuttPower, a lower speed at zero skill (0.9), a lighter mass and
            // SpinFactor 0.4.
            var putt = FlightModel.Simulate(table["ShieldBronzeBuckler"], new Launch
            {
                Speed = ThrowMath.LaunchSpeed(k.ArmSpeed, ThrowMath.PuttPower(0.3f, 1.2f, 0.35f), 0f, 0.9f),
                PitchDeg = 10f, ReleaseHeight = 1.5f, Mass = 0.15f, Skill = 0f, SpinFactor = 0.4f,
            }, k);
            // Both flights must finish, and the drive must carry more than three times as far as
            // the putt; the message shows both carries.
            Assert.True(drive.Terminated && putt.Terminated);
            Assert.True(drive.Carry > 3f * putt.Carry, drive.Carry + " vs " + putt.Carry);
        }
    }
}
