namespace ShieldGolf.Core
{
    // One throw as the model flies it: speed in m/s, angles in degrees, the release height above
    // the origin, the disc's stability and mass, and the wind.
    public struct Launch
    {
        public float Speed, YawDeg, PitchDeg, TiltDeg, NoseDeg, ReleaseHeight;
        public float Stability, Mass;
        public bool Forehand;
        // Blocking 0-1; null counts as full skill.
        public float? Skill;
        // The putter's share of the spin; null is full spin.
        public float? SpinFactor;
        public V3 Wind;
    }

    // The disc in flight: its mass in kg (0 takes the standard Mass), its stability and its
    // signed spin in rad/s.
    public struct DiscBody
    {
        public float Mass, Stability, Spin;
    }

    // Where a simulated flight ended: carry and lateral on the ground, the highest point, the
    // farthest drift toward +X, and the tilt, velocity and time at the end. Terminated is false
    // when the time ran out in the air.
    public struct FlightResult
    {
        public float Carry, Lateral, MaxHeight, MaxLateral, EndTiltDeg, Time;
        public V3 EndVelocity;
        public bool Terminated;
    }

    public static class FlightModel
    {
        /// <summary>
        /// Also used by FlightGuard to cancel the difference from the world's gravity.
        /// </summary>
        public const float Gravity = 9.81f;
        public const float AirDensity = 1.225f;
        /// <summary>
        /// Metres; a class without its own diameter flies at this size.
        /// </summary>
        public const float Diameter = 0.211f;
        public const float Mass = 0.175f;
        const float MaxTime = 30f;
        /// <summary>
        /// About 80 degrees, so the disc never rolls fully onto its edge or past it.
        /// </summary>
        const float MaxTiltRad = 1.4f;

        // The class's diameter in metres, or the standard disc's when the class
        // sets none.
        public static float Dia(DiscClass d) { return (d != null && d.Diameter > 0f) ? d.Diameter : Diameter; }
        static float Area(float dia) { return (float)(System.Math.PI * dia * dia / 4.0); }
        // Spin inertia of the disc about its axis.
        static float SpinInertia(float mass, float dia) { return 0.67f * mass * (dia / 2f) * (dia / 2f); }

        const float Lift0 = 0.11f;    // lift at 0 angle of attack at glide 0

        const float LiftSlope = 2.64f;   // lift per radian at glide 0

        public static float Rad(float deg) { return deg * 3.1415927f / 180f; }

        // Signed spin in rad/s, positive for a backhand: twice the advance ratio
        // times the launch speed over the diameter, scaled toward SpinAtZeroSkill
        // at low skill.
        public static float Spin(float launchSpeed, float skill01, bool forehand,
            FlightConstants k, float diameter = 0f)
        {
            var skill = System.Math.Max(0f, System.Math.Min(1f, skill01));
            // Example: advance ratio 0.5, full skill, 25 m/s, 0.211 m gives 25 / 0.211, about 118
            // rad/s; at skill 0 it is 0.88 of that.
            var spin = 2f * k.AdvanceRatio * (k.SpinAtZeroSkill + (1f - k.SpinAtZeroSkill) * skill)
                * launchSpeed / (diameter > 0f ? diameter : Diameter);
            return forehand ? -spin : spin;
        }

        // The launch's spin with its putter scaling (Launch.SpinFactor).
        public static float LaunchSpin(Launch l, FlightConstants k, DiscClass d = null)
        {
            // A launch without a skill counts as full skill; without a spin factor it gets full
            // spin.
            return Spin(l.Speed, l.Skill ?? 1f, l.Forehand, k, Dia(d)) * (l.SpinFactor ?? 1f);
        }

        // The pitch attitude: noseDeg > 0 pitches nose-up (loft), noseDeg < 0
        // pitches the nose down.
        public static float Attitude(float pitchDeg, float noseDeg, FlightConstants k)
        {
            return Rad(pitchDeg - k.NoseDownDeg + noseDeg);
        }

        // Pitching moment per radian of angle of attack, growing with the class's speed.
        public static float MomentSlope(DiscClass d, FlightConstants k)
        {
            // The floor of 0.1 keeps a very slow or negative-speed class from losing its fade or
            // flipping its sign.
            return k.MomentAoa * System.Math.Max(0.1f, 0.13f + 0.079f * d.Speed);
        }

