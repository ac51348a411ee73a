/*
 * Runs a scripted host session and checks its printed output for the disc basket. The first test
 * builds a basket with the discbasket command, paying from spawned materials, removes it and picks
 * up the refund. It then builds and removes a basket with the hammer. The second test writes a
 * config that makes baskets free before running, and checks that free baskets are gated by
 * devcommands.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ShieldGolf.Tests
{
    public class BasketTests
    {
        [Fact]
        public void BasketIsPaidBuiltRemovedAndRefundedByCommandAndHammer()
        {
            string output = new HostRun().Run("--world W --player Ann",
                "devcommands", "confirmcheats", "discshields", "spawn Wood 44", "spawn RoundLog 18", "spawn Hammer",
                "discbasket 5 6", "discbasket 5 6", "discbasket remove",
                // The refund drops where the pieces stood: walk there and pick it up.
                "@move 0 6", "@wait 2", "discbasket 12",
                // The refund pays the hammer's basket in full.
                "@equip Hammer", "@piece shieldgolf_basket5", "@look 0 40", "@press Attack", "@wait 0.2",
                "@press Remove", "@wait 0.2");
            Assert.Contains("Given: ShieldBronzeBuckler, ShieldIronBuckler", output);
            Assert.Contains("discbasket: 31 pieces at (0.00, 31.00, 6.00)", output);
            Assert.Contains("Basket 5 built", output);
            // The first build used up all 44 Wood and 18 Round log, so the repeat command reports
            // the full cost as still missing.
            Assert.Contains("A basket needs 18 Round log, 44 Wood more", output);
            Assert.Contains("Basket removed (31 pieces)", output);
            // Counts HUD pickup lines for either material; the 31 matches equal the 31 pieces
            // removed.
            Assert.Equal(31, Regex.Matches(output, @"\[hud\] Added (Wood|Round log)").Count);
            Assert.Contains("discbasket [design 1-9]", output);
            // Unlike the exact position asserted above, only the whole parts of y and z are pinned
            // here.
            Assert.Matches(@"discbasket: 31 pieces at \(0\.00, 31\.\d\d, 8\.\d\d\)", output);
            Assert.Contains("hammer: basket removed (31 pieces)", output);
        }

        [Fact]
        public void FreeBasketNeedsDevcommandsAndRefundsNothing()
        {
            var host = new HostRun();
            Directory.CreateDirectory(host.Config);
            File.WriteAllText(Path.Combine(host.Config, "dorvaza.shieldgolf.cfg"), "[basket]\nfree = true\n");
            // The first discbasket comes before devcommands and is refused, which the first
            // assertion below checks.
            string output = host.Run("--world W --player Ann",
                "discbasket 5 6", "discshields", "devcommands", "discbasket 5 6", "discbasket remove", "@move 0 6", "@wait 2");
            Assert.Contains("free baskets ([basket] free) need devcommands", output);
            Assert.Contains("discshields: needs devcommands", output);
            Assert.Contains("Basket 5 built", output);
            Assert.Contains("Basket removed (31 pieces)", output);
            // No pickup line at all shows that a free basket refunds nothing.
            Assert.DoesNotContain("Added", output);
        }
    }
}
