/*
 * Turns the raw inputs of a throw into numbers for the flight and putt code, with no state. Hold
 * time becomes Power or PuttPower, which LaunchSpeed curves with skill into a speed. Timing,
 * SweetWindow, OverholdTilt and Wobble read the same hold for release errors. TapIn and PuttPitch
 * give the short-game pitch, and Stability, MassFromWeight and SkillXp map item values.
 */
using System;

namespace ShieldGolf.Core
{
    /// Pure throw formulas: the release curve, the launch speed, the putt and tap-in arcs.
    public static class ThrowMath
    {
        /// Smallest fraction of a full swing: a throw at zero hold still goes a little way.
        public const float MinPower = 0.05f;

        /// The launch speed runs with power raised to this exponent.
        public const float PowerSpeedExponent = 0.6f;

        /// Game's Mathf.Clamp01.
        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

        /// Release formula: power 0..1 from hold length (MinPower at zero; full at fullSec).
        public static float Power(float holdSec, float fullSec)
        {
            // Hold time is clamped at the full hold, so overholding adds nothing, and fullSec at
            // or below zero counts as full power. A 1 s hold of a 2 s full gives 0.05 + 0.95 × 0.5
            // = 0.525.
            return MinPower + (1f - MinPower) * Clamp01(fullSec > 0f ? holdSec / fullSec : 1f);
        }

        /// The putt's maximum applied to the throw's own charge, so a putt
        /// still has a start and an end.
        public static float PuttPower(float holdSec, float fullSec, float maxPower)
        {
            return Clamp01(maxPower) * Power(holdSec, fullSec);
        }

        /// <summary>Tap-in: the pitch and speed of the short arc onto an aim point dFlat
        /// metres away and dy above the release (dy negative: below it).  The pitch comes
        /// from the geometry alone; while the line at that pitch passes less than 5 cm above
        /// the point, the pitch climbs five degrees at a time, up to 85.</summary>
        public static void TapIn(float dFlat, float dy, float minLoftDeg, float gravity,
            out float pitchDeg, out float speed)
        {
            // The distance is floored at 0.05 m so the angle and the speed formula stay finite
            // right at the point.
            dFlat = Math.Max(dFlat, MinPower);
            float sightDeg = (float)(Math.Atan2(dy, dFlat) * 180.0 / Math.PI);
            // The start pitch is the sight-line angle plus half the minimum loft, kept between
            // minLoftDeg and 80°.
            pitchDeg = Math.Min(80f, Math.Max(minLoftDeg, sightDeg + minLoftDeg / 2f));
            for (;;)
            {
                double pitchRad = pitchDeg * Math.PI / 180.0;
                double cos = Math.Cos(pitchRad);
                double above = dFlat * Math.Tan(pitchRad) - dy;
                if (above > 0.05 || pitchDeg >= 85.0f)
                {
                    // This is the projectile speed that puts the arc through the point, from y =
                    // x·tanθ − g·x²/(2v²cos²θ) with y = dy. For dFlat 4, dy 0, minLoft 10 and g
                    // 9.81, the pitch stays 10° and the speed is about 10.7 m/s. At 85° the height
                    // term is floored at 5 cm, and the loop always ends there.
                    speed = (float)Math.Sqrt(gravity * dFlat * dFlat
                        / (2.0 * cos * cos * Math.Max(above, 0.05)));
                    return;
                }
                pitchDeg = (float)Math.Min(85.0, pitchDeg + 5.0);
            }
        }

        /// <summary>Putt arc: the loft of the straight line from the release to the aim
        /// point, dx/dy/dz of it (straight up or down when the point is right above or
        /// below), plus the putter's offset degrees.</summary>
        public static float PuttPitch(float dx, float dy, float dz, float offsetDeg)
        {
            float flat = (float)Math.Sqrt(dx * dx + dz * dz);
            // Below 0.1 mm of flat distance the angle becomes ±90°, and a dy of zero counts as up.
            double line = flat < 0.0001f
                ? (dy >= 0f ? Math.PI / 2.0 : -Math.PI / 2.0)
                : Math.Atan2(dy, flat);
            return Loft((float)(line * 180.0 / Math.PI), offsetDeg);
        }

        /// Launch speed: the arm's speed scaled by power^PowerSpeedExponent and by the skill,
        /// from speedAtZeroSkill of it at no skill to all of it at full skill.
        public static float LaunchSpeed(float armSpeed, float power, float skill01, float speedAtZeroSkill)
        {
            // Power is clamped to 0..1 and curved, so 0.5 power gives about 0.66 of the arm speed.
            // Skill blends linearly from speedAtZeroSkill up to 1.
            return armSpeed * (float)Math.Pow(Clamp01(power), PowerSpeedExponent)
                * (speedAtZeroSkill + (1f - speedAtZeroSkill) * Clamp01(skill01));
        }

