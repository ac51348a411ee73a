/*
 * Builds the named list of test throws and the helpers that run them through the flight code.
 * Cases turns each class line of the default table into three power and blocking cases. It then
 * adds hand-picked throws, the wind cases and the landing cases, all made by Case. Trace seeds a
 * state from a Launch and hands it to TraceFrom, which steps the shared aero model. At and Compare
 * line a measured path up against such a trace, while FlatLanding and Roll reuse the landing code
 * for a single outcome or a roll-out.
 */
namespace ShieldGolf.Core
{
    // What stands in a test throw's lane: nothing, a wall 20° off the lane, or a wall across it.
    public enum Obstacle { None, Glance, Wall }

    // One named test throw: the class (and, if given, the shield), power, blocking, the aim, the
    // shield's quality and durability, the wind, what stands in the lane, whether it lands in water
    // and the contact it is built to end in (None when it is built for none).
    public sealed class TestCase
    {
        public string Name, Class, Shield;
        public float Power;
        public int Blocking;
        public float LoftDeg, TiltDeg, NoseDeg;
        public bool Forehand, Putt;
        public int Quality;
        public float Durability01;
        public V3 Wind;
        public Obstacle Obstacle;
        public bool Water;
        public ContactKind Expect;
    }

    // One point of a path: seconds since release, position and tilt in degrees.
    public struct FlightSample
    {
        public float T;
        public V3 Pos;
        public float TiltDeg;
    }

    // The state TraceFrom starts from: position, velocity, tilt and attitude in radians, the time,
    // and the launch line (null takes the start's flat velocity).
    public struct TraceStart
    {
        public V3 Pos, Vel;
        public float Tilt, Attitude, T;
        public V3? Line;
    }

    // A roll-out on flat ground: the displacement from the landing point, the path length and the
    // seconds it took.
    public struct RollOut
    {
        public V3 End;
        public float Distance, Time;
    }

    // A measured path against a simulated one: the largest and the RMS distance between them, and
    // where, how far right and when the simulation crossed the landing height (NaN if never).
    public struct FlightComparison
    {
        public float MaxDeviation, RmsDeviation;
        public float SimCarry, SimLateral, SimTime;
    }

    // The matrix of test throws as plain data, plus helpers that replay a throw through the
    // flight code and compare a measured path with a simulated one.
    //
    // Every case is named so that a failure reads as a name, not as case 137 of a
    // numbered list.
    public static class TestPlan
    {
        public const float ObstacleDistance = 12f;

        /// <summary>
        /// Default loft by class: 10° for "putter", 6° for "driver", and 8° for any other string,
        /// mid included.
        /// </summary>
        public static float BestLoft(string cls)
        {
            return cls == "putter" ? 10f : (cls == "driver" ? 6f : 8f);
        }

        /// <summary>
        /// Every optional argument is the neutral setting, so a case states only what it changes. A
        /// null loft becomes the class's BestLoft, and Shield stays null unless given.
        /// </summary>
        private static TestCase Case(string name, string cls, float power = 1f, int blocking = 100,
            float? loft = null, float tilt = 0f, float nose = 0f, bool forehand = false,
            bool putt = false, int quality = 2, float durability = 1f, V3 wind = default(V3),
            Obstacle obstacle = Obstacle.None, bool water = false,
            ContactKind expect = ContactKind.None, string shield = null)
        {
            return new TestCase
            {
                Name = name, Class = cls, Shield = shield, Power = power, Blocking = blocking,
                LoftDeg = loft ?? BestLoft(cls), TiltDeg = tilt, NoseDeg = nose,
                Forehand = forehand, Putt = putt, Quality = quality, Durability01 = durability,
                Wind = wind, Obstacle = obstacle, Water = water, Expect = expect,
            };
        }

