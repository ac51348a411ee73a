using System;

namespace ShieldGolf.Core
{
    /// <summary>
    /// The swing's pose at release, packed into one number.
    ///
    /// Bit 0 is the armed flag, bit 1 forehand, bit 2 putt; then tilt and nose
    /// as signed fields in TiltStep and NoseStep units, windup in
    /// WindupSteps, and yaw in whole degrees 0–359. An unarmed pose encodes
    /// as 0.
    /// </summary>
    public struct AimPose
    {
        public bool Armed;
        public bool Forehand;
        public bool Putt;
        public float TiltDeg;
        public float NoseDeg;
        public float Windup;
        public float YawDeg;

        // 3 flag bits + 8 + 8 + 6 + 9 = 34 bits.
        private const int TiltBits = 8;
        private const int NoseBits = 8;
        private const int WindupBits = 6;
        private const int YawBits = 9;

        private const float TiltStep = 0.5f;
        private const float NoseStep = 0.25f;
        private const int WindupSteps = 63;

        public long Encode()
        {
            if (!Armed)
            {
                return 0L;
            }
            // Bit 0 set is what tells an armed pose from the unarmed encoding 0.
            long b = 1;                                       // bit 0: armed
            if (Forehand) b |= 2L;                            // bit 1
            if (Putt) b |= 4L;                                // bit 2
            int o = 3;
            // Each field is shifted to its offset. Tilt sits at bits 3–10, nose at 11–18, windup
            // at 19–24 and yaw at 25–33.
            b |= Field(TiltDeg / TiltStep, TiltBits) << o;    o += TiltBits;
            b |= Field(NoseDeg / NoseStep, NoseBits) << o;    o += NoseBits;
            // Windup is clamped to 0–1 and quantised to 0–63, so 0.5 becomes 32.
            b |= (long)(System.Math.Round(Clamp01(Windup) * WindupSteps)) << o; o += WindupBits;
            // In C#, % keeps the sign, so -90 becomes -90 here and then 270 below.
            float yaw = YawDeg % 360f;
            if (yaw < 0f)
            {
                yaw += 360f;
            }
            // Rounding can reach 360 (359.6 rounds to 360), and the % 360 folds that back to 0.
            b |= ((long)(System.Math.Round(yaw)) % 360L) << o;
            return b;
        }

        public static AimPose Decode(long v)
        {
            var p = new AimPose();
            // An unarmed value decodes to the default pose, with every other field at zero or
            // false.
            if ((v & 1) == 0)
            {
                return p;
            }
            p.Armed = true;
            p.Forehand = (v & 2) != 0;
            p.Putt = (v & 4) != 0;
            int o = 3;
            p.TiltDeg = Unfield(v >> o, TiltBits) * TiltStep;
            o += TiltBits;
            p.NoseDeg = Unfield(v >> o, NoseBits) * NoseStep;
            o += NoseBits;
            p.Windup = ((v >> o) & ((1L << WindupBits) - 1)) / (float)WindupSteps;
            o += WindupBits;
            // Yaw decodes in whole degrees, so any fraction is lost on the round trip.
            p.YawDeg = (float)((v >> o) & ((1L << YawBits) - 1));
            return p;
        }

        // Two's-complement field, clamped so |x| fits in bits-1 bits.
        private static long Field(float x, int bits)
        {
            // With 8 bits the limit is 127. That caps tilt at ±63.5° and nose at ±31.75°.
            long lim = (1L << (bits - 1)) - 1;
            long r = (long)System.Math.Round(x);
            if (r > lim) r = lim;
            if (r < -lim) r = -lim;
            // The mask keeps the two's-complement low bits: tilt -10° becomes -20 steps, stored as
            // 236.
            return r & ((1L << bits) - 1);
        }

        private static int Unfield(long v, int bits)
        {
            int u = (int)(v & ((1L << bits) - 1));
            // Values at or above half the range are negative: 236 gives 236 - 256 = -20, which is
            // -10° of tilt.
            return u < (1 << (bits - 1)) ? u : u - (1 << bits);
        }

        private static float Clamp01(float x)
        {
            return x < 0f ? 0f : (x > 1f ? 1f : x);
        }
    }
}
