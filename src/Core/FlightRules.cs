namespace ShieldGolf.Core
{
    // How a thrown disc's flight ends. The platform layer decides what was hit
    // and measures it; these are the thresholds and combinations.
    public static class FlightRules
    {
        public const float RestSpeed = 0.3f;    // ground speed under this counts as at rest
        /// <summary>
        /// Grounded ground speed under RestSpeed must last this long before the disc counts as at
        /// rest.
        /// </summary>
        public const float RestSec = 0.5f;      // sustained rest time once grounded

        public const float StallSec = 1f;
        public const float StallAfterSec = 0.5f;

        // Time cap on a landed disc's roll.
        public const float MaxRollSec = 6f;

        // Ground speed under which a rolling disc stops.
        public const float RollStopSpeed = 1f;

        public const float SlideSpeed = 2f;
        public const float MaxSlideSec = 8f;
        public const float SlideStuckSec = 0.5f;
        public const float SlideStuckDist = 0.05f;

        // Frames without ground contact after which a sliding disc counts as
        // past an edge.
        public const int SlideAirFrames = 5;

        // The roll ends below RollStopSpeed or after MaxRollSec.
        public static bool RollStops(float groundSpeed, float rollSec) { return groundSpeed < RollStopSpeed || rollSec >= MaxRollSec; }
    }

    // What a flight's first real contact came to. Hit is a landing on anything but the ground.
    public enum ContactKind { None, Ground, Skip, Roll, Glance, Hit, Water, Stuck }

    public static class ContactKinds
    {
        // The contact a ground landing's outcome makes; no outcome leaves it a plain Ground landing.
        public static ContactKind From(LandingKind k)
        {
            switch (k)
            {
                case LandingKind.Skip: return ContactKind.Skip;
                case LandingKind.Roll: return ContactKind.Roll;
                case LandingKind.Glance: return ContactKind.Glance;
                default: return ContactKind.Ground;
            }
        }

        // The kind in lower case, "" for None; a hit names what it hit when that is known:
        // "hit:stone_wall".
        public static string Text(ContactKind k, string collider)
        {
            if (k == ContactKind.None) return "";
            string s = k.ToString().ToLowerInvariant();
            return k == ContactKind.Hit && !string.IsNullOrEmpty(collider) ? s + ":" + collider : s;
        }
    }

    // What the landing rules make of a contact. None: the disc stays where it touched.
    public enum LandingKind { None, Skip, Roll, Glance }

    public struct LandingOutcome
    {
        public LandingKind Kind;
        public V3 Velocity;     // the velocity going out; zero for None
    }

    // How a disc meets a surface, then rolls or slides on it. Angles of approach are measured from
    // the surface, so 0 skims along it and 90 comes straight in.
    public static class Landing
    {
        public const float GlanceMaxDeg = 30f;   // a wall met at most this steeply is glanced off
        public const float SkipMaxDeg = 20f;     // ground met at most this steeply, fast enough, is skipped off
        public const float SkipMinSpeed = 8f;
        public const float RollMinTiltDeg = 55f; // banked at least this far, the disc lands on its edge
        public const float RollMaxDeg = 45f;     // and rolls, unless it comes in steeper than this
        public const float KeepAlong = 0.8f;     // share of the speed along the surface a glance or skip keeps
        public const float Bounce = 0.3f;        // share of the speed into the surface given back
        public const float RollDecel = 2.5f;     // m/s² of rolling resistance

        // A hit on anything but the ground: a Glance along it when met shallowly enough, else None.
        public static LandingOutcome Hit(V3 vel, V3 normal)
        {
            V3 n, along; float into, deg;
            if (!Approach(vel, normal, out n, out along, out into, out deg) || deg > GlanceMaxDeg)
                return new LandingOutcome();
            return new LandingOutcome { Kind = LandingKind.Glance, Velocity = along * KeepAlong + n * (-into * Bounce) };
        }

        // A ground landing at tiltRad of bank about the heading, with the disc's spin in rad/s. A
        // disc banked onto its edge rolls along the ground; one coming in flat, shallow and fast
        // skips; anything else stays (None). A rolling disc leaves at the mean of its speed along
        // the ground and its rim's speed from the spin, never faster than it came: at 15 m/s and
        // 118 rad/s it rolls off at about 13.7 m/s.
        public static LandingOutcome Outcome(V3 vel, float tiltRad, V3 normal, float spin)
        {
            V3 n, along; float into, deg;
            if (!Approach(vel, normal, out n, out along, out into, out deg)) return new LandingOutcome();
            float speed = along.Length;
            if (System.Math.Abs(tiltRad) >= FlightModel.Rad(RollMinTiltDeg))
            {
                if (deg > RollMaxDeg || speed < FlightRules.RollStopSpeed) return new LandingOutcome();
                float rim = System.Math.Abs(spin) * FlightModel.Diameter / 2f;
                float roll = System.Math.Min(speed, (speed + rim) / 2f);
                return new LandingOutcome { Kind = LandingKind.Roll, Velocity = along * (roll / speed) };
            }
            if (deg <= SkipMaxDeg && vel.Length >= SkipMinSpeed)
                return new LandingOutcome { Kind = LandingKind.Skip, Velocity = along * KeepAlong + n * (-into * Bounce) };
            return new LandingOutcome();
        }

        // One step of a roll on flat ground: the horizontal velocity slows by RollDecel and turns
        // like a leaning wheel, toward the side its top leans. A positive edge tips the disc's face
        // to the right, so its top leans left and it curves left: at 80° and 5 m/s it turns about
        // 0.35 rad/s.
        public static V3 RollStep(V3 vel, float edgeRad, float dt)
        {
            var flat = new V3(vel.X, 0f, vel.Z);
            float speed = flat.Length;
            if (speed < 1e-4f) return V3.Zero;
            float next = System.Math.Max(0f, speed - RollDecel * dt);
            float lean = System.Math.Max(0f, 1.5707964f - System.Math.Abs(edgeRad));
            float rate = FlightModel.Gravity * (float)System.Math.Tan(lean) / System.Math.Max(speed, 0.5f);
            float a = -System.Math.Sign(edgeRad) * rate * dt;
            var fwd = flat / speed;
            var right = V3.Cross(V3.Up, fwd);
            return (fwd * (float)System.Math.Cos(a) + right * (float)System.Math.Sin(a)) * next;
        }

        // Straight down the surface at the given speed; zero on level ground.
        public static V3 SlideVelocity(V3 normal, float speed)
        {
            var n = normal.Normalized;
            var down = new V3(0f, -1f, 0f) + n * n.Y;
            return down.Length < 1e-4f ? V3.Zero : down.Normalized * speed;
        }

        // Whether a surface leans more than maxDeg from level; a zero normal counts as level.
        public static bool TooSteep(V3 normal, float maxDeg)
        {
            var n = normal.Normalized;
            return n.Length > 0f && n.Y < (float)System.Math.Cos(FlightModel.Rad(maxDeg));
        }

        // Splits a velocity meeting a surface into its part along the surface and its speed into
        // it (negative), with the angle of approach in degrees. False when it is not moving into
        // the surface.
        static bool Approach(V3 vel, V3 normal, out V3 n, out V3 along, out float into, out float deg)
        {
            n = normal.Normalized;
            if (n.Length == 0f) n = V3.Up;
            into = V3.Dot(vel, n);
            along = vel - n * into;
            float speed = vel.Length;
            deg = speed > 0.01f ? (float)(System.Math.Asin(System.Math.Min(1f, -into / speed)) * 180.0 / System.Math.PI) : 0f;
            return speed > 0.01f && into < 0f;
        }
    }

    // The grounded disc on an incline.
    public enum SlideVerdict { Standable, Push, Time, Stuck, Edge }

    public sealed class SlideState
    {
        float _t, _stuckT;
        V3 _checkPos;

        /// <summary>
        /// Only the stuck check is reset; the slide's total time _t keeps counting across restarts.
        /// </summary>
        public void Start(V3 pos) { _stuckT = 0f; _checkPos = pos; }

        // One grounded frame on an incline. sinceContact: frames since the disc
        // last touched the ground.
        public SlideVerdict Step(float dt, int sinceContact, bool tooSteep, V3 pos)
        {
            _t += dt;
            _stuckT += dt;
            // The edge check comes first, so an airborne disc is never judged standable or stuck.
            if (sinceContact > FlightRules.SlideAirFrames) return SlideVerdict.Edge;  // straddles an edge
            if (!tooSteep) return SlideVerdict.Standable;  // the incline flattened under the disc
            if (_t >= FlightRules.MaxSlideSec) return SlideVerdict.Time;
            if (_stuckT >= FlightRules.SlideStuckSec)
            {
                // Stuck means under 5 cm of movement over 0.5 s; otherwise the check point moves
                // on.
                if ((pos - _checkPos).Length < FlightRules.SlideStuckDist) return SlideVerdict.Stuck;
                _checkPos = pos;
                _stuckT = 0f;
            }
            return SlideVerdict.Push;
        }

        // Whether the slide ended by running out of time or getting stuck.
        public static bool Blocks(SlideVerdict v) { return v == SlideVerdict.Time || v == SlideVerdict.Stuck; }
    }

    // How long a value has stayed below a threshold, resetting whenever it is back above.
    public sealed class StillTimer
    {
        readonly float _speed, _hold;
        float _t;

        public StillTimer(float speed, float holdSec) { _speed = speed; _hold = holdSec; }

        // Feed one frame; counts=false resets the accumulated time.
        public bool Feed(float speed, float dt, bool counts = true)
        {
            // Resets to zero whenever speed reaches the threshold or counts is false, so only an
            // unbroken still stretch counts.
            _t = counts && speed < _speed ? _t + dt : 0f;
            return _t >= _hold;
        }

        public void Reset() { _t = 0f; }
    }
}
