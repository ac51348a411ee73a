/*
 * Packs the aim shown on the shield into one long and back: flags in the low three bits, then tilt
 * in half-degree steps, nose in quarter-degree steps, wind-up in 63 steps and yaw in whole
 * degrees, 34 bits in all. Encode and Decode must walk the fields in the same order and widths.
 */
using System;

namespace ShieldGolf.Core
{
    // The aim the shield shows on the holding hand, packed into one long: bit 0 armed, bit 1 forehand, bit 2 putt,
    // then tilt, nose angle, wind-up and the carry yaw.
    public struct AimPose
    {
        public bool Armed;
        public bool Forehand, Putt;
        public float TiltDeg, NoseDeg;
        public float Windup;
        public float YawDeg;

        const int TiltBits = 8, NoseBits = 8, WindupBits = 6, YawBits = 9;
        const float TiltStep = 0.5f, NoseStep = 0.25f;
        /// <summary>
        /// 63 is the largest value six bits hold, so a full wind-up encodes as all ones.
        /// </summary>
        const int WindupSteps = (1 << WindupBits) - 1;

        public long Encode()
        {
            if (!Armed) return 0;
            long v = 1;  // bit 0: armed, so the whole thing reads 0 when there is nothing to show
            if (Forehand) v |= 1L << 1;
            if (Putt) v |= 1L << 2;
            int shift = 3;
            // Tilt -10° is -20 steps, stored as 236 in eight bits, and Unfield turns 236 back into
            // -20; saturating at ±127 steps caps tilt at ±63.5° and nose at ±31.75°.
            v |= Field(TiltDeg / TiltStep, TiltBits) << shift; shift += TiltBits;
            v |= Field(NoseDeg / NoseStep, NoseBits) << shift; shift += NoseBits;
            v |= (long)Math.Round(Clamp01(Windup) * WindupSteps) << shift; shift += WindupBits;
            float yaw = YawDeg % 360f;
            if (yaw < 0) yaw += 360f;
            // Rounding can turn 359.6 into 360, which the modulo folds back to 0; a yaw of -30°
            // arrives here as 330.
            v |= ((long)Math.Round(yaw) % 360L) << shift;
            return v;
        }

        public static AimPose Decode(long v)
        {
            var pose = new AimPose();
            // An unarmed code yields a default pose: unarmed, flat, no wind-up, yaw 0.
            if ((v & 1) == 0) return pose;
            pose.Armed = true;
            pose.Forehand = (v & (1L << 1)) != 0;
            pose.Putt = (v & (1L << 2)) != 0;
            int shift = 3;
            pose.TiltDeg = Unfield(v >> shift, TiltBits) * TiltStep; shift += TiltBits;
            pose.NoseDeg = Unfield(v >> shift, NoseBits) * NoseStep; shift += NoseBits;
            pose.Windup = (int)((v >> shift) & WindupSteps) / (float)WindupSteps; shift += WindupBits;
            // 0x1FF keeps nine bits, enough for 0 to 359.
            pose.YawDeg = (int)((v >> shift) & 0x1FF);
            return pose;
        }

        // Signed value into bits wide bits, saturating at what still fits: tilt and nose angles have signs.
        static long Field(float x, int bits)
        {
            long limit = (1L << (bits - 1)) - 1;
            long n = (long)Math.Round(x);
            if (n > limit) n = limit;
            if (n < -limit) n = -limit;
            return n & ((1L << bits) - 1);
        }

        static int Unfield(long v, int bits)
        {
            int n = (int)(v & ((1L << bits) - 1));
            return n < (1 << (bits - 1)) ? n : n - (1 << bits);
        }

        static float Clamp01(float x) { return x < 0f ? 0f : (x > 1f ? 1f : x); }
    }
}
