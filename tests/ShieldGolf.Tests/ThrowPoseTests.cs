/*
 * Starts the host program to drive the discpose command, the camera orbit, the release trigger and
 * the armed hand, and reads the [see] lines it prints with regexes. The last two tests run
 * ThrowPose in process: one calls its private Run by reflection with StandIn's output swapped for
 * a list, and one calls ShieldPoint directly. ThrowPose keeps its settings in static members, so
 * the reflection test restores the ones it changes in a finally block, or later tests in the same
 * process would inherit them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ShieldGolf.Core;
using UnityEngine;
using Xunit;

namespace ShieldGolf.Tests
{
    // The thrower's pose from the program's start: the discpose command, the camera orbit, the
    // release trigger and the arm reaching for the hand point; then the rules they rest on.
    public class ThrowPoseTests
    {
        /// <summary>
        /// Arm equips the shield, presses SecondaryAttack to arm it and waits 0.3 s. Arm.Skip(3)
        /// leaves just the press and the wait.
        /// </summary>
        static readonly string[] Arm = { "devcommands", "discshields", "@equip ShieldBlackmetal", "@press SecondaryAttack", "@wait 0.3" };

        // The [see] lines' places, by name ("camera", "right hand"), in order.
        static List<UnityEngine.Vector3> Seen(string output, string what) =>
            Regex.Matches(output, @"\[see\] .*?" + what + @" \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)").Select(m => new UnityEngine.Vector3(
                float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture))).ToList();

        [Fact]
        public void DiscposeListsSetsAndRefuses()
        {
            string output = new HostRun().Run("--world W --player Ann", "discpose list", "discpose bh_twist 45", "discpose list", "discpose bh_nose 3");
            // The default listing, before any set.
            Assert.Contains("discpose: on, release none, putt_release none; bh_f0=0.45", output);
            Assert.Contains("bh_twist=60", output);
            Assert.Contains("discpose bh_twist = 45", output);
            Assert.Contains("bh_twist=45", output);
            // bh_nose is not a known name, so the usage is printed and nothing is set.
            Assert.Contains("discpose: on|off | cam <degrees, 0 off> | release <trigger|none>", output);
        }

        [Fact]
        public void CamOrbitsTheCameraAroundThePlayer()
        {
            string output = new HostRun().Run("--world W --player Ann", Arm.Concat(new[] { "@see", "discpose cam 30", "@wait 0.1", "@see" }).ToArray());
            var cam = Seen(output, "camera");
            var pivot = new UnityEngine.Vector3(0f, 32.2f, 0f);   // 1.2 above the player at (0, 31, 0)
            Assert.Equal(2, cam.Count);
            // The distance from the pivot stays within 2 cm, so the camera orbits instead of
            // moving in or out.
            Assert.InRange((cam[1] - pivot).magnitude - (cam[0] - pivot).magnitude, -0.02f, 0.02f);
            // The yaw of each camera position is taken with atan2(x, z), measured about the player
            // at x = z = 0.
            float turned = Mathf.Atan2(cam[1].x, cam[1].z) * Mathf.Rad2Deg - Mathf.Atan2(cam[0].x, cam[0].z) * Mathf.Rad2Deg;
            // Wrapping into 0..360 lets a raw difference of −330 count as 30.
            Assert.InRange(((turned % 360f) + 360f) % 360f, 29f, 31f);
        }

        [Fact]
        public void ReleaseTriggerIsSetOnAThrow()
        {
            string output = new HostRun().Run("--world W --player Ann",
                new[] { "discpose release X" }.Concat(Arm).Concat(new[] { "@see", "@hold Attack", "@wait 1", "@release Attack", "@wait 0.2", "@see" }).ToArray());
            Assert.Contains("discpose release X", output);
            var seen = Regex.Matches(output, @"\[see\] .* trigger (\S+)").Select(m => m.Groups[1].Value).ToList();
            // The first [see] comes before the throw and shows none. The one after the release
            // shows X.
            Assert.Equal(new[] { "none", "X" }, seen);
        }

        [Fact]
        public void ArmedHandMovesTowardTheHandPointAndDiscposeOffPutsItBack()
        {
            // The first @see comes before arming. Arm.Skip(3) then arms, followed by an armed @see
            // and one after discpose off.
            string output = new HostRun().Run("--world W --player Ann",
                new[] { "devcommands", "discshields", "@equip ShieldBlackmetal", "@see" }.Concat(Arm.Skip(3))
                .Concat(new[] { "@see", "discpose off", "@wait 0.1", "@see" }).ToArray());
            var hand = Seen(output, "right hand");
            // A backhand at rest, facing +z from (0, 31, 0): 1.2 up, 0.45 ahead, 0.55 to the left.
            var point = new UnityEngine.Vector3(-0.55f, 32.2f, 0.45f);
            Assert.Equal(3, hand.Count);
            Assert.True((hand[0] - point).magnitude > 1f, "hand at rest " + hand[0]);
            Assert.True((hand[1] - point).magnitude < 0.25f, "armed hand " + hand[1]);
            // After off, the hand returns to within 2 cm of its resting place.
            Assert.True((hand[2] - hand[0]).magnitude < 0.02f, "hand after discpose off " + hand[2]);
        }

        // discpose as typed: only known names with invariant numbers are set; anything else is
        // refused with the usage and changes nothing; off stops the hand point.
        [Fact]
        public void DiscposeSetsOnlyKnownNamesWithInvariantNumbers()
        {
            var said = new List<string>();
            var write = StandIn.Out.Write;
            StandIn.Out.Write = said.Add;
            var terminal = new GameObject("t").AddComponent<Terminal>();
            MethodInfo run = typeof(ThrowPose).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static);
            // Say clears the list and invokes Run with the typed line wrapped in ConsoleEventArgs,
            // then returns every line Run wrote.
            string Say(string line) { said.Clear(); run.Invoke(null, new object[] { new Terminal.ConsoleEventArgs(line, terminal) }); return string.Join("\n", said); }
            try
            {
                // With a comma decimal the line is refused, and bh_f0 keeps its 0.45.
                Assert.StartsWith("discpose: on|off", Say("discpose bh_f0 0,5"));
                Assert.Equal(0.45f, ThrowPose.PoseParams["bh_f0"]);
                Assert.StartsWith("discpose: on|off", Say("discpose release"));
                Assert.StartsWith("discpose: on|off", Say("discpose cam left"));
                // Names are matched case-sensitively, so bh_F0 is refused.
                Assert.StartsWith("discpose: on|off", Say("discpose bh_F0 0.5"));
                Assert.Equal("discpose whip_sec = 0.5", Say("discpose whip_sec 0.5"));
                Assert.Equal(0.5f, ThrowPose.PoseParams["whip_sec"]);
                Assert.Equal("discpose putt_release Putt", Say("discpose putt_release Putt"));
                Assert.Equal("Putt", ThrowPose.PuttReleaseTrigger);
                // A cam angle of 0 switches the orbit off.
                Assert.Equal("discpose cam off", Say("discpose cam 0"));
                Assert.Equal("discpose off", Say("discpose off"));
                var p = new GameObject("P").AddComponent<Player>();
                // After discpose off, ShieldPoint gives nothing even when armed.
                Assert.Null(new ThrowPose(p).ShieldPoint(new AimPose { Armed = true }));
            }
            finally
            {
                StandIn.Out.Write = write;
                // The values put back are fixed ones, not those read before the test.
                ThrowPose.PoseParams["whip_sec"] = 0.3f;
                ThrowPose.PuttReleaseTrigger = "none";
                ThrowPose.On = true;
            }
        }

        // The hand point: each shot's own reach, height and wind-up, turned to the aimed yaw;
        // a putt wins over forehand; nothing while not armed.
        [Fact]
        public void HandPointFollowsTheShotAndTheAim()
        {
            var go = new GameObject("P");
            // All expected points below are offsets from this player position (10, 0, 5).
            go.transform.position = new UnityEngine.Vector3(10f, 0f, 5f);
            var pose = new ThrowPose(go.AddComponent<Player>());
            void Near(float x, float y, float z, AimPose aim)
            {
                UnityEngine.Vector3 at = pose.ShieldPoint(aim).Value;
                Assert.True((at - new UnityEngine.Vector3(x, y, z)).magnitude < 0.001f, aim.YawDeg + " " + at);
            }
            // Facing +x the player's right is -z: backhand halfway wound, reach (-0.025, -0.475).
            Near(9.975f, 1.2f, 5.475f, new AimPose { Armed = true, Windup = 0.5f, YawDeg = 90f });
            // At yaw 0 the forehand point is 0.55 m to the side, 1.05 m up and 0.4 m ahead of the
            // player.
            Near(10.55f, 1.05f, 5.4f, new AimPose { Armed = true, Forehand = true });
            // With Putt set the putt point is used even though Forehand is also set: 0.15 m side,
            // 1 m up, 0.45 m ahead.
            Near(10.15f, 1f, 5.45f, new AimPose { Armed = true, Forehand = true, Putt = true });
            // Not armed gives null, even at full wind-up.
            Assert.Null(pose.ShieldPoint(new AimPose { Windup = 1f }));
        }
    }
}
