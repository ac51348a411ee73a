/*
 * Checks that a cheat command typed before confirmcheats is refused with a warning, and that a
 * config with confirm_cheats = false lets it run without any mention of confirmcheats.
 */
using System.IO;
using Xunit;

namespace ShieldGolf.Tests
{
    public class ConfirmCheatsTests
    {
        [Fact]
        public void CheatCommandWaitsForConfirmcheatsUnlessTheSettingIsOff()
        {
            string on = new HostRun().Run("--world W --player Ann", "devcommands", "spawn Wood 2", "confirmcheats", "spawn Wood 2");
            int warned = on.IndexOf("Type confirmcheats to go on.");
            Assert.True(warned > 0, on);
            Assert.True(on.IndexOf("Spawning object Wood") > on.IndexOf("Cheats confirmed"), on);
            // First and last index agree only if Wood spawned once, so the spawn typed before
            // confirmcheats was dropped, not held and run later.
            Assert.Equal(on.IndexOf("Spawning object Wood"), on.LastIndexOf("Spawning object Wood"));

            var off = new HostRun();
            Directory.CreateDirectory(off.Config);
            File.WriteAllText(Path.Combine(off.Config, "dorvaza.shieldgolf.cfg"), "[safety]\nconfirm_cheats = false\n");
            string output = off.Run("--world W --player Ann", "devcommands", "spawn Wood 2");
            Assert.Contains("Spawning object Wood", output);
            Assert.DoesNotContain("confirmcheats", output);
        }
    }
}
