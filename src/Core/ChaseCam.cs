/*
 * Stateless geometry for the chase camera in world axes with y vertical: one method places the
 * camera, the other aims it.
 */
using System;

namespace ShieldGolf.Core
{
    // The camera chasing the shield: a spot behind the shield along its flat heading and above it, and the
    // heading and pitch that look from there at it.
    public static class ChaseCam
    {
        const float MinFlatSpeed = 0.5f;
        public const float MaxLookPitch = 60f;

        // The camera's spot for a given target and velocity. fallbackDir carries it through a stall or a rest.
        public static V3 Position(V3 target, V3 vel, V3 fallbackDir, float back, float up)
        {
            var flat = new V3(vel.X, 0, vel.Z);
            // Under 0.5 m/s of horizontal speed the velocity gives no usable heading, so the
            // flattened fallback direction decides which way is behind.
            var along = flat.Length > MinFlatSpeed ? flat.Normalized : new V3(fallbackDir.X, 0, fallbackDir.Z).Normalized;
            return target - along * back + V3.Up * up;
        }

        // The heading and pitch that look from from toward to; every angle in degrees, heading clockwise from
        // +z, pitch 0 at the horizontal and positive looking down, clamped to MaxLookPitch.
        public static void LookAt(V3 from, V3 to, out float yawDeg, out float pitchDeg)
        {
            var d = to - from;
            float flat = (float)Math.Sqrt(d.X * d.X + d.Z * d.Z);
            yawDeg = (float)(Math.Atan2(d.X, d.Z) * 180.0 / Math.PI);
            if (yawDeg < 0f) yawDeg += 360f;
            // The sign is flipped so a target below gives a positive pitch: d = (0, -1, 1) is -45°
            // from atan2 and 45° here, and straight down would be 90° and is clamped to 60.
            pitchDeg = -(float)(Math.Atan2(d.Y, flat) * 180.0 / Math.PI);
            pitchDeg = Math.Max(-MaxLookPitch, Math.Min(MaxLookPitch, pitchDeg));
        }
    }
}
