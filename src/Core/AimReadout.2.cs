using System;

namespace ShieldGolf.Core
{
    /// <summary>
    /// Describes the disc's nose and tilt in words.
    /// </summary>
    public static class AimReadout
    {
        private const float FlatDeg = 0.5f;

        /// <summary>
        /// The two words for an actual lean: tilt in degrees and left or right,
        /// the nose in degrees and up or down, flat inside FlatDeg. On a
        /// backhand a left lean is hyzer; on a forehand a right lean is.
        /// </summary>
        public static string[] Lines(float tiltDeg, float noseDeg, bool forehand)
        {
            // Below FlatDeg, the direction word is dropped. At or above it, the {0:0} format
            // rounds, so 0.7° shows as 1°.
            var nose = Math.Abs(noseDeg) < FlatDeg
                ? "Nose flat"
                : String.Format("Nose {0:0}° {1}", Math.Abs(noseDeg), noseDeg > 0f ? "up" : "down");
            string tilt;
            if (Math.Abs(tiltDeg) < FlatDeg)
            {
                tilt = "Tilt flat";
            }
            else
            {
                var left = tiltDeg < 0f;
                // Hyzer means left on a backhand and right on a forehand. A -12° backhand tilt
                // reads as "Tilt 12° left edge down (hyzer, bends left)".
                var hyzer = left != forehand;
                var side = left ? "left" : "right";
                tilt = String.Format("Tilt {0:0}° {1} edge down ({2}, bends {3})",
                    Math.Abs(tiltDeg), side, hyzer ? "hyzer" : "anhyzer", side);
            }

            return new string[] { nose, tilt };
        }
    }
}
