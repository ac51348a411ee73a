using System;

namespace ShieldGolf.Core
{
    /// <summary>Pure throw physics — power, aim curve, timing, stability, mass.</summary>
    public static class ThrowMath
    {
        public const float MinPower = 0.05f; // a feather-light tap still has to launch the shield
        public const float PowerSpeedExponent = 0.6f;

        static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }

        /// <summary>Hold clamped to [0.05 .. 1]. fullSec &lt;= 0 gives a full-power 1.0.</summary>
        public static float Power(float holdSec, float fullSec)
        {
            float t = fullSec > 0f ? holdSec / fullSec : 1f;
            // For example, a hold of 0.5 s with fullSec 1 gives 0.05 + 0.95 × 0.5 = 0.525.
            return MinPower + (1f - MinPower) * Clamp01(t);
        }

        /// <summary>A putt stroke: same hold curve, scaled by the clamped maximum putt power.</summary>
        public static float PuttPower(float holdSec, float fullSec, float maxPower)
        {
            return Clamp01(maxPower) * Power(holdSec, fullSec);
        }

        /// <summary>
        /// Launch pitch and speed for a chip. <paramref name="dy"/> is target height above the ball
        /// (0 for a flat put). The pitch is raised in 5° steps until the throw clears the target
        /// height, up to an 85° ceiling.
        /// </summary>
        public static void TapIn(float dFlat, float dy, float minLoftDeg, float gravity,
                                 out float pitchDeg, out float speed)
        {
            // The flat distance is floored at 0.05 (reusing MinPower) so a target directly under
            // the ball still gives a finite angle and a nonzero numerator.
            dFlat = Math.Max(dFlat, MinPower);
            float alpha = (float)(Math.Atan2(dy, dFlat) * 180.0 / Math.PI);
            // The start pitch is capped at 80° so the loop below always has at least one 5° step
            // before the 85° ceiling.
            pitchDeg = Math.Min(80f, Math.Max(minLoftDeg, alpha + minLoftDeg / 2f));
            while (true)
            {
                double th = pitchDeg * Math.PI / 180.0;
                double cos = Math.Cos(th);
                // This is the height the no-gravity line overshoots the target by. The projectile
                // equation y = x·tanθ − g·x²/(2v²cos²θ), solved for v at (dFlat, dy), gives the
                // speed below.
                double slack = dFlat * Math.Tan(th) - dy;
                // The loop always ends: each pass either exits or raises the pitch, and 85° forces
                // an exit.
                if (slack > 0.05 || pitchDeg >= 85f)
                {
                    // Slack is floored at 0.05 so a target still above the 85° line gets a finite,
                    // very fast throw instead of dividing by zero or taking the root of a
                    // negative.
                    speed = (float)Math.Sqrt(gravity * dFlat * dFlat / (2.0 * cos * cos * Math.Max(slack, 0.05)));
                    return;
                }
                pitchDeg = Math.Min(85f, pitchDeg + 5f);
            }
        }

        /// <summary>Putt pitch of the aim direction, with the per-club offset.</summary>
        public static float PuttPitch(float dx, float dy, float dz, float offsetDeg)
        {
            float hyp = (float)Math.Sqrt(dx * dx + dz * dz);
            // A purely vertical aim has no horizontal part, so it snaps to ±90° instead of calling
            // Atan2 on a near-zero length.
            float pitch = hyp < 0.0001f
                ? (dy >= 0f ? 90f : -90f)
                : (float)(Math.Atan2(dy, hyp) * 180.0 / Math.PI);
            return Loft(pitch, offsetDeg);
        }

        /// <summary>Net launch speed: arm speed × power curve × skill, with speed-at-zero-skill floor.</summary>
        public static float LaunchSpeed(float armSpeed, float power, float skill01, float speedAtZeroSkill)
        {
            // For example, power 0.5 gives 0.5^0.6 ≈ 0.66 of arm speed before the skill factor.
            return armSpeed * (float)Math.Pow(Clamp01(power), PowerSpeedExponent)
                 * (speedAtZeroSkill + (1f - speedAtZeroSkill) * Clamp01(skill01));
        }

        /// <summary>The committed flight pitch: the camera's aim pitch plus club loft, clamped to ±90°.</summary>
        public static float Loft(float cameraPitchDeg, float offsetDeg)
        {
            return Math.Max(-90f, Math.Min(90f, cameraPitchDeg + offsetDeg));
        }

        public static float ClampTilt(float deg, float maxDeg)
        {
            return Math.Max(-maxDeg, Math.Min(maxDeg, deg));
        }

        public enum Release { Early, Clean, Late }

        public static Release Timing(float holdSec, float fullSec, float windowSec)
        {
            // A hold of exactly fullSec already counts as Clean.
            if (holdSec < fullSec) return Release.Early;
            if (holdSec <= fullSec + windowSec) return Release.Clean;
            return Release.Late;
        }

        public static float SweetWindow(float skill01, float windowSec, float skillSec)
        {
            return windowSec + skillSec * Clamp01(skill01);
        }

        /// <summary>Overholding past full power bleeds tilt; a good stability shield and a high skill both resist it.</summary>
        public static float OverholdTilt(float holdSec, float fullSec, float windowSec, float skill01,
                                         float stability, bool forehand, float perSec, float maxDeg)
        {
            float dt = holdSec - fullSec - windowSec;
            if (dt <= 0f) return 0f;
            float s = Math.Max(-1f, Math.Min(1f, stability));
            // Stability 1 halves the tilt and −1 raises it to 1.5×. Full skill halves it again.
            float tilt = Math.Min(maxDeg, dt * perSec) * (1f - 0.5f * s) * (1f - 0.5f * Clamp01(skill01));
            return forehand ? -tilt : tilt;
        }

        /// <summary>
        /// Random release wobble in tilt and yaw, shrunk by skill.
        /// Randomness is injected so this stays pure and testable.
        /// </summary>
        public static void Wobble(float skill01, float maxTiltDeg, float maxYawDeg, Func<float> rand01,
                                  out float tiltDeg, out float yawDeg)
        {
            float w = 1f - Clamp01(skill01);
            // rand01 is called twice, tilt first and then yaw, so a scripted source must supply
            // values in that order.
            tiltDeg = (rand01() * 2f - 1f) * maxTiltDeg * w;
            yawDeg = (rand01() * 2f - 1f) * maxYawDeg * w;
        }

        public static float Stability(int quality, int maxQuality, float durability01, FlightConstants k)
        {
            // Quality 1 maps to −0.5 and maxQuality to 0.5. For example, 3 of 4 gives ≈ 0.17.
            // Quality above the max is capped at 1.
            float q = maxQuality > 1 ? -0.5f + (quality - 1) / (float)(maxQuality - 1) : 0f;
            if (q > 1f) q = 1f;
            float s = q - k.WearStability * (1f - Clamp01(durability01));
            return Math.Max(-1f, Math.Min(1f, s));
        }

        /// <summary>Shield weight mapped to a flight mass: a heavier shield is a bit heavier in flight.</summary>
        public static float MassFromWeight(float weight)
        {
            // Weight 3 or less gives 0.15, and 8 or more gives 0.18. For example, 5.5 gives 0.165.
            return 0.15f + 0.03f * Clamp01((weight - 3f) / 5f);
        }

        /// <summary>Skill XP scales with carry distance; a short throw still pays a floor of 0.5.</summary>
        public static float SkillXp(float carry, float metresPerBlock)
        {
            // A metresPerBlock of zero or less always pays the 0.5 floor.
            return Math.Max(0.5f, metresPerBlock > 0f ? carry / metresPerBlock : 0.5f);
        }
    }
}
