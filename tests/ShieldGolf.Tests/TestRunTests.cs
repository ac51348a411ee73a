/*
 * The first test switches on the [testrun] section of the settings file that a first hosted run
 * writes. It then checks that a run in another world is refused and writes no report, and that a
 * run in the named world throws only the matched cases and writes testrun.json. The other two
 * tests call TestPlan directly: Compare on a simulated path shifted sideways, and Cases for unique
 * names and coverage of each contact kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ShieldGolf.Core;
using Xunit;

namespace ShieldGolf.Tests
{
    public class TestRunTests
    {
        [Fact]
        public void TestRunInTheNamedWorldThrowsTheChosenCasesAndWritesTheReport()
        {
            var host = new HostRun();
            // This run only makes the program write its default settings file, which the next
            // lines edit.
            host.Run("--world W --player Ann", "@wait 0.2");
            string cfgPath = Path.Combine(host.Config, "dorvaza.shieldgolf.cfg");
            // Each Replace matches the default text exactly. If a default changes, the call leaves
            // the file as it was, and the test then fails further on.
            string cfg = File.ReadAllText(cfgPath)
                .Replace("run = false", "run = true").Replace("character = jalrodor", "character = Ann")
                .Replace("world = jalrodor", "world = W").Replace("only = \n", "only = driver tap, push putt 10\n");
            File.WriteAllText(cfgPath, cfg);
            string report = Path.Combine(host.Config, "shieldgolf", "testrun.json");

            // The world does not match the configured one, so the run is refused and no report
            // file appears.
            Assert.Contains("test refused: character 'Ann' / world 'Other' are not 'Ann' / 'W'", host.Run("--world Other --player Ann", "@wait 0.5"));
            Assert.False(File.Exists(report));

            // The run gets 25 s of waiting on its input before standard input closes and the
            // program ends.
            string output = host.Run("--world W --player Ann", "@wait 25");
            Assert.Contains("test only the 2 cases matching 'driver tap, push putt 10'", output);
            Assert.Contains("test removed 3 objects from the lane", output);
            Assert.Contains("test written: 2 throws to", output);
            Assert.Contains("test done; set [testrun] run = false", output);
            using var json = JsonDocument.Parse(File.ReadAllText(report));
            var throws = json.RootElement.GetProperty("throws").EnumerateArray().ToList();
            Assert.Equal(new[] { "driver tap", "putter push putt 10 m" }, throws.Select(t => t.GetProperty("case").GetString()));
            foreach (var t in throws)
            {
                float game = t.GetProperty("game").GetProperty("carry").GetSingle();
                float sim = t.GetProperty("sim").GetProperty("carry").GetSingle();
                // Game carry must be over 2 m and within 10% of the simulation. For example, a sim
                // carry of 20 m allows 18 to 22 m.
                Assert.True(game > 2f && Math.Abs(game - sim) < 0.1f * sim, t.GetProperty("case").GetString() + ": " + game + " vs " + sim);
            }
        }

        [Fact]
        public void CompareFindsTheGapAndTheSimulatedLanding()
        {
            var k = FlightConstants.Default;
            DiscClass cls = ClassTable.Build(DefaultTable.Lines, w => { })["ShieldWood"];
            var sim = TestPlan.Trace(cls, new Launch { Speed = 20f, PitchDeg = 8f, Mass = 0.2f, Skill = 1f, ReleaseHeight = 1f }, k, 0.02f, 10f);
            // The measured path runs 0.5 m right of the simulated one and lands at the release height's foot.
            var measured = sim.Select(s => new FlightSample { T = s.T, Pos = s.Pos + new V3(0.5f, 0f, 0f) }).ToList();
            // The landing step is the first sample past 0.5 s with Y below 0. Sample land − 1 is
            // the last one above.
            int land = sim.FindIndex(s => s.T > 0.5f && s.Pos.Y < 0f);
            FlightComparison c = TestPlan.Compare(measured, sim, sim[land].T, 0f);
            // A constant 0.5 m sideways shift makes the largest and the RMS deviation both 0.5.
            Assert.Equal(0.5f, c.MaxDeviation, 3);
            Assert.Equal(0.5f, c.RmsDeviation, 3);
            // The simulated landing time and carry fall between the two samples around the ground
            // crossing, which shows Compare interpolates there.
            Assert.InRange(c.SimTime, sim[land - 1].T, sim[land].T);
            Assert.InRange(c.SimCarry, sim[land - 1].Pos.Z - 0.01f, sim[land].Pos.Z + 0.01f);
            // With 50 as the last argument instead of 0, no simulated landing is found, and
            // SimCarry comes out NaN.
            Assert.True(float.IsNaN(TestPlan.Compare(measured, sim, 1f, 50f).SimCarry));
        }

        [Fact]
        public void CasesAreNamedOnceAndCoverEveryLanding()
        {
            List<TestCase> cases = TestPlan.Cases();
            // Names are unique when the distinct count equals the case count.
            Assert.Equal(cases.Count, cases.Select(c => c.Name).Distinct().Count());
            foreach (ContactKind kind in new[] { ContactKind.Skip, ContactKind.Roll, ContactKind.Glance, ContactKind.Hit, ContactKind.Water })
                Assert.Contains(cases, c => c.Expect == kind);
            Assert.Single(cases, c => c.Water);
            // Only two cases have an obstacle, Glance and then Wall, in that order.
            Assert.Equal(new[] { Obstacle.Glance, Obstacle.Wall }, cases.Where(c => c.Obstacle != Obstacle.None).Select(c => c.Obstacle));
        }
    }
}
