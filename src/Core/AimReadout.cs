/*
 * Builds the two plain aim lines from tilt and nose, treating anything under half a degree as
 * flat.
 */
using System;

namespace ShieldGolf.Core
{
    public static class AimReadout
    {
        const float FlatDeg = 0.5f;

        // The two lines the player is shown, without formatting: the shield's nose angle and its hyzer or anhyzer.
        // Flat is flat: a tremor is not a decision worth showing.
        public static string[] Lines(float tiltDeg, float noseDeg, bool forehand)
        {
            string nose = Math.Abs(noseDeg) < FlatDeg ? "Nose flat"
                : Invariant.F("Nose {0:0}° {1}", Math.Abs(noseDeg), noseDeg > 0f ? "up" : "down");
            string tilt;
            if (Math.Abs(tiltDeg) < FlatDeg) tilt = "Tilt flat";
            else
            {
                bool leftEdgeDown = tiltDeg < 0f;
                // Which edge counts as hyzer flips with the throwing hand: left edge down is hyzer
                // for a backhand and anhyzer for a forehand, so tilt -12° on a backhand reads left
                // edge down, hyzer.
                bool hyzer = leftEdgeDown != forehand;
                string side = leftEdgeDown ? "left" : "right";
                tilt = Invariant.F("Tilt {0:0}° {1} edge down ({2}, bends {1})", Math.Abs(tiltDeg), side, hyzer ? "hyzer" : "anhyzer");
            }
            return new[] { nose, tilt };
        }
    }
}