        public static System.Collections.Generic.List<TestCase> Cases()
        {
            var cases = new System.Collections.Generic.List<TestCase>();
            // Each table line is parsed for its names. Every name gets a full-power case at
            // blocking 100, one at blocking 0 and a half-power one, labelled with the line's key
            // and the name.
            foreach (var kv in DefaultTable.Lines)
            {
                string[] names;
                ClassTable.ParseLine(kv.Key, kv.Value, out names);
                foreach (string shield in names)
                {
                    string tag = kv.Key;
                    string label = tag + " " + shield;
                    cases.Add(Case(label + " full B100", tag, 1f, 100, null, 0f, 0f, false, false, 2, 1f, default(V3), Obstacle.None, false, ContactKind.None, shield));
                    cases.Add(Case(label + " full B0",   tag, 1f, 0, null, 0f, 0f, false, false, 2, 1f, default(V3), Obstacle.None, false, ContactKind.None, shield));
                    cases.Add(Case(label + " half B100", tag, 0.5f, 100, null, 0f, 0f, false, false, 2, 1f, default(V3), Obstacle.None, false, ContactKind.None, shield));
                }
            }
            cases.Add(Case("driver tap", "driver", 0.05f));
            // A fresh settings object supplies the putt defaults, so the putt cases follow
            // whatever PuttLoftOffsetDeg and PuttMaxPower are set to. Their loft is one degree
            // under that offset.
            var ds = new DiscInputSettings();
            cases.Add(Case("putter push putt 10 m", "putter", 0.165f, 100, ds.PuttLoftOffsetDeg - 1f, 0f, 0f, false, true));
            cases.Add(Case("putter push putt full", "putter", ds.PuttMaxPower, 100, ds.PuttLoftOffsetDeg - 1f, 0f, 0f, false, true));
            cases.Add(Case("mid hyzer -20",   "mid", 1f, 100, null, -20f));
            cases.Add(Case("mid anhyzer +20", "mid", 1f, 100, null,  20f));
            cases.Add(Case("mid nose +10",    "mid", 1f, 100, null, 0f, 10f));
            cases.Add(Case("mid nose -10",    "mid", 1f, 100, null, 0f, -10f));
            cases.Add(Case("driver forehand",   "driver", 1f, 100, null, 0f, 0f, true));
            cases.Add(Case("driver quality 1",  "driver", 1f, 100, null, 0f, 0f, false, false, 1));
            cases.Add(Case("driver quality 3",  "driver", 1f, 100, null, 0f, 0f, false, false, 3));
            // The only case outside the landing list with an expected contact: at 20° loft the
            // driver is expected to reach Ground.
            cases.Add(Case("driver loft 20",    "driver", 1f, 100, 20f, 0f, 0f, false, false, 2, 1f, default(V3), Obstacle.None, false, ContactKind.Ground));
            cases.AddRange(WindCases());
            cases.AddRange(LandingCases());
            return cases;
        }

        /// <summary>
        /// Each wind is 4.5 along one axis. Negative Z is named the headwind and positive Z the
        /// tailwind, so the throw is read as heading along +Z. Positive X blows to the right and
        /// negative X to the left.
        /// </summary>
        public static System.Collections.Generic.List<TestCase> WindCases()
        {
            var cases = new System.Collections.Generic.List<TestCase>();
            cases.Add(Case("driver headwind 4.5", "driver", 1f, 100, null, 0f, 0f, false, false, 2, 1f, wind: new V3(0f, 0f, -4.5f)));
            cases.Add(Case("driver tailwind 4.5", "driver", 1f, 100, null, 0f, 0f, false, false, 2, 1f, wind: new V3(0f, 0f, 4.5f)));
            cases.Add(Case("driver wind to the right 4.5", "driver", 1f, 100, null, 0f, 0f, false, false, 2, 1f, wind: new V3(4.5f, 0f, 0f)));
            cases.Add(Case("driver wind to the left 4.5", "driver", 1f, 100, null, 0f, 0f, false, false, 2, 1f, wind: new V3(-4.5f, 0f, 0f)));
            cases.Add(Case("putter wind to the right 3", "putter", 1f, 100, null, 0f, 0f, false, false, 2, 1f, wind: new V3(3f, 0f, 0f)));
            return cases;
        }

        /// <summary>
        /// Throws built to end in one kind of contact. Loft 0 gives the skips, and high tilt with
        /// the nose down and half durability gives the rollers. An Obstacle sets up the wall glance
        /// and the hit, and Water the splash.
        /// </summary>
        public static System.Collections.Generic.List<TestCase> LandingCases()
        {
            var cases = new System.Collections.Generic.List<TestCase>();
            cases.Add(Case("mid skip loft 0", "mid", 1f, 100, 0f, 0f, 0f, false, false, 2, 1f, default(V3), Obstacle.None, false, ContactKind.Skip));
            cases.Add(Case("putter skip half loft 0", "putter", 0.5f, 100, 0f, 0f, 0f, false, false, 2, 1f, default(V3), Obstacle.None, false, ContactKind.Skip));
            cases.Add(Case("driver anhyzer skip", "driver", 1f, 100, 10f, 35f, -10f, false, false, 1, 1f, default(V3), Obstacle.None, false, ContactKind.Skip));
            cases.Add(Case("driver roller", "driver", 1f, 100, 8f, 45f, -10f, false, false, 1, 0.5f, default(V3), Obstacle.None, false, ContactKind.Roll));
            cases.Add(Case("mid forehand roller", "mid", 1f, 100, 14f, -45f, -10f, true, false, 1, 0.5f, default(V3), Obstacle.None, false, ContactKind.Roll));
            cases.Add(Case("putter glance off a wall", "putter", 1f, 100, 0f, 0f, 0f, false, false, 2, 1f, default(V3), Obstacle.Glance, false, ContactKind.Glance));
            cases.Add(Case("putter into a wall", "putter", 1f, 100, 0f, 0f, 0f, false, false, 2, 1f, default(V3), Obstacle.Wall, false, ContactKind.Hit));
            cases.Add(Case("putter into water", "putter", 0.5f, 100, null, 0f, 0f, false, false, 2, 1f, default(V3), Obstacle.None, true, ContactKind.Water));
            return cases;
        }