        /// The camera pitch's loft: the camera's own pitch plus the static degrees, clamped
        /// to ±90°.
        public static float Loft(float cameraPitchDeg, float offsetDeg)
        {
            return Math.Max(-90f, Math.Min(90f, cameraPitchDeg + offsetDeg));
        }

        /// The tilt clamped to ±maxDeg.
        public static float ClampTilt(float deg, float maxDeg)
        {
            return Math.Max(-maxDeg, Math.Min(maxDeg, deg));
        }

        /// <summary>Release timing as a named reading: `Early` before the full hold is
        /// reached, `Clean` from there for the sweet window, `Late` once the pull has
        /// overheld.</summary>
        public enum Release
        {
            Early,
            Clean,
            Late,
        }

        public static Release Timing(float holdSec, float fullSec, float windowSec)
        {
            // A hold of exactly fullSec and one of exactly fullSec + windowSec both read Clean.
            if (holdSec < fullSec) return Release.Early;
            return holdSec <= fullSec + windowSec ? Release.Clean : Release.Late;
        }

        /// Within this many seconds of the full hold is still clean; a skilled thrower's is longer.
        public static float SweetWindow(float skill01, float windowSec, float skillSec)
        {
            return windowSec + skillSec * Clamp01(skill01);
        }

        /// Overholding turns the disc — bigger past the window, capped, eased by the
        /// disc's stability and by how good the thrower is. Signed: negative forehand,
        /// positive backhand.
        public static float OverholdTilt(float holdSec, float fullSec, float windowSec,
            float skill01, float stability, bool forehand,
            float perSec, float maxDeg)
        {
            // Only time past the window counts. Stability +1 halves the tilt and −1 makes it 1.5
            // times, and full skill halves it again. For example, 0.5 s over at 20°/s with a 15°
            // cap gives 10° at stability 0 and no skill.
            float over = holdSec - fullSec - windowSec;
            if (over <= 0f) return 0f;
            float s = Math.Max(-1f, Math.Min(1f, stability));
            float deg = Math.Min(maxDeg, over * perSec) * (1f - 0.5f * s) * (1f - 0.5f * Clamp01(skill01));
            return forehand ? -deg : deg;
        }

        /// A random wobble at the release, direction free and strength falling with the
        /// thrower's skill.
        public static void Wobble(float skill01, float maxTiltDeg, float maxYawDeg,
            Func<float> rand01, out float tiltDeg, out float yawDeg)
        {
            float amp = 1f - Clamp01(skill01);
            // rand01 is drawn twice, tilt first. Each 0..1 draw maps to −max…+max scaled by the
            // missing skill, so full skill gives no wobble.
            tiltDeg = (rand01() * 2f - 1f) * maxTiltDeg * amp;
            yawDeg = (rand01() * 2f - 1f) * maxYawDeg * amp;
        }

        /// <summary>The disc's stability (−1 unstable … 0 neutral … +1 stable).  With a
        /// maxQuality of 3, (quality − 1) / 2 − 0.5 runs −0.5 → 0 → +0.5; minus wear.
        /// `durability01` is the disc's durability as a 0..1 fraction of max.</summary>
        public static float Stability(int quality, int maxQuality, float durability01, FlightConstants k)
        {
            // A maxQuality of 1 or less gives neutral, and quality above maxQuality is capped at
            // +1. Wear then subtracts WearStability times the lost durability fraction.
            float sc = maxQuality > 1 ? -0.5f + (quality - 1f) / (maxQuality - 1f) : 0f;
            sc = Math.Min(1f, sc);
            float s = sc - k.WearStability * (1f - Clamp01(durability01));
            return Math.Max(-1f, Math.Min(1f, s));
        }

        /// <summary>Mass from the item weight: 0.15 at weight 3 and below, 0.18 at 8 and
        /// above.</summary>
        public static float MassFromWeight(float weight)
        {
            // Weight 5.5 gives 0.15 + 0.03 × 0.5 = 0.165.
            return 0.15f + 0.03f * Clamp01((weight - 3f) / 5f);
        }

        /// Skill XP per throw (carry / metres-per-block; 0.5 floor).
        public static float SkillXp(float carry, float metresPerBlock)
        {
            // A metresPerBlock of zero or less falls back to the 0.5 floor.
            return Math.Max(0.5f, metresPerBlock > 0f ? carry / metresPerBlock : 0.5f);
        }
    }
}
