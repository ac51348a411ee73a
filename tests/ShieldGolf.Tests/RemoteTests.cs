using System.IO;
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
    }
}