        // Flat open ground: the kind Landing.Outcome gives at the end of the simulated
        // flight, at the launch spin.
        public static LandingKind FlatLanding(DiscClass d, Launch l, FlightConstants k)
        {
            FlightResult r = FlightModel.Simulate(d, l, k, 0.005f, 30f);
            float spin = FlightModel.LaunchSpin(l, k, d);
            V3 lv = FlightModel.LaunchVelocity(l);
            V3 vPre = r.EndVelocity;
            // HeadingTilt gets the end velocity, the end tilt converted to radians, the launch
            // attitude and the flat launch direction. The ground normal handed to Landing.Outcome
            // is straight up.
            float tilt = FlightModel.HeadingTilt(vPre, FlightModel.Rad(r.EndTiltDeg),
                FlightModel.Attitude(l.PitchDeg, l.NoseDeg, k), new V3(lv.X, 0f, lv.Z), k);
            return Landing.Outcome(vPre, tilt, new V3(0f, 1f, 0f), spin).Kind;
        }

        /// <summary>
        /// Slides a landed disc along the floor with Landing.RollStep until it is slower than
        /// stopSpeed or maxSec has run out. End is the displacement from the landing point and
        /// Distance the path length, never shorter than End when the roll curves. A 1 s limit at dt
        /// 0.02 allows about 50 steps.
        /// </summary>
        public static RollOut Roll(V3 vel, float edgeRad, float maxSec, float stopSpeed,
            float dt = 0.02f)
        {
            var r = new RollOut();
            // Horizontal: only the motion along the floor counts.
            var v = new V3(vel.X, 0f, vel.Z);
            V3 end = V3.Zero;
            while (r.Time < maxSec)
            {
                v = Landing.RollStep(v, edgeRad, dt);
                end = end + v * dt;
                r.Distance += v.Length * dt;
                r.Time += dt;
                if (v.Length < stopSpeed) break;
            }
            r.End = end;
            return r;
        }

        // The flight from the release, sampled every `every` sec.  Shares TraceFrom's physics.
        public static System.Collections.Generic.List<FlightSample> Trace(DiscClass d, Launch l,
            FlightConstants k, float every, float maxTime, float dt = 0.005f)
        {
            // Body and start come from the launch: mass, stability, launch spin and the release
            // height straight above the origin. Line is left unset, so TraceFrom takes the flat
            // launch velocity as the line.
            var body = new DiscBody
            {
                Mass = l.Mass,
                Stability = l.Stability,
                Spin = FlightModel.LaunchSpin(l, k, d),
            };
            var start = new TraceStart
            {
                Pos = new V3(0f, l.ReleaseHeight, 0f),
                Vel = FlightModel.LaunchVelocity(l),
                Tilt = FlightModel.Rad(l.TiltDeg),
                Attitude = FlightModel.Attitude(l.PitchDeg, l.NoseDeg, k),
                T = 0f,
            };
            return TraceFrom(d, body, start, l.Wind, k, every, maxTime, dt);
        }