        // The disc's lift axis: the attitude pitches it about the held frame
        // direction, less the descent easing, and the tilt rolls it sideways.
        public static V3 DiscNormal(V3 u, float tiltRad, float attitudeRad, V3 line, FlightConstants k)
        {
            // The nose is held against the capped frame, not the raw heading, so after a long fade
            // the disc's attitude stops swinging with the path.
            var frame = Frame(new V3(u.X, 0f, u.Z), line, k);
            var right = V3.Cross(V3.Up, frame);
            // Path angle in degrees from the velocity's vertical part; clamped because rounding
            // can take |u.Y| just past 1.
            var pathDeg = (float)(System.Math.Asin(System.Math.Max(-1f, System.Math.Min(1f, u.Y))) * 180.0 / System.Math.PI);
            attitudeRad *= DescentHold(pathDeg, k);
            var pitched = V3.Up * (float)System.Math.Cos(attitudeRad) - frame * (float)System.Math.Sin(attitudeRad);
            return pitched * (float)System.Math.Cos(tiltRad) + right * (float)System.Math.Sin(tiltRad);
        }

        // The tilt about the current heading: the angle whose sine is the
        // normal's side component.
        public static float HeadingTilt(V3 vel, float tiltRad, float attitudeRad, V3 line, FlightConstants k)
        {
            if (vel.Length < 0.01f) return tiltRad;
            var u = vel / vel.Length;
            var heading = new V3(u.X, 0f, u.Z);
            if (heading.Length < 0.0001f) return tiltRad;
            var right = V3.Cross(V3.Up, heading.Normalized);
            var normal = DiscNormal(u, tiltRad, attitudeRad, line, k);
            return (float)System.Math.Asin(System.Math.Max(-1f, System.Math.Min(1f, V3.Dot(normal, right))));
        }

        // The horizontal direction the disc's tilt and nose are held against: the
        // current heading while it stays within MaxFrameTurnDeg of the launch line,
        // otherwise the line turned by that cap toward the heading.
        public static V3 Frame(V3 heading, V3 line, FlightConstants k)
        {
            var hf = new V3(heading.X, 0f, heading.Z);
            var lf = new V3(line.X, 0f, line.Z);
            // A straight-up or straight-down flight has no heading and borrows the launch line;
            // with neither it falls back to +Z.
            if (hf.Length < 0.0001f) hf = lf;
            if (hf.Length < 0.0001f) return new V3(0f, 0f, 1f);
            hf = hf.Normalized;
            if (lf.Length < 0.0001f) return hf;
            lf = lf.Normalized;
            var cap = Rad(k.MaxFrameTurnDeg);
            var right = V3.Cross(V3.Up, lf);
            // Signed turn of the heading from the line, positive toward the right.
            var turn = (float)System.Math.Atan2(V3.Dot(hf, right), V3.Dot(hf, lf));
            if (System.Math.Abs(turn) <= cap) return hf;
            var a = System.Math.Sign(turn) * cap;
            return (lf * (float)System.Math.Cos(a) + right * (float)System.Math.Sin(a)).Normalized;
        }

        // How much of the held attitude DiscNormal keeps: 1 below the ease, ramping
        // linearly to 0 once the descent is level, as degrees below level.
        public static float DescentHold(float pathDeg, FlightConstants k)
        {
            var start = k.DescentEaseStartDeg;
            var level = k.DescentLevelDeg;
            // A non-increasing range turns easing off, as do climbs and shallow descents.
            if (level <= start || -pathDeg <= start) return 1f;
            if (-pathDeg >= level) return 0f;
            // Example: start 20, level 60, 40 degrees down gives 1 - 20/40 = 0.5.
            return 1f - (-pathDeg - start) / (level - start);
        }

