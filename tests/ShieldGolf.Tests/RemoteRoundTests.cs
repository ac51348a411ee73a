using System.IO;
using System.Linq;
using Xunit;

namespace ShieldGolf.Tests
{
    // A round on a dedicated server, set up and played by a joined admin player whose character
    // was equipped in a world it hosted (the character file carries what it holds).
    public class RemoteRoundTests
    {
        [Fact]
        public void AJoinedAdminBuildsACourseAndPlaysARoundTheServerJudges()
        {
            var host = new HostRun();
            host.Run("--world Home --player Ann",
                "devcommands", "confirmcheats", "discshields", "spawn Wood 50", "spawn RoundLog 20", "spawn Hammer");
            Assert.Contains("Hammer 1", File.ReadAllText(Path.Combine(host.Root, "characters", "Ann.txt")));
            Assert.Contains("ShieldBronzeBuckler 1 cheated", File.ReadAllText(Path.Combine(host.Root, "characters", "Ann.txt")));

            File.WriteAllText(Path.Combine(host.Root, "adminlist.txt"), "Ann\n");
            int port = HostRun.FreePort();
            var server = host.Start("--server --world Srv --port " + port);
            string ann = host.Run("--connect 127.0.0.1:" + port + " --player Ann", new[] {
                "@wait 0.3", "devcommands", "course new Park",
                // Two wood floors from the carried hammer and wood make the tee; the basket 6.5 m north is paid from the carried wood.
                "@equip Hammer", "@piece wood_floor_1x1", "@look 0 70", "@press Attack", "@wait 0.2",
                "@move 0 2", "@press Attack", "@wait 0.2", "disctee 1",
                "@move 0 0", "@look 0 0", "discbasket 5 6.5", "@wait 0.3", "@move 0 4", "@look 0 20", "dischole 1 3",
                "round create 1 Morning", "@wait 1.5",
                // A putt from the tee at the ground 2 m ahead (a tap-in shot) rests short of the basket; pick it up
                // from behind, then tap in from the lie.
                "@unequip Hammer", "@move 0 2", "@look 0 30", "@equip ShieldBronzeBuckler", "@press SecondaryAttack", "@wait 0.2",
                "@press SecondaryAttack", "@hold Attack", "@wait 0.3", "@release Attack", "@wait 5" }
                .Concat(HostRun.PickUpBehindTheTee())
                .Concat(new[] { "@wait 0.3", "@move 0 4.3", "@look 0 20", "@wait 0.2", "@press Attack", "@wait 0.5" }).ToArray());
            string served = server();

            Assert.Contains("devcommands only work in a world you host", ann);
            Assert.Contains("disctee: hole 1's tee is 2 floor pieces", ann);
            Assert.Contains("[hud] Basket 5 built", ann);
            Assert.Contains("[chat] ShieldGolf: Park, hole 1: basket set, par 3", ann);
            Assert.Matches(@"tournament: settle Ann shield \S+ at .* design=5 holds=False -> lie", served);
            Assert.Contains("[hud] IN the basket! Hole 1: 2 (par 3) -1 · total 2 (-1)", ann);
            Assert.Contains("[chat] ShieldGolf: Round finished: 2 (-1) · 1st of 1", ann);
        }
    }
}