        // The flight from any state at a fixed step, with the line taken from the start
        // (or its horizontal velocity), so a test can start a flight mid-air.
        public static System.Collections.Generic.List<FlightSample> TraceFrom(DiscClass d,
            DiscBody body, TraceStart start, V3 wind, FlightConstants k, float every,
            float maxTime, float dt = 0.005f)
        {
            V3 p = start.Pos;
            V3 v = start.Vel;
            float tilt = start.Tilt;
            float att = start.Attitude;
            float t = start.T;
            V3 line = start.Line ?? new V3(v.X, 0f, v.Z);
            var samples = new System.Collections.Generic.List<FlightSample>();
            // Samples fall due at start.T and then every `every` seconds, and the half-step
            // tolerance in the check absorbs float drift. With every 0.1 and dt 0.005, one sample
            // is taken each 20 steps.
            float next = t;
            int steps = 0;
            var l = new Launch { Wind = wind };
            // Nothing stops the loop at the ground: it runs to maxTime, and a sample due at
            // maxTime is recorded before the break.
            while (true)
            {
                if (t >= next - dt / 2f)
                {
                    samples.Add(new FlightSample
                    {
                        T = t, Pos = p,
                        TiltDeg = tilt * 180f / (float)System.Math.PI,
                    });
                    next += every;
                }
                if (t >= maxTime) break;
                float ramp;
                // One explicit step adds the aero acceleration to gravity of 9.81 downwards. The
                // tilt moves by the ramp AeroAccel returns, scaled by RollRamp and dt, and is
                // clamped. Velocity is updated before position, and time is rebuilt from the step
                // count so it does not drift.
                V3 a = FlightModel.AeroAccel(v, d, body, tilt, att, l.Wind, k, out ramp, line)
                    + new V3(0f, -FlightModel.Gravity, 0f);
                tilt = FlightModel.ClampTilt(tilt + ramp * FlightModel.RollRamp(t, k) * dt);
                v = v + a * dt;
                p = p + v * dt;
                steps++;
                t = start.T + steps * dt;
            }
            return samples;
        }

        // Measured-vs-simulated up to the contact time: how far apart the two paths ever get
        // (`MaxDeviation`) and on average (`RmsDeviation`), and a linearly interpolated
        // crossing of the measured landing height for the simulation.
        public static FlightComparison Compare(
            System.Collections.Generic.List<FlightSample> measured,
            System.Collections.Generic.List<FlightSample> sim,
            float contactTime, float landingY)
        {
            // The simulated results stay NaN when the simulation never crosses the landing height.
            var f = new FlightComparison { SimCarry = float.NaN, SimLateral = float.NaN, SimTime = float.NaN };
            double ss = 0.0;
            int pairs = 0;
            // Measured samples are read in order, and the scan stops at the first one after
            // contactTime. Each one is compared with the simulated position interpolated at the
            // same time.
            foreach (FlightSample m in measured)
            {
                if (m.T > contactTime) break;
                V3 s = At(sim, m.T);
                float dev = (m.Pos - s).Length;
                if (dev > f.MaxDeviation) f.MaxDeviation = dev;
                ss += dev * dev;
                pairs++;
            }
            // RMS is the square root of the mean squared distance, and 0 when no measured sample
            // lies at or before contact.
            f.RmsDeviation = pairs > 0 ? (float)System.Math.Sqrt(ss / pairs) : 0f;
            for (int i = 1; i < sim.Count; i++)
            {
                FlightSample a = sim[i - 1];
                FlightSample b = sim[i];
                // The first downward segment from at or above landingY to below it is the
                // crossing. For a.Y 1.0, b.Y 0.6 and landingY 0.8, u is 0.5 and the hit lies
                // midway. Because b.Y is below a.Y, the divisor is never zero. Carry is the hit's
                // flat distance from the origin and lateral its X.
                if (b.Pos.Y < a.Pos.Y && a.Pos.Y >= landingY && b.Pos.Y < landingY)
                {
                    float u = (a.Pos.Y - landingY) / (a.Pos.Y - b.Pos.Y);
                    V3 hit = a.Pos + (b.Pos - a.Pos) * u;
                    f.SimCarry = (float)System.Math.Sqrt(hit.X * hit.X + hit.Z * hit.Z);
                    f.SimLateral = hit.X;
                    f.SimTime = a.T + (b.T - a.T) * u;
                    break;
                }
            }
            return f;
        }

        /// <summary>
        /// Gives the position at time t by straight-line interpolation between the samples either
        /// side, scanning from the start on every call. Before the first sample it returns the
        /// first position and after the last the last. An empty trace gives zero, and two samples
        /// at the same time give the earlier one.
        /// </summary>
        public static V3 At(System.Collections.Generic.List<FlightSample> sim, float t)
        {
            if (sim.Count == 0) return V3.Zero;
            if (t <= sim[0].T) return sim[0].Pos;
            for (int i = 1; i < sim.Count; i++) if (sim[i].T >= t)
                {
                    FlightSample a = sim[i - 1];
                    FlightSample b = sim[i];
                    float u = b.T > a.T ? (t - a.T) / (b.T - a.T) : 0f;
                    return a.Pos + (b.Pos - a.Pos) * u;
                }
            return sim[sim.Count - 1].Pos;
        }
    }
}
