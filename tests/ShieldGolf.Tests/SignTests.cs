/*
 * Hosts a world that builds the one-hole course Meadow and spawns a sign at its tee, then writes
 * the sign, uses it, and checks the printed panel lines in order with InOrder. The last two tests
 * run in process: TeeSign.Word on a bare Sign, and RoundMenu.Look on a Tournament built in memory.
 */
using System.Linq;
using ShieldGolf.Core;
using UnityEngine;
using Xunit;

namespace ShieldGolf.Tests
{
    // The course sign and the tee sign, from the program's start in a hosted world; then the rules
    // they rest on: what a sign's word is and what a look from a sign offers.
    public class SignTests
    {
        // Course Meadow: hole 1's tee is a floor at (0, 2), its basket at (0, 24), par 3; then a
        // sign at the tee, looked at.
        static readonly string[] CourseAndSign =
        {
            "devcommands", "confirmcheats", "nocost", "course new Meadow", "spawn iron_floor_2x2", "@move 0 2", "@wait 0.2", "disctee 1",
            "@move 0 20", "discbasket", "@wait 0.2", "dischole 1 3", "@move 0 0.5", "@look 0 0", "spawn sign", "@look 0 35",
            "@wait 0.2", "@use",
        };

        static string Play(params string[] lines)
        {
            // Every call starts a fresh HostRun root, so the course and sign script always runs on
            // a clean world.
            return new HostRun().Run("--world W --player Ann", CourseAndSign.Concat(lines).ToArray());
        }

        // Asserts that the parts appear in the output in this order.
        static void InOrder(string output, params string[] parts)
        {
            int at = 0;
            foreach (string p in parts)
            {
                // Each search starts just after the previous match. A text that recurs, such as
                // "You are in Morning", must therefore appear again later in the output. The
                // search is ordinal, so culture rules play no part.
                int i = output.IndexOf(p, at, System.StringComparison.Ordinal);
                // On failure the message gives the offset reached and the whole output.
                Assert.True(i >= 0, "missing after " + at + ": " + p + "\n" + output);
                at = i + p.Length;
            }
        }

        [Fact]
        public void CourseSignOpensTheRoundPanelForNewRoundLeaveAndJoin()
        {
            string output = Play("@type course", "@wait 0.2", "@use", "@wait 0.3", "@click New round", "@type Morning",
                "@wait 0.3", "@click Leave", "@wait 0.3", "@click Join", "@wait 0.3", "@press Escape", "@wait 0.2");
            // The 22 m is the hole length: basket at z = 24 minus tee at z = 2. The round's row
            // after Leave is checked to end empty after its last separator.
            InOrder(output, "] Scored rounds |", "[gui] SIGNUP",
                "[gui] Scored rounds", "[gui] Meadow", "[gui] 1 hole · par 3 · 22 m", "[gui] New round", "[gui] Back",
                "text input: Round name (leave blank for a random one)",
                "[gui] Open rounds", "[gui] Morning · Ann · Ann", "[gui] You are in Morning (not started).", "[gui] Leave",
                "[gui] Morning · Ann · \n", "[gui] Join", "[gui] Ann: left Morning",
                "[gui] You are in Morning (not started).", "[gui] Ann: joined Morning");
            Assert.DoesNotContain("[gui] menu", output);
            Assert.DoesNotContain("no button", output);
        }

        // The sign is written "course" first, then rewritten "tee" through the alternate Use's text prompt.
        [Fact]
        public void TeeSignShowsItsHoleNumberAndTheHoleCard()
        {
            // "@use alt" opens the text prompt on the sign, which shows its current word [course].
            // Typing tee rewrites it, and the next use opens the tee panel.
            string output = Play("@type course", "@wait 0.2", "@use alt", "@type tee", "@wait 0.2", "@use", "@wait 0.3");
            InOrder(output, "[gui] text input: Write [course]", "] Hole 1 · par 3 · 22 m", "[gui] #1", "[gui] Hole card", "[gui] Hole 1 · par 3 · 22 m", "[gui] Back");
            // The tee sign's face shows the hole number "#1", not its word.
            Assert.DoesNotContain("[gui] tee\n", output);
        }

        [Fact]
        public void SignWordIsCourseOrTeeInAnyCaseAndSpacing()
        {
            // Word reads only m_defaultText, so a bare Sign on a new GameObject is enough.
            var sign = new GameObject("sign").AddComponent<Sign>();
            // The word is trimmed and matched in any case, but only as the whole text. "tee 1",
            // empty text and null all give None.
            foreach (var (text, word) in new[] { (" Tee ", TeeSign.SignWord.Tee), ("COURSE", TeeSign.SignWord.Course),
                ("tee 1", TeeSign.SignWord.None), ("", TeeSign.SignWord.None), (null, TeeSign.SignWord.None) })
            {
                sign.m_defaultText = text;
                Assert.Equal(word, TeeSign.Word(sign));
            }
        }

        [Fact]
        public void LookFindsNoTeeALaterHoleACourseNotReadyOrTheCourses()
        {
            var t = new Tournament();
            int course;
            Assert.Null(t.AddCourse("Meadow", out course));
            // Hole 1's tee is a box around x = 1. Hole 2's tee, at x 50 to 52, gets no basket
            // until later.
            Assert.Null(t.SetTee(course, 1, new TeeBox { MinX = 0, MaxX = 2, MinZ = 0, MaxZ = 2 }));
            Assert.Null(t.SetTee(course, 2, new TeeBox { MinX = 50, MaxX = 52, MinZ = 0, MaxZ = 2 }));
            var c = new Catch { Round = true, Radius = 0.6f, Low = 0f, High = 1.5f };
            Assert.Null(t.SetBasket(course, 1, 3, 77, new V3(1, 0, 30), 0f, 1, c));

            // z = 40 is near neither tee box, so the look finds no tee.
            Assert.Equal(RoundMenuKind.NoTee, RoundMenu.Look(t, new V3(1, 0, 40), "u1").Kind);
            // A look near hole 2's tee gives LaterHole, and the face names hole 2.
            var later = RoundMenu.Look(t, new V3(51, 0, 3), "u1");
            Assert.Equal(RoundMenuKind.LaterHole, later.Kind);
            Assert.Equal("#2", RoundMenu.NumberFace(later.TeeHoles));
            // At hole 1's tee the course is not ready, because hole 2 still lacks a basket.
            var notReady = RoundMenu.Look(t, new V3(1, 0, 3), "u1");
            Assert.Equal(RoundMenuKind.NotReady, notReady.Kind);
            Assert.Contains("hole 2 has no basket", notReady.Reason);

            Assert.Null(t.SetBasket(course, 2, 3, 78, new V3(51, 0, 30), 0f, 1, c));
            // The round is created by u2, so u1 sees it among the open rounds but has no round of
            // its own.
            Assert.Null(t.Create("u2", "Morning", "Bo", course, 0));
            var open = RoundMenu.Look(t, new V3(1, 0, 3), "u1");
            Assert.Equal(RoundMenuKind.Courses, open.Kind);
            Assert.Equal("Meadow", open.Courses.Single().Name);
            Assert.Equal("Morning", open.Open.Single().Name);
            Assert.Null(open.MineName);
            Assert.Equal("#1", RoundMenu.NumberFace(open.TeeHoles));
        }
    }
}
