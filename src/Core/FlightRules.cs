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
