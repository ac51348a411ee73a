/*
 * Tracks one chase as a small state machine ticked every frame: Start begins it, Landed starts the
 * hold countdown, and Tick ends it on a rising armed or moving edge or when the hold runs out;
 * TakeEndedAtRest then reports the hold ending once.
 */
namespace ShieldGolf.Core
{
    // One disc's follow-camera life: started at the throw, stopped when the thrower arms again or the disc starts
    // moving anew, and ended a hold after the landing.
    public class FollowState
    {
        readonly float _holdSec;
        bool _landed, _wasArmed, _wasMoving, _endedAtRest;
        float _held;

        public FollowState(float holdSec) { _holdSec = holdSec; }

        public bool Active { get; private set; }

        public void Start()
        {
            Active = true;
            _landed = false;
            _held = 0f;
            _wasArmed = true;  // the throw is what armed it, not a frame
            // Starting true means a throw frame that still reads moving does not count as a fresh
            // rise and end the chase at once.
            _wasMoving = true;
            _endedAtRest = false;
        }

        public void Landed() { _landed = true; }

        /// <summary>
        /// Unlike the hold running out, cancelling never sets the ended-at-rest flag.
        /// </summary>
        public void Cancel() { Active = false; }

        // True the first time after a chase ended by the landing hold running out.
        public bool TakeEndedAtRest()
        {
            bool was = _endedAtRest;
            _endedAtRest = false;
            return was;
        }

        // Whether the chase is still on after this frame. A chase is stopped the first frame where armed or
        // moving came on after being off.
        public bool Tick(float dt, bool armed, bool moving = false)
        {
            if (armed && !_wasArmed) Active = false;
            if (moving && !_wasMoving) Active = false;
            _wasArmed = armed;
            _wasMoving = moving;
            if (!Active) return false;
            if (_landed)
            {
                // The hold counts only after Landed: with a 2 s hold and 0.5 s frames, the fourth
                // tick after landing ends the chase.
                _held += dt;
                if (_held >= _holdSec)
                {
                    Active = false;
                    _endedAtRest = true;
                }
            }
            return Active;
        }
    }
}