        // Lift, drag and moment coefficients at an angle of attack: linear below
        // the stall, and past it lift held to 45 degrees then falling off as
        // sin(2a), drag climbing toward 1.9 for a flat-on disc.
        public static void Coefficients(DiscClass d, float stability, float aoa, FlightConstants k, out float cl, out float cd, out float cm)
        {
            var glide = 0.7f + 0.06f * d.Glide;
            var lift0 = Lift0 * glide * k.LiftScale;
            var liftSlope = LiftSlope * glide * k.LiftScale;
            // Floored at 0.02 so a very fast class never gets zero or negative drag.
            var drag0 = System.Math.Max(0.02f, k.Drag0 - k.DragPerSpeed * d.Speed);
            var stall = Rad(k.StallDeg);
            var abs = System.Math.Abs(aoa);
            var sign = System.Math.Sign(aoa);
            if (abs <= stall)
            {
                cl = lift0 + liftSlope * aoa;
                cd = drag0 + k.DragAoa * aoa * aoa;
            }
            else
            {
                // Past the stall lift stays at its stalled value to 45 degrees, then falls as
                // sin(2a) to zero flat-on at 90.
                var clStall = lift0 + liftSlope * stall * sign;
                cl = abs <= System.Math.PI / 4.0 ? clStall
                    : clStall * (float)System.Math.Sin(2f * abs);
                var dStall = drag0 + k.DragAoa * stall * stall;
                // Drag rises from its stall value to 1.9 at 90 degrees, continuous at the stall.
                cd = dStall + (1.9f - dStall) * (float)((System.Math.Sin(abs) - System.Math.Sin(stall))
                    / (1.0 - System.Math.Sin(stall)));
            }
            var slope = MomentSlope(d, k);
            // Past the stall the moment falls linearly from its stall value to zero at 90 degrees.
            var stallM = abs <= stall ? slope * aoa
                : sign * slope * stall * System.Math.Max(0f, 1f - (abs - stall) / (1.5707964f - stall));
            // A positive turn, fade or stability raises the moment, which makes the disc roll
            // toward fade.
            cm = -0.016f + 0.0025f * d.Turn + 0.0015f * d.Fade + k.StabilityMoment * stability + stallM;
        }

        // Aerodynamic acceleration, and the roll rate the pitching moment gives
        // a spinning disc.
        public static V3 AeroAccel(V3 vel, DiscClass d, DiscBody body, float tiltRad, float attitudeRad, V3 wind, FlightConstants k, out float tiltRate, V3 line)
        {
            tiltRate = 0f;
            var rel = vel - wind;
            var speed = rel.Length;
            if (speed < 0.01f) return V3.Zero;
            var u = rel / speed;
            var normal = DiscNormal(u, tiltRad, attitudeRad, line, k);
            var cosA = V3.Dot(normal, u);
            // Angle of attack is positive when the airflow meets the underside of the disc.
            var alpha = (float)System.Math.Asin(System.Math.Max(-1f, System.Math.Min(1f, -cosA)));
            float cl, cd, cm;
            Coefficients(d, body.Stability, alpha, k, out cl, out cd, out cm);
            // Lift acts along the normal with its part along the airflow removed.
            var lateral = (normal - u * cosA).Normalized;
            var q = 0.5f * AirDensity * speed * speed;
            var mass = body.Mass > 0f ? body.Mass : Mass;
            var dia = Dia(d);
            var area = Area(dia);
            var liftDrag = q * area / mass;
            // Without spin there is no gyroscopic roll; the check also avoids dividing by zero.
            if (System.Math.Abs(body.Spin) > 0.01f)
                tiltRate = -(q * area * dia * cm) / (SpinInertia(mass, dia) * body.Spin);
            return lateral * (liftDrag * cl) - u * (liftDrag * cd);
        }

        // The spin in degrees per second for display, clamped to keep it readable.
        public static float VisualSpinDegPerSec(float spin)
        {
            // 1260 deg/s is 3.5 turns a second.
            var deg = spin * 180f / 3.1415927f;
            return System.Math.Max(-1260f, System.Math.Min(1260f, deg));
        }

        // The roll ramp: 0 at release, 1 once RollRampSec has passed, eased in
        // with a smoothstep.
        public static float RollRamp(float t, FlightConstants k)
        {
            if (k.RollRampSec <= 0f) return 1f;
            var x = System.Math.Max(0f, System.Math.Min(1f, t / k.RollRampSec));
            // Example: halfway through the ramp gives 0.5; a quarter of the way gives 0.156.
            return x * x * (3f - 2f * x);
        }

