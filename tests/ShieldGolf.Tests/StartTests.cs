/*
 * Each test starts the host program on its own root. The first starts a hosted world twice: once
 * to check the start line, the command help and every section of the settings file written, then
 * again after a stale key is appended and an older game version is passed. The second checks that
 * a dedicated server skips the client and still writes the per-world tournament file.
 */
using System.IO;
using Xunit;

namespace ShieldGolf.Tests
{
    public class StartTests
    {
        [Fact]
        public void HostedWorldStartsTheModWithItsSettingsAndCommands()
        {
            var host = new HostRun();
            string output = host.Run("--world W --player Ann", "discbasket help");
            Assert.Contains("[shieldgolf] ShieldGolf 2.9.0: 11 shields in 5 classes", output);
            Assert.Contains("discbasket [design 1-9]", output);
            string cfg = File.ReadAllText(Path.Combine(host.Config, "dorvaza.shieldgolf.cfg"));
            foreach (var section in new[] { "controls", "debug", "visual", "tournament", "safety", "basket", "testrun" })
                Assert.Contains("[" + section + "]", cfg);
            // This key is appended under [controls] so that the next start must drop it from the
            // file and say so.
            File.AppendAllText(Path.Combine(host.Config, "dorvaza.shieldgolf.cfg"), "\n[controls]\nmax_tilt_deg = 40\n");
            // The passed version differs from the build, so the "was built for" warning shows in
            // this run only.
            string again = host.Run("--world W --player Ann --version 1.0.30");
            Assert.Contains("removed from the file: [controls] max_tilt_deg", again);
            Assert.Contains("was built for", again);
            Assert.DoesNotContain("was built for", output);
            Assert.DoesNotContain("max_tilt_deg", File.ReadAllText(Path.Combine(host.Config, "dorvaza.shieldgolf.cfg")));
        }

        [Fact]
        public void DedicatedServerDisablesTheClientAndKeepsTheTournamentFile()
        {
            var host = new HostRun();
            string output = host.Run("--server --world Srv", "@wait 0.5");
            Assert.Contains("dedicated server, scored-round plugin on", output);
            Assert.DoesNotContain("shields in", output);
            Assert.True(File.Exists(Path.Combine(host.Config, "shieldgolf", "tournament-Srv.json")));
        }
    }
}
