using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ShieldGolf.Core;
using Xunit;

namespace ShieldGolf.Tests
{
    public class RemoteTests
    {
        [Fact]
        public void JoinedPlayersAreServedByTheirAdminRightsAndForgedSendersAreDropped()
        {
            var host = new HostRun();
            Directory.CreateDirectory(host.Root);
            File.WriteAllText(Path.Combine(host.Root, "adminlist.txt"), "Ann\n");
            int port = HostRun.FreePort();
            var server = host.Start("--server --world Srv --port " + port);
            string bob = host.Run("--connect 127.0.0.1:" + port + " --player Bob",
                "@wait 0.5", "course new Alpha", "@forge SG1_Admin 12345", "@wait 0.5");
            string ann = host.Run("--connect 127.0.0.1:" + port + " --player Ann", "@wait 0.5", "course new Alpha", "@wait 0.5");
            string served = server();

            Assert.Contains("tournament state: none, 0 holes, server 2.9.0", bob);
            Assert.Contains("[chat] ShieldGolf: " + AdminText.AdminOnly(AdminKind.CourseNew), bob);
            Assert.Contains("dropped a tournament packet from Bob (Bob) claiming sender 12345", served);
            Assert.Contains("[chat] ShieldGolf: course 1. Alpha made", ann);
            Assert.Contains("server ready, 1 course(s)", host.Run("--server --world Srv --port " + port, "@wait 0.3"));
        }

        [Fact]
        public void AnotherJoinedPlayerSeesTheThrowersPoseAndFliesTheShieldOnceItIsInTheirArea()
        {
            // Each player plays from a root of its own, as from a game of its own, so that starting at once they
            // do not read each other's settings half written.
            HostRun annHost = new HostRun(), bobHost = new HostRun();
            foreach (HostRun h in new[] { annHost, bobHost })
            {
                Directory.CreateDirectory(h.Config);
                File.WriteAllText(Path.Combine(h.Config, "dorvaza.shieldgolf.cfg"), "[debug]\ntuning_log = true\n");
            }
            annHost.Run("--world Home --player Ann", "devcommands", "confirmcheats", "discshields");
            int port = HostRun.FreePort();
            var server = new HostRun().Start("--server --world Srv --port " + port);
            // Bob stands 100 m downrange, beyond Ann's area, and looks at her twice a second.
            var bob = bobHost.Start("--connect 127.0.0.1:" + port + " --player Bob",
                new[] { "@wait 1", "@move -10 100" }.Concat(Enumerable.Repeat(new[] { "@see", "@wait 0.5" }, 24).SelectMany(l => l)).Append("@wait 16").ToArray());
            // Ann stands, arms facing east, aims north at Bob, and throws a full drive; she looks at her hand at each.
            string ann = annHost.Run("--connect 127.0.0.1:" + port + " --player Ann",
                "@look 90 0", "@equip ShieldBlackmetal", "@wait 2", "@see", "@press SecondaryAttack", "@wait 2", "@see",
                "@look 0 0", "@wait 2", "@see", "@hold Attack", "@wait 1", "@release Attack", "@wait 12");
            string bobs = bob();
            server();

            // Her right hand as Bob sees it is held where she sees it at rest, armed and aimed: each place seen twice running.
            var hand = Regex.Matches(bobs, @"\[see\] other Ann \S+ \S+ \S+ right hand (.*)").Select(m => m.Groups[1].Value).ToList();
            var own = Regex.Matches(ann, @"\[see\] player \S+ \S+ \S+ camera \S+ \S+ \S+ right hand (\S+ \S+ \S+)").Select(m => m.Groups[1].Value).ToList();
            var held = hand.Where((h, i) => i > 0 && hand[i - 1] == h).ToList();
            Assert.Equal(3, own.Distinct().Count());
            foreach (string place in own)
                Assert.True(held.Contains(place), place + " not held in\n" + string.Join("\n", hand));
            Assert.Matches(@"resumed t=[\d.]+ carry=[6-9]\d", bobs);
            Assert.Contains("handed over t=", ann);
            Match shown = Regex.Match(ann, @"\[hud\] (\d+) m\n");
            Assert.True(shown.Success && int.Parse(shown.Groups[1].Value) > 80, ann);
        }
    }
}