        // The launch speed at which a flat throw at pitchDeg comes down through
        // height dy at horizontal distance dFlat: up to four passes, each scaling
        // the speed by sqrt(dFlat / distance reached).
        public static float TapInSpeed(DiscClass d, float mass, float stability, float skill01, float spinFactor,
            float dFlat, float dy, float pitchDeg, float speed, FlightConstants k)
        {
            var att = Attitude(pitchDeg, 0f, k);
            for (var guard = 0; guard < 4; guard++)
            {
                var b = new DiscBody { Mass = mass, Stability = stability,
                    Spin = Spin(speed, skill01, false, k, Dia(d)) * spinFactor };
                var p = Rad(pitchDeg);
                var vel = new V3((float)System.Math.Cos(p) * speed, (float)System.Math.Sin(p) * speed, 0f);
                var pos = V3.Zero;
                var line = new V3(1f, 0f, 0f);
                var dx = -1f;
                var lastY = 0f;
                const float dt = 0.005f;
                for (var t = 0f; t < 5f; t += dt)
                {
                    float tiltRate;
                    var a = AeroAccel(vel, d, b, 0f, att, V3.Zero, k, out tiltRate, line) + new V3(0f, -Gravity, 0f);
                    vel = vel + a * dt; lastY = pos.Y; pos = pos + vel * dt;
                    // Counted only on the way down, as the path crosses the target height dy.
                    if (vel.Y < 0f && lastY > dy && pos.Y <= dy) { dx = pos.X; break; }
                }
                // No crossing found within 5 s: the speed is returned as it stands.
                if (dx <= 0.01f) return speed;
                // Example: reaching 4 m against a 3 m target scales speed by sqrt(0.75), about
                // 0.87.
                speed *= (float)System.Math.Sqrt(dFlat / dx);
            }
            return speed;
        }

        // The disc's tilt after flying the given seconds, or on landing if sooner.
        public static float TiltAfter(DiscClass d, Launch l, FlightConstants k, float seconds)
        {
            return Simulate(d, l, k, 0.005f, seconds).EndTiltDeg;
        }

        public static float ClampTilt(float tiltRad) { return System.Math.Max(-MaxTiltRad, System.Math.Min(MaxTiltRad, tiltRad)); }

        // The launch direction from yaw and pitch, times the launch speed.
        public static V3 LaunchVelocity(Launch l)
        {
            var yaw = l.YawDeg * System.Math.PI / 180.0;
            var pitch = l.PitchDeg * System.Math.PI / 180.0;
            return new V3((float)(System.Math.Sin(yaw) * System.Math.Cos(pitch)), (float)System.Math.Sin(pitch), (float)(System.Math.Cos(yaw) * System.Math.Cos(pitch))) * l.Speed;
        }

        // Steps the flight from the release height until the disc reaches the
        // ground or maxTime passes.
        public static FlightResult Simulate(DiscClass d, Launch l, FlightConstants k,
            float dt = 0.005f, float maxTime = MaxTime)
        {
            var pos = new V3(0f, l.ReleaseHeight, 0f);
            var vel = LaunchVelocity(l);
            var line = new V3(vel.X, 0f, vel.Z);
            var tilt = Rad(l.TiltDeg);
            var attitude = Attitude(l.PitchDeg, l.NoseDeg, k);
            var body = new DiscBody { Mass = l.Mass, Stability = l.Stability, Spin = LaunchSpin(l, k, d) };
            var r = new FlightResult { MaxHeight = l.ReleaseHeight };
            var t = 0f;
            while (t < maxTime)
            {
                float tiltRate;
                var accel = AeroAccel(vel, d, body, tilt, attitude, l.Wind, k, out tiltRate, line) + new V3(0f, -Gravity, 0f);
                // Roll builds in over RollRampSec and is clamped to MaxTiltRad each step.
                tilt = ClampTilt(tilt + tiltRate * RollRamp(t, k) * dt);
                // Semi-implicit Euler: velocity first, then position from the new velocity.
                vel = vel + accel * dt;
                pos = pos + vel * dt;
                t += dt;
                // Only deviation toward +X is recorded; a flight curving the other way leaves
                // MaxLateral at 0.
                if (pos.X > r.MaxLateral) r.MaxLateral = pos.X;
                if (pos.Y > r.MaxHeight) r.MaxHeight = pos.Y;
                // Stops on the first step at or below the ground; Terminated stays false when
                // maxTime runs out in the air.
                if (pos.Y <= 0f) { r.Terminated = true; break; }
            }
            // Carry is the horizontal distance from the release point.
            r.Carry = (float)System.Math.Sqrt(pos.X * pos.X + pos.Z * pos.Z);
            r.Lateral = pos.X;
            r.EndTiltDeg = tilt * 180f / 3.1415927f;
            r.EndVelocity = vel;
            r.Time = t;
            return r;
        }
    }
}
