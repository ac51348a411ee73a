using System;
using System.Collections.Generic;
using System.Linq;
using ShieldGolf.Core;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ShieldGolf.Tests
{
    // Starts the stand-in game program through its real entry, as the README does, feeds it lines
    // and returns what it printed.
    public sealed class HostRun
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "sg-" + Guid.NewGuid().ToString("N"));

        /// <summary>A loopback port nobody listens on now, for a server run.</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Use on the ground ahead from spots 0.9 to 2.5 m up the line x = 0: the shield putted from
        /// the tee at z = 2 rests ahead of them.</summary>
        public static IEnumerable<string> PickUpBehindTheTee() =>
            Enumerable.Range(0, 9).SelectMany(i => new[] { Invariant.F("@move 0 {0:F1}", 0.9f + 0.2f * i), "@wait 0.1", "@use" });

        public string Config => Path.Combine(Root, "BepInEx", "config");

        public string Run(string args, params string[] lines)
        {
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ShieldGolfHost.dll") + " --root " + Root + " " + args)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            using var p = Process.Start(info);
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            foreach (var l in lines) p.StandardInput.WriteLine(l);
            p.StandardInput.Close();
            if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException(args); }
            return output.Result + err.Result;
        }

        /// <summary>Starts the program with the lines on its standard input, kept open until the returned call
        /// closes it; that call returns what the program printed.</summary>
        public Func<string> Start(string args, params string[] lines)
        {
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ShieldGolfHost.dll") + " --root " + Root + " " + args)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            var p = Process.Start(info);
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            foreach (var l in lines) p.StandardInput.WriteLine(l);
            p.StandardInput.Flush();
            return () =>
            {
                p.StandardInput.Close();
                if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException(args); }
                return output.Result + err.Result;
            };
        }
    }
}
