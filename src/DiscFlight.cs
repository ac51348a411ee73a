/*
 * Simulates one thrown disc on a Rigidbody from release until it rests, stepping everything from
 * FixedUpdate. Begin or Resume calls Setup, which saves the body's damping, collision mode and
 * rotation lock, recentres the mesh and publishes the first state. End restores those settings,
 * clears the shared state, raises Ended and destroys the component. Each step first settles
 * ownership: the owner steps the air, roll or landed phase, while other clients run Watch.
 * Collision callbacks move the phase from Air to Landed, Rolling or Sliding, and Contact records
 * carry, wear and skill a single time.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
    /// <summary>
    /// Where a disc's flight stands: not begun, in the air, landed, rolling, sliding, ended, or
    /// watched while another client simulates it.
    /// </summary>
    public enum FlightPhase { Idle, Air, Landed, Rolling, Sliding, Ended, Watching }

    /// <summary>
    /// Flies a thrown disc: aerodynamics in the air, glances off obstacles, the landing and any roll
    /// or slide after it. Only the owner of the ZDO steps the flight; the state is written to the ZDO
    /// so another client can take over from where the disc already is.
    /// </summary>
    public class DiscFlight : MonoBehaviour
    {
        /// <summary>
        /// Raised from End just before the component destroys itself; a listener that throws is
        /// logged and does not stop the teardown.
        /// </summary>
        public static event Action<DiscFlight> Ended;
        /// <summary>
        /// Set from End's argument: true after rest, the time cap, a watched landing or a failed
        /// takeover, and false when the network view went invalid or ownership was lost.
        /// </summary>
        public bool Finished { get; private set; }

        /// <summary>Metres travelled horizontally from release to wherever it came to rest.</summary>
        public float Distance { get; private set; }

        public Player Thrower => _thrower;
        public Vector3 ReleasePoint => _release;

        /// <summary>
        /// Falls back to ZDOID.None while the network view is missing or invalid.
        /// </summary>
        public ZDOID ShieldId => _nview != null && _nview.IsValid() ? _nview.GetZDO().m_uid : ZDOID.None;
        public bool Contacted => _contacted;
        public float ContactTime => _contactTime;
        public Vector3 ContactPosition => _contactPos;
        /// <summary>
        /// Horizontal metres from release to the first contact, set by Contact; a watching client
        /// reads it from the ZDO, and End fills it from the rest position when no contact ever
        /// happened.
        /// </summary>
        public float Carry => _carry;


        /// <summary>
        /// The rotation is derived from the flat heading, tilted by the bank and pitched by the attitude.
        /// </summary>
        public static Quaternion FlightRotation(Vector3 flat, float tiltDeg, float pitchDeg = 0f) =>
            DiscRotation(flat, tiltDeg, pitchDeg, Plugin.FlightOffsetX.Value);

        /// <summary>
        /// The same rotation as in flight, with the offset used while the disc is held.
        /// </summary>
        public static Quaternion HeldRotation(Vector3 flat, float tiltDeg, float pitchDeg) =>
            DiscRotation(flat, tiltDeg, pitchDeg, Plugin.HeldOffsetX.Value);

        /// <summary>
        /// Composes onto the disc's local axes: the fixed X offset first, then the bank about the
        /// forward axis, then the pitch, and finally the look rotation along the flat heading. A
        /// positive pitch raises the nose, because a positive rotation about X tips the forward
        /// axis downward in Unity.
        /// </summary>
        static Quaternion DiscRotation(Vector3 flat, float tiltDeg, float pitchDeg, float offsetX) =>
            Quaternion.LookRotation(flat, Vector3.up) *
            Quaternion.Euler(-pitchDeg, 0f, 0f) *
            Quaternion.AngleAxis(-tiltDeg, Vector3.forward) *
            Quaternion.Euler(offsetX, 0f, 0f);


        public float TiltDeg => _tilt * Mathf.Rad2Deg;
        public int Glances => _glances;
        /// <summary>
        /// Holds the final landing kind: Stuck for a stall, Water, Ground or Hit, or the kind that
        /// ContactKinds.From maps from a ground landing outcome.
        /// </summary>
        public ContactKind FirstContact => _landing;
        public string HitCollider => _hitCollider;

        // The throw, for the flight log downstream.
        public float FlightTime => _t;
        /// <summary>
        /// Stays at its default until the first real contact, a stall or water entry fills it.
        /// </summary>
        public Impact FirstImpact => _impact;
        public List<Impact> GlanceImpacts => _glanceImpacts;

        /// <summary>
        /// One snapshot of a contact: the bank in degrees, the last airborne velocity going in, the
        /// surface normal, and the velocity going out.
        /// </summary>
        public struct Impact
        {
            public float Time;
            public float TiltDeg;
            public Vector3 Position;
            public Vector3 VelocityIn;
            public Vector3 Normal;
            public Vector3 VelocityOut;
            public ContactKind Kind;
        }

        /// <summary>
        /// One entry per glance off a non-terrain surface; there are never more than MaxGlances,
        /// because further hits count as landings.
        /// </summary>
        readonly List<Impact> _glanceImpacts = new List<Impact>();
        bool _rolled;
        /// <summary>
        /// Set when a roll stops, either in StopRolling or in End if the flight ends while still
        /// rolling.
        /// </summary>
        float _rollEnd;
        Vector3 _rollEndPos;
        public bool Rolled => _rolled;
        public float RollEndTime => _rollEnd;
        public Vector3 RollEndPosition => _rollEndPos;

        /// <summary>
        /// Seconds after release during which collisions between the thrower's colliders and the
        /// disc stay off; FixedUpdate turns them back on once _t reaches this.
        /// </summary>
        const float IgnoreThrowerSec = 0.3f;
        /// <summary>
        /// Cap on simulated flight time, after which the flight ends wherever the disc is, both for
        /// the owner and for a watcher.
        /// </summary>
        const float MaxSec = 20f;
        public const float MaxRollSec = 6f;
        /// <summary>
        /// Lean in degrees that Roll applies, signed by the last tilt, so the disc rolls on the
        /// edge it was banked toward.
        /// </summary>
        public const float RollEdgeDeg = 80f;
        public const float RollStopSpeed = 1f;
        /// <summary>
        /// A fourth non-terrain hit is treated as a landing instead of a glance.
        /// </summary>
        const int MaxGlances = 3;
        /// <summary>
        /// Radius in metres that Roll uses to turn ground speed into wheel spin.
        /// </summary>
        const float DiscRadius = 0.1055f;

        // Spin cap for the landing.
        const float LandingSpin = 15;
        public const float WearPerLanding = 1f;
        public const float WearPerHit = 3f;
        /// <summary>
        /// Divisor passed with the carry to ThrowMath.SkillXp when skill is raised.
        /// </summary>
        const float MetresPerBlock = 20f;
        // How often the arc is written onto the ZDO.
        const float StateEverySec = 0.1f;

        /// <summary>
        /// Bound once by name through HarmonyLib to ItemDrop's Save method, so each Wear call
        /// invokes a delegate instead of looking the method up.
        /// </summary>
        static readonly Action<ItemDrop> SaveDrop =
            AccessTools.MethodDelegate<Action<ItemDrop>>(AccessTools.Method(typeof(ItemDrop), "Save"));

        DiscClass _class;
        DiscBody _disc;
        Player _thrower;
        /// <summary>
        /// Bank in radians, clamped by FlightModel.ClampTilt during flight and reused by Roll to
        /// pick the rolling edge.
        /// </summary>
        float _tilt;
        float _attitude;
        float _rollT;
        Vector3 _lastVel;
        Vector3 _rollVel;
        int _glances;
        /// <summary>
        /// Drawn spin angle in degrees, wrapped into 0..360 so it never grows without bound.
        /// </summary>
        float _spinDeg;
        /// <summary>
        /// Steps left in which StepAir re-applies gravity and the saved velocity; TakeVelocity sets
        /// it to 3.
        /// </summary>
        int _restoreFrames;
        /// <summary>
        /// Mesh transform moved by CentreModel, with its original local pose in _modelPos and
        /// _modelRot for RestoreModel.
        /// </summary>
        Transform _model;
        Vector3 _modelPos;
        Quaternion _modelRot;
        Vector3 _release;
        Vector3 _line;
        /// <summary>
        /// _ignore holds the thrower's colliders passed to Begin; _own holds the disc's own
        /// colliders, collected in Setup.
        /// </summary>
        Collider[] _ignore;
        Collider[] _own;
        string _logPrefix;

        Rigidbody _body;
        ZNetView _nview;
        /// <summary>
        /// Body settings saved by Setup and put back by End.
        /// </summary>
        float _origDamping;
        float _origAngular;
        CollisionDetectionMode _origMode;
        bool _origFreeze;

        /// <summary>
        /// Simulated flight time in seconds, advanced by fixed steps in FixedUpdate or Watch and
        /// carried across clients through the state.
        /// </summary>
        float _t;
        float _carry;
        float _contactTime;
        /// <summary>
        /// Peak wind magnitude for the end log; _windSum and _windN give the mean wind.
        /// </summary>
        float _wind;
        bool _noWind;
        Vector3 _windSum;
        int _windN;
        FlightPhase _phase;
        bool _contacted;
        bool _ignoring;
        /// <summary>
        /// StepAir feeds it the body speed each step with _t &gt; 0.5f as the last argument; a true
        /// result turns the flight into a Stuck landing at the current position.
        /// </summary>
        readonly StillTimer _stall = new StillTimer(0.3f, 1f);
        // Being at rest is a property of contact, not of one frame.
        readonly StillTimer _rest = new StillTimer(0.3f, 0.5f);
        /// <summary>
        /// Set on a watching client once the owner's state string is empty, which is how the owner
        /// signals contact.
        /// </summary>
        bool _landedElsewhere;
        /// <summary>
        /// Seconds since the last state write in StepAir.
        /// </summary>
        float _stateTimer;
        Vector3 _watchLastPos;
        readonly StillTimer _watchRest = new StillTimer(0.3f, 0.5f);

        // What it landed on.
        Vector3 _restNormal = Vector3.up;
        readonly SlideState _slide = new SlideState();

        ContactKind _landing;
        string _hitCollider;
        Impact _impact;

        Vector3 _contactPos;

        /// <summary>
        /// Steps since OnCollisionStay last saw an upward-facing contact; StepLanded counts it up
        /// and Slide passes it to the slide state.
        /// </summary>
        int _sinceContact;
        /// <summary>
        /// Set once a slide ends with a blocking verdict, so a disc resting on a steep face
        /// afterwards ends the flight instead of sliding again.
        /// </summary>
        bool _slideBlocked;
        Vector3 _slideStart;

        /// <summary>
        /// Advances the airborne disc by one fixed step: it applies aerodynamic acceleration,
        /// updates the bank and drawn rotation, checks for a stall and writes throttled state. It
        /// returns false when a stall became a landing, so FixedUpdate skips the rest of the step.
        /// </summary>
        bool StepAir(float dt, bool trace)
        {
            // For a few frames after a velocity is taken over, keep gravity on and re-assert the
            // saved velocity if something damped it back down.
            if (_restoreFrames > 0)
            {
                _restoreFrames--;
                _body.useGravity = true;
                // Only a drop below half the saved speed counts: with _lastVel at 10 m/s, a body
                // at 4 m/s is reset and one at 6 m/s is left alone.
                if (_body.linearVelocity.magnitude < 0.5f * _lastVel.magnitude)
                {
                    _body.linearVelocity = _lastVel;
                }
            }
            
            Vector3 wind = Vector3.zero;
            if (!_noWind && EnvMan.instance != null) wind = EnvMan.instance.GetWindForce() * Plugin.Flight.WindScale;
            // _wind keeps the peak, while the sum and count feed the mean wind that End reports.
            _wind = Mathf.Max(_wind, wind.magnitude);
            _windSum += wind;
            _windN++;

            // The roll rate comes back through the out parameter, and both results use the tilt
            // from before this step's update.
            V3 a = FlightModel.AeroAccel(
                UnityV3.ToV3(_body.linearVelocity), _class, _disc, _tilt, _attitude, UnityV3.ToV3(wind), Plugin.Flight, out float roll, UnityV3.ToV3(_line));
            // The roll rate is scaled by the ramp for the current time, integrated over dt and
            // clamped; for example a rate of 0.4, a ramp of 0.5 and a dt of 0.02 add 0.004 rad.
            _tilt = FlightModel.ClampTilt(_tilt + roll * FlightModel.RollRamp(_t, Plugin.Flight) * dt);
            Vector3 vel = new Vector3(_body.linearVelocity.x, 0f, _body.linearVelocity.z);
            _spinDeg = Mathf.Repeat(_spinDeg + FlightModel.VisualSpinDegPerSec(_disc.Spin) * dt, 360f);
            // Below 0.1 m/s of horizontal speed the heading is undefined, so the previous rotation
            // is kept.
            if (vel.sqrMagnitude > 0.01f)
                _body.MoveRotation(
                    FlightRotation(UnityV3.ToUnity(FlightModel.Frame(UnityV3.ToV3(vel), UnityV3.ToV3(_line), Plugin.Flight)), _tilt * Mathf.Rad2Deg, _attitude * Mathf.Rad2Deg) *
                    Quaternion.AngleAxis(_spinDeg, Vector3.up));
            // The gravity correction is added before the sum is applied as an acceleration, which
            // Unity applies regardless of the body's mass.
            a.Y += FlightGuard.GravityCorrection(Physics.gravity.y);
            _body.AddForce(UnityV3.ToUnity(a), ForceMode.Acceleration);

            if (_stall.Feed(_body.linearVelocity.magnitude, dt, _t > 0.5f))
            {
                if (Plugin.TuningLog.Value)
                    Plugin.Log.LogInfo($"[shieldgolf] stalled t={_t:0.00} pos={transform.position:F2}: landed where it stuck");
                _landing = ContactKind.Stuck;
                // The stall impact uses an upward normal and zero outgoing velocity, since nothing
                // was struck.
                _impact = new Impact { Time = _t, TiltDeg = _tilt * Mathf.Rad2Deg, Position = transform.position, VelocityIn = _lastVel, Normal = Vector3.up, VelocityOut = Vector3.zero, Kind = _landing };
                _restNormal = Vector3.up;
                // A stall costs no wear; Contact switches the phase to Landed, so the next step
                // goes to StepLanded.
                Contact(0f);
                return false;
            }

            // Saved after the force is applied, so collision callbacks can use it as the velocity
            // before impact rather than the body's velocity after the solver has handled the
            // contact.
            _lastVel = _body.linearVelocity;

            // Throttled: writing the state every frame would flood the network.
            _stateTimer += dt;
            if (_stateTimer >= StateEverySec)
            {
                _stateTimer = 0f;
                WriteState();
            }

            if (trace)
            {
                Plugin.Log.LogInfo($"[shieldgolf] trace t={_t:0.00} pos={transform.position:F2} vel={_body.linearVelocity:F2} aero={UnityV3.ToUnity(a):F2} tilt={_tilt * Mathf.Rad2Deg:0}");
            }
            return true;
        }

        /// <summary>
        /// While the disc is landed or sliding, keeps the most upward-facing contact normal as the
        /// resting surface and ignores contacts facing sideways or down. The first upward contact
        /// after a step without one replaces the saved normal; within the same step only a more
        /// upward normal does. For example, y values of 0.7 then 0.9 keep 0.9, and after a gap a
        /// 0.7 is taken again.
        /// </summary>
        void OnCollisionStay(Collision collision)
        {
            if (_phase != FlightPhase.Landed && _phase != FlightPhase.Sliding) return;

            Vector3 up = Vector3.zero;
            for (int i = 0; i < collision.contactCount; i++)
            {
                Vector3 n = collision.GetContact(i).normal;
                if (n.y > up.y) up = n;
            }
            if (up.y <= 0f) return;

            if (_sinceContact > 0 || up.y > _restNormal.y)
                _restNormal = up;
            // Reset here so StepLanded's count measures steps since the last upward contact.
            _sinceContact = 0;
        }

        /// <summary>
        /// Handles the flight's collisions in order. While rolling, anything but terrain stops the
        /// roll. Before contact, a non-terrain hit becomes a glance where Landing.Hit says so.
        /// Otherwise the hit ends the air phase through Contact, and on terrain Landing.Outcome may
        /// turn it into a skip or a roll.
        /// </summary>
        void OnCollisionEnter(Collision collision)
        {
            // Watching clients do not judge collisions; the owner reports contact through the ZDO.
            if (!Begun || _phase == FlightPhase.Watching) return;

            string layerName = LayerMask.LayerToName(collision.collider.gameObject.layer);
            // Terrain is recognised only by layer name; every other layer counts as an obstacle.
            bool isTerrain = layerName == "terrain";

            if (_phase == FlightPhase.Rolling)
            {
                // Anything that isn't terrain stops the roll.
                if (!isTerrain) StopRolling();
                return;
            }
            // After the first contact, later hits are left to physics and to OnCollisionStay.
            if (_contacted) return;

            // A glance off anything that isn't terrain keeps the disc flying.
            if (!isTerrain && collision.contactCount > 0 && _glances < MaxGlances)
            {
                ContactPoint hit = collision.GetContact(0);
                LandingOutcome wall = Landing.Hit(UnityV3.ToV3(_lastVel), UnityV3.ToV3(hit.normal));
                if (wall.Kind == LandingKind.Glance)
                {
                    _glances++;
                    _glanceImpacts.Add(new Impact { Time = _t, TiltDeg = _tilt * Mathf.Rad2Deg, Position = transform.position, VelocityIn = _lastVel, Normal = collision.GetContact(0).normal, VelocityOut = UnityV3.ToUnity(wall.Velocity), Kind = ContactKind.Glance });
                    // The body and the saved velocity both take the deflected value, so a
                    // following glance or landing starts from it.
                    _body.linearVelocity = _lastVel = UnityV3.ToUnity(wall.Velocity);
                    Wear(WearPerHit);
                    if (Plugin.TuningLog.Value)
                        Plugin.Log.LogInfo($"[shieldgolf] glance t={_t:0.00} with={collision.collider.name} layer={layerName} speed={_lastVel.magnitude:0.0}");
                    return;
                }
            }

            // Only the first real contact ends the flight.
            if (Plugin.TuningLog.Value)
                Plugin.Log.LogInfo($"[shieldgolf] contact t={_t:0.00} with={collision.collider.name} layer={layerName} pos={transform.position:F2}");
            // Terrain gives Ground, and anything else gives Hit with the collider name kept;
            // Landing.Outcome may still refine a Ground landing below.
            _landing = isTerrain ? ContactKind.Ground : ContactKind.Hit;
            if (!isTerrain) _hitCollider = collision.collider.name;
            _impact = new Impact { Time = _t, TiltDeg = _tilt * Mathf.Rad2Deg, Position = transform.position, VelocityIn = _lastVel, Normal = collision.contactCount > 0 ? collision.GetContact(0).normal : Vector3.up, VelocityOut = _body.linearVelocity, Kind = _landing };
            // Terrain costs 1 durability and any other surface 3, the same values as
            // WearPerLanding and WearPerHit.
            Contact(isTerrain ? WearPerLanding : WearPerHit);

            // Only ground contact can settle; anything else ends the flight at the point of impact.
            if (!isTerrain || collision.contactCount == 0) return;

            // Landing.Outcome receives the tilt from FlightModel.HeadingTilt for the last velocity
            // rather than the raw bank, together with the ground normal and the spin.
            float settleTilt = FlightModel.HeadingTilt(UnityV3.ToV3(_lastVel), _tilt, _attitude, UnityV3.ToV3(_line), Plugin.Flight);
            LandingOutcome outcome = Landing.Outcome(UnityV3.ToV3(_lastVel), settleTilt, UnityV3.ToV3(collision.GetContact(0).normal), _disc.Spin);
            if (outcome.Kind != LandingKind.None)
            {
                // A decided outcome updates both the landing kind and the recorded impact.
                _landing = _impact.Kind = ContactKinds.From(outcome.Kind);
                _impact.VelocityOut = UnityV3.ToUnity(outcome.Velocity);
            }
            if (Plugin.TuningLog.Value && outcome.Kind != LandingKind.None)
                Plugin.Log.LogInfo($"[shieldgolf] {outcome.Kind.ToString().ToLowerInvariant()} tilt={_tilt * Mathf.Rad2Deg:0} speed={_lastVel.magnitude:0.0}");
            // A skip only sets the new velocity; the phase stays Landed from Contact, and later
            // hits are ignored because _contacted is already set.
            if (outcome.Kind == LandingKind.Skip)
            {
                _body.linearVelocity = UnityV3.ToUnity(outcome.Velocity);
                return;
            }
            // A roll freezes physical rotation, because Roll writes the orientation itself on
            // every step, and keeps the outcome velocity as the start of the roll.
            if (outcome.Kind == LandingKind.Roll)
            {
                _phase = FlightPhase.Rolling;
                _rolled = true;
                _rollT = 0f;
                _rollVel = UnityV3.ToUnity(outcome.Velocity);
                _body.freezeRotation = true;
                _body.linearVelocity = _rollVel;
            }
        }

        /// <summary>
        /// Marks the first contact: records the time, position and horizontal carry, publishes the
        /// carry, sets a landing spin, applies wear and raises the local thrower's skill. For
        /// example, a release at (0,5,0) and a contact at (30,0,40) give a carry of 50 m, since
        /// height is dropped.
        /// </summary>
        void Contact(float wear)
        {
            _contacted = true;
            _phase = FlightPhase.Landed;
            _contactTime = _t;
            _contactPos = transform.position;
            _carry = Horizontal(transform.position - _release).magnitude;

            // Clearing the state tells watching clients that the disc has landed, and with which carry.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                ZDO zdo = _nview.GetZDO();
                zdo.Set("shieldgolf_state", "");
                zdo.Set("shieldgolf_carry", _carry);
            }

            _body.freezeRotation = _origFreeze;
            // The spin is clamped to LandingSpin and applied about the disc's current up axis; a
            // spin of 40 becomes 15, and -40 becomes -15.
            _body.angularVelocity = transform.up * Mathf.Clamp(_disc.Spin, -LandingSpin, LandingSpin);
            Wear(wear);

            // Only the thrower's own client raises the skill here; when another client flew the
            // disc, Watch does it instead.
            if (_thrower != null && _thrower == Player.m_localPlayer)
                _thrower.RaiseSkill(Skills.SkillType.Blocking, ThrowMath.SkillXp(_carry, MetresPerBlock));
        }

        /// <summary>Durability loss, floored at 0, then the item is saved.</summary>
        void Wear(float amount)
        {
            // Returns without saving when the item is missing, has no durability or the amount is
            // zero or negative.
            ItemDrop drop = GetComponent<ItemDrop>();
            if (drop == null || amount <= 0f || drop.m_itemData == null || !drop.m_itemData.m_shared.m_useDurability) return;
            drop.m_itemData.m_durability = Mathf.Max(0f, drop.m_itemData.m_durability - amount);
            SaveDrop(drop);
        }


        /// <summary>
        /// Steps a disc rolling on its edge. Landing.RollStep advances the horizontal velocity for
        /// the 80 degree lean, gravity keeps the vertical part, the drawn spin follows the ground
        /// speed like a wheel, and FlightRules.RollStops ends the roll from the speed and the roll
        /// time.
        /// </summary>
        void Roll(float dt)
        {
            _rollT += dt;
            float leanDeg = Mathf.Sign(_tilt) * RollEdgeDeg;
            _rollVel = UnityV3.ToUnity(Landing.RollStep(UnityV3.ToV3(_rollVel), leanDeg * Mathf.Deg2Rad, dt));
            // Only the horizontal part comes from the roll, and the body's own vertical speed is
            // kept so the disc still follows the ground.
            Vector3 velocity = new Vector3(_rollVel.x, _body.linearVelocity.y, _rollVel.z);
            _body.linearVelocity = velocity;
            Vector3 flat = new Vector3(velocity.x, 0, velocity.z);
            // The wheel rate is speed over radius, so 2 m/s over 0.1055 m gives about 19 rad/s,
            // turning in the direction of the tilt's sign.
            _spinDeg = Mathf.Repeat(_spinDeg + Mathf.Sign(_tilt) * FlightModel.VisualSpinDegPerSec(flat.magnitude / DiscRadius) * dt, 360f);
            if (flat.sqrMagnitude > 0.01f)
                _body.MoveRotation(FlightRotation(flat.normalized, leanDeg) * Quaternion.AngleAxis(_spinDeg, Vector3.up));
            if (FlightRules.RollStops(flat.magnitude, _rollT)) StopRolling();
        }

        /// <summary>
        /// Turns a disc resting on a too-steep face into a slide. The rest timer is reset so the
        /// next rest is timed afresh, rotation is stopped, and the body is woken, since physics may
        /// have let it sleep while it rested.
        /// </summary>
        void StartSlide()
        {
            _phase = FlightPhase.Sliding;
            _slide.Start(UnityV3.ToV3(transform.position));
            _slideStart = transform.position;
            _rest.Reset();
            _body.freezeRotation = true;
            _body.angularVelocity = Vector3.zero;
            _body.WakeUp();
            _sinceContact = 0;
            if (Plugin.TuningLog.Value)
                Plugin.Log.LogInfo($"[shieldgolf] slide t={_t:0.00} angle={Vector3.Angle(_restNormal, Vector3.up):0} pos={transform.position:F2}");
        }

        /// <summary>
        /// Slides the disc down a face too steep to rest on, until the slide state says it stops.
        /// </summary>
        void Slide(float dt)
        {
            // The slide state receives the steps since contact, whether the resting normal is too
            // steep at the 38 threshold, and the position; any verdict other than Push ends the
            // slide.
            SlideVerdict verdict = _slide.Step(dt, _sinceContact, Landing.TooSteep(UnityV3.ToV3(_restNormal), 38f), UnityV3.ToV3(transform.position));
            if (verdict != SlideVerdict.Push)
            {
                // A blocking verdict stops another slide from starting, so the disc cannot cycle
                // between rest and slide.
                if (SlideState.Blocks(verdict)) _slideBlocked = true;
                StopSlide(verdict.ToString().ToLowerInvariant());
                return;
            }

            // Only the downhill direction from Landing.SlideVelocity is used: it is flattened and
            // rescaled to 2 m/s, and vertical speed is capped at zero so the disc may fall but
            // never lifts.
            Vector3 velocity = UnityV3.ToUnity(Landing.SlideVelocity(UnityV3.ToV3(_restNormal), 1f));
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z).normalized * 2f;
            _body.linearVelocity = new Vector3(flat.x, Mathf.Min(_body.linearVelocity.y, 0f), flat.z);
        }

        void StopSlide(string why)
        {
            // Back to Landed with a fresh rest timer, so the disc must be still again before the
            // flight ends.
            _phase = FlightPhase.Landed;
            _rest.Reset();
            _body.freezeRotation = _origFreeze;
            if (Plugin.TuningLog.Value)
                Plugin.Log.LogInfo($"[shieldgolf] slide_end t={_t:0.00} why={why} dist={(transform.position - _slideStart).magnitude:0.0} angle={Vector3.Angle(_restNormal, Vector3.up):0}");
        }

        /// <summary>
        /// The roll ends where the disc is: the time and position are recorded and the spin stopped.
        /// </summary>
        void StopRolling()
        {
            _phase = FlightPhase.Landed;
            _rollEnd = _t;
            _rollEndPos = transform.position;
            _body.freezeRotation = _origFreeze;
            _body.angularVelocity = Vector3.zero;
        }


        /// <summary>
        /// Idle before Begin or Resume and Ended after End; every other phase counts as a running
        /// flight.
        /// </summary>
        bool Begun => _phase != FlightPhase.Idle && _phase != FlightPhase.Ended;



        /// <summary>
        /// Fresh flight from the release point.
        /// </summary>
        public void Begin(DiscClass c, DiscBody disc, float tiltRad, float attitudeRad, Vector3 releasePos, Vector3 line, Collider[] ignore, Player thrower, string logPrefix, bool noWind)
        {
            _class = c;
            _disc = disc;
            _thrower = thrower;
            _tilt = tiltRad;
            _attitude = attitudeRad;
            _release = releasePos;
            // Normalised so the dot products with the line in End give metres.
            _line = line.normalized;
            _ignore = ignore;
            _logPrefix = logPrefix;
            _noWind = noWind;

            // Setup runs after the fields are set, because it writes the first state from them and
            // logs the model only when there is a thrower.
            Setup();
            
            // The local thrower's camera follows the disc.
            if (Camera.main != null && thrower == Player.m_localPlayer)
                DiscCamera.Follow(_body, _line, Camera.main.transform.position);
        }

        /// <summary>
        /// The flight on a client that came into range mid-throw -- the ZDO says where the disc
        /// already is, so it starts from there instead of from the release point.
        /// </summary>
        public void Resume(DiscClass c, FlightState st)
        {
            _class = c;
            _disc = new DiscBody { Mass = st.Mass, Stability = st.Stability, Spin = st.Spin };
            // A resumed flight has no thrower, so it raises no skill and gets no camera.
            _thrower = null;
            _tilt = st.Tilt;
            _attitude = st.Attitude;
            _release = UnityV3.ToUnity(st.Release);
            _line = UnityV3.ToUnity(st.Line).normalized;
            // Time continues from the owner's count, so MaxSec still covers the whole flight.
            _t = st.Time;
            _glances = st.Glances;
            _logPrefix = "class=" + c.Name + " resumed";
            _lastVel = UnityV3.ToUnity(st.Velocity);
            // TakeVelocity follows Setup, so the synced velocity is applied after the body has
            // been prepared and is held for the next few steps.
            Setup();
            TakeVelocity(_lastVel);
            if (Plugin.TuningLog.Value)
                Plugin.Log.LogInfo($"[shieldgolf] resumed t={_t:0.00} carry={Horizontal(transform.position - _release).magnitude:0.0} speed={_lastVel.magnitude:0.0}");
        }

        /// <summary>
        /// Caches the body and network view and saves the settings that End restores. It then sets
        /// zero linear damping and continuous collision detection, so a fast disc is not slowed by
        /// damping or pushed through thin colliders. Last, it starts the air phase and publishes
        /// the first state.
        /// </summary>
        void Setup()
        {
            _body = GetComponent<Rigidbody>();
            _nview = GetComponent<ZNetView>();
            _own = GetComponentsInChildren<Collider>();
            _origDamping = _body.linearDamping;
            _origAngular = _body.angularDamping;
            _origMode = _body.collisionDetectionMode;
            _origFreeze = _body.freezeRotation;

            _body.linearDamping = 0f;
            _body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // The orientation is written in FixedUpdate, so physics must not turn the body.
            _body.freezeRotation = true;

            // Ignore the thrower until the disc is clear.
            if (_ignore != null) SetIgnore(true);

            _phase = FlightPhase.Air;
            if (Plugin.TuningLog.Value && _thrower != null) LogModel();
            CentreModel();
            WriteState();
        }

        /// <summary>
        /// Turns collisions between the ignored colliders and the disc's own colliders off or on.
        /// </summary>
        void SetIgnore(bool on)
        {
            _ignoring = on;
            if (_ignore == null || _own == null) return;
            // Every pair of thrower and disc colliders is toggled; null entries are skipped.
            foreach (Collider t in _ignore)
            {
                foreach (Collider d in _own)
                {
                    if (t != null && d != null)
                        Physics.IgnoreCollision(t, d, on);
                }
            }
        }

        /// <summary>
        /// Only the owner of the ZDO advances the arc; other clients watch and follow it.
        ///
        /// All flight physics is stepped here so the arc is a function of the simulation step,
        /// not of the frame rate.
        /// </summary>
        void FixedUpdate()
        {
            if (!Begun) return;

            if (_nview == null || !_nview.IsValid()) { End(false); return; }
            ZDO zdo = _nview.GetZDO();
            bool owner = _nview.IsOwner();
            // FlightGuard decides, from ownership, contact and whether another client owns the
            // ZDO, whether to watch, continue, reclaim or end.
            FlightOwnership ownership = FlightGuard.Ownership(owner, _contacted, !owner && zdo.HasOwner());

            // A client that was watching and may now fly the disc takes over from the last synced
            // state; if the owner already reported contact or the state does not decode, the
            // flight ends instead.
            if (_phase == FlightPhase.Watching && ownership != FlightOwnership.Watch)
            {
                _phase = FlightPhase.Air;
                if (_landedElsewhere || !TakeOverFromZdo(zdo)) { End(true); return; }
                // Only Continue re-applies the velocity here; Reclaim does so in its own case
                // below.
                if (ownership == FlightOwnership.Continue) TakeVelocity(_lastVel);
            }

            switch (ownership)
            {
                case FlightOwnership.Watch:
                    Watch(zdo);
                    return;

                case FlightOwnership.Reclaim:
                    // An ownerless disc is claimed and flown from here, so it doesn't sit frozen
                    // mid-air for everyone. Ownership is taken before the transform is written.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.SetPosition(transform.position);
                    zdo.SetRotation(transform.rotation);
                    TakeVelocity(_lastVel);
                    if (Plugin.TuningLog.Value)
                        Plugin.Log.LogInfo($"[shieldgolf] reclaimed t={_t:0.00} carry={Horizontal(transform.position - _release).magnitude:0.0} speed={_lastVel.magnitude:0.0}");
                    break;

                case FlightOwnership.End:
                    if (Plugin.TuningLog.Value)
                        Plugin.Log.LogInfo($"[shieldgolf] {_logPrefix} ownership lost at carry={Horizontal(transform.position - _release).magnitude:0.0} time={_t:0.00}");
                    End(false);
                    return;
            }

            // A fixed step keeps _t in simulated time; with a step of 0.02 s each call adds 0.02.
            float dt = Time.fixedDeltaTime;
            _t += dt;
            if (_ignoring && _t >= IgnoreThrowerSec) SetIgnore(false);
            // Trace fires on the step where _t crosses a multiple of 0.25 s: _t of 0.51 with a dt
            // of 0.02 gives a remainder of 0.01, which is below 0.02.
            bool trace = Plugin.TuningLog.Value && Mathf.Repeat(_t, 0.25f) < dt;

            // Water ends the flight where the disc meets it.
            if (!_contacted && FlightGuard.HitWater(transform.position.y, Floating.GetLiquidLevel(transform.position)))
            {
                _landing = ContactKind.Water;
                // Water costs no wear, and the impact keeps the body's current velocity as the
                // outgoing value.
                Contact(0f);
                _impact = new Impact { Time = _t, TiltDeg = _tilt * Mathf.Rad2Deg, Position = transform.position, VelocityIn = _lastVel, Normal = Vector3.up, VelocityOut = _body.linearVelocity, Kind = ContactKind.Water };
            }

            // The phase may have changed since the last step through collision callbacks or the
            // water check above.
            switch (_phase)
            {
                case FlightPhase.Air:
                    if (!StepAir(dt, trace)) return; // a stall resolved to a landing this frame
                    break;
                case FlightPhase.Rolling:
                    Roll(dt);
                    break;
                default:
                    StepLanded(dt, trace);
                    break;
            }

            // The cap also ends flights whose landed, sliding or rolling phase never settles.
            if (_t >= MaxSec) End(true);
        }

        /// <summary>
        /// Handles the Landed and Sliding phases. Sliding is stepped by Slide. Otherwise, once the
        /// rest timer reports stillness, an unblocked disc on a too-steep face starts sliding and
        /// any other disc ends the flight.
        /// </summary>
        void StepLanded(float dt, bool trace)
        {
            if (trace)
                Plugin.Log.LogInfo($"[shieldgolf] trace t={_t:0.00} pos={transform.position:F2} vel={_body.linearVelocity:F2} {(_phase == FlightPhase.Sliding ? "sliding" : "landed")} ground={_restNormal:F2}");
            // Counted on every landed step and reset by OnCollisionStay.
            _sinceContact++;
            if (_phase == FlightPhase.Sliding)
            {
                Slide(dt);
                return;
            }
            if (_rest.Feed(_body.linearVelocity.magnitude, dt, true))
            {
                // At rest on a face too steep to stay on: slide down it instead.
                if (!_slideBlocked && Landing.TooSteep(UnityV3.ToV3(_restNormal), 38f))
                {
                    StartSlide();
                    return;
                }
                End(true);
            }
        }

        /// <summary>
        /// Drops the height, so carry and distance are ground distances.
        /// </summary>
        static Vector3 Horizontal(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// Runs once, guarded by Begun. It records the roll end if the disc was still rolling, puts
        /// the mesh back, clears the state for watchers, releases the camera and the collision
        /// ignore, and restores the body settings. Finished and Distance are set before listeners
        /// run.
        /// </summary>
        void End(bool finished)
        {
            if (!Begun) return;
            bool rolling = _phase == FlightPhase.Rolling;
            _phase = FlightPhase.Ended;
            if (rolling)
            {
                _rollEnd = _t;
                _rollEndPos = transform.position;
            }
            RestoreModel();
            // Watching clients read an empty state as the disc having landed.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                _nview.GetZDO().Set("shieldgolf_state", "");
            DiscCamera.Landed(_body);
            if (_ignoring) SetIgnore(false);
            if (_body != null)
            {
                _body.linearDamping = _origDamping;
                _body.angularDamping = _origAngular;
                _body.collisionDetectionMode = _origMode;
                _body.freezeRotation = _origFreeze;
            }
            Finished = finished;
            Distance = Horizontal(transform.position - _release).magnitude;
            // A flight that never touched anything reports its rest distance as the carry.
            if (finished && !_contacted && !_landedElsewhere) _carry = Distance;

            if (finished && Plugin.TuningLog.Value)
            {
                Vector3 rest = Horizontal(transform.position - _release);
                // Lateral offset is measured to the right of the line: with the line along +Z, a
                // rest at (3,0,40) gives a lateral of 3.
                float lateral = Vector3.Dot(rest, Vector3.Cross(Vector3.up, _line));
                ItemDrop.ItemData item = GetComponent<ItemDrop>()?.m_itemData;
                Vector3 meanWind = _windN > 0 ? _windSum / _windN : Vector3.zero;
                Vector3 dir = _line.normalized;
                // The mean wind is split into a part across the line, on the same right-hand axis
                // as lateral, and a part along it.
                float across = Vector3.Dot(meanWind, Vector3.Cross(Vector3.up, dir));
                float along = Vector3.Dot(meanWind, dir);
                Plugin.Log.LogInfo($"[shieldgolf] {_logPrefix} wind={_wind:0.0} wind_across={across:0.0} wind_along={along:0.0} end_tilt={_tilt * Mathf.Rad2Deg:0} time={(_contacted || _landedElsewhere ? _contactTime : _t):0.00} carry={_carry:0.0} rest={rest.magnitude:0.0} lateral={lateral:0.0} durability={(item != null ? item.m_durability : 0f):0}");
            }

            try
            {
                Ended?.Invoke(this);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[shieldgolf] flight end listener failed: " + e);
            }
            // Removes only this component; the item and its body stay in the world.
            Destroy(this);
        }

        /// <summary>
        /// Applies a velocity taken over from sync. When this client owns the ZDO, it publishes the
        /// velocity as the body velocity there, then enables gravity, wakes the body and sets the
        /// velocity. It arms three steps in which StepAir restores the velocity if the body drops
        /// below half of it.
        /// </summary>
        void TakeVelocity(Vector3 v)
        {
            _lastVel = v;
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                _nview.GetZDO().Set(ZDOVars.s_bodyVelHash, v);
            _body.useGravity = true;
            _body.WakeUp();
            _body.linearVelocity = v;
            _restoreFrames = 3;
        }

        /// <summary>
        /// A snapshot of everything needed to fly the disc elsewhere; the velocity is the one
        /// StepAir last saved, not the body's current velocity.
        /// </summary>
        FlightState State() => new FlightState
        {
            ClassName = _class.Name,
            Tilt = _tilt,
            Attitude = _attitude,
            Mass = _disc.Mass,
            Stability = _disc.Stability,
            Spin = _disc.Spin,
            Time = _t,
            Release = UnityV3.ToV3(_release),
            Line = UnityV3.ToV3(_line),
            Velocity = UnityV3.ToV3(_lastVel),
            Glances = _glances
        };

        void WriteState()
        {
            // Writing stops once contact is made, so the empty string set in Contact stays as the
            // landed signal.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _contacted) return;
            ZDO zdo = _nview.GetZDO();
            zdo.Set("shieldgolf_state", State().Encode());
            // The state is stamped with network time in ticks, or 0 when there is no network
            // instance.
            zdo.Set("shieldgolf_stamp", ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
        }

        /// <summary>
        /// Loads the bank, attitude, glances and velocity from the owner's last state, and time
        /// only moves forward by taking the larger of the local and synced values. Returns false
        /// when the state is missing or fails to decode, as it does after the owner clears it at
        /// contact.
        /// </summary>
        bool TakeOverFromZdo(ZDO zdo)
        {
            if (!FlightState.TryDecode(zdo.GetString("shieldgolf_state", ""), out FlightState st)) return false;
            _tilt = st.Tilt;
            _attitude = st.Attitude;
            _t = Mathf.Max(_t, st.Time);
            _glances = st.Glances;
            _lastVel = UnityV3.ToUnity(st.Velocity);
            return true;
        }

        /// <summary>
        /// Another client flies the disc: follow it until its state says it landed and it comes to rest.
        /// </summary>
        void Watch(ZDO zdo)
        {
            float dt = Time.fixedDeltaTime;
            if (_phase != FlightPhase.Watching)
            {
                _phase = FlightPhase.Watching;
                _watchLastPos = transform.position;
                if (_ignoring) SetIgnore(false);
                if (Plugin.TuningLog.Value)
                    Plugin.Log.LogInfo($"[shieldgolf] handed over t={_t:0.00} carry={Horizontal(transform.position - _release).magnitude:0.0}");
            }

            _t += dt;
            // The first empty state string is taken as the owner's contact: the carry comes from
            // the ZDO, falling back to the distance measured here.
            if (!_landedElsewhere && zdo.GetString("shieldgolf_state", "").Length == 0)
            {
                _landedElsewhere = true;
                _contactTime = _t;
                _carry = zdo.GetFloat("shieldgolf_carry", Horizontal(transform.position - _release).magnitude);
                // The thrower's own client raises the skill here when another client flew the
                // disc.
                if (_thrower != null && _thrower == Player.m_localPlayer)
                    _thrower.RaiseSkill(Skills.SkillType.Blocking, ThrowMath.SkillXp(_carry, MetresPerBlock));
            }

            if (_landedElsewhere)
            {
                // Speed is measured from the transform's movement between steps: 0.01 m in 0.02 s
                // is 0.5 m/s.
                float speed = (transform.position - _watchLastPos).magnitude / dt;
                if (_watchRest.Feed(speed, dt, true)) End(true);
            }
            _watchLastPos = transform.position;
            if (_t >= MaxSec) End(true);
        }

        /// <summary>
        /// Moves the mesh so its centre sits on the body's origin with its thinnest axis pointing up;
        /// RestoreModel undoes it.
        /// </summary>
        void CentreModel()
        {
            // Only the first child MeshFilter is used, and a mesh on the body itself is left
            // alone. The thinnest bounds axis is taken as the face, so extents of (0.3, 0.02, 0.3)
            // pick up; ties go to x, then y.
            MeshFilter mesh = GetComponentInChildren<MeshFilter>();
            if (mesh == null || mesh.sharedMesh == null || mesh.transform == transform) return;

            Transform root = transform;
            Bounds bounds = mesh.sharedMesh.bounds;
            Vector3 ext = bounds.extents;
            Vector3 thin = ext.x <= ext.y && ext.x <= ext.z ? Vector3.right : ext.y <= ext.z ? Vector3.up : Vector3.forward;
            Vector3 centre = root.InverseTransformPoint(mesh.transform.TransformPoint(bounds.center));
            Vector3 face = root.InverseTransformDirection(mesh.transform.TransformDirection(thin)).normalized;
            if (Vector3.Dot(face, Vector3.up) < 0f) face = -face;
            Quaternion align = Quaternion.FromToRotation(face, Vector3.up);

            _model = mesh.transform;
            _modelPos = _model.localPosition;
            _modelRot = _model.localRotation;
            Vector3 localPos = root.InverseTransformPoint(_model.position);
            Quaternion localRot = Quaternion.Inverse(root.rotation) * _model.rotation;
            // The pivot's offset from the bounds centre is rotated by the alignment, so the
            // centre, not the pivot, ends on the origin.
            _model.position = root.TransformPoint(align * (localPos - centre));
            _model.rotation = root.rotation * (align * localRot);
        }

        /// <summary>
        /// Puts the mesh back where it was, moving the body instead so the disc stays where it is seen.
        /// </summary>
        void RestoreModel()
        {
            if (_model == null) return;
            Vector3 pos = _model.position;
            Quaternion rot = _model.rotation;
            _model.localPosition = _modelPos;
            _model.localRotation = _modelRot;
            Transform root = transform;
            // The body is turned so that the mesh, at its original local rotation, keeps its
            // current world rotation; the shift below then keeps its world position.
            root.rotation = rot * Quaternion.Inverse(Quaternion.Inverse(root.rotation) * _model.rotation);
            root.position += pos - _model.position;
            if (_body != null)
            {
                // The Rigidbody pose is written as well, so the physics pose matches the moved
                // transform at once.
                _body.position = root.position;
                _body.rotation = root.rotation;
            }
            _model = null;
        }

        /// <summary>
        /// Logs each mesh's bounds centre, face axis and world size, and each collider's centre,
        /// all in the body's frame, using the same thin-axis rule as CentreModel.
        /// </summary>
        void LogModel()
        {
            Transform root = transform;
            foreach (MeshFilter mesh in GetComponentsInChildren<MeshFilter>())
            {
                if (mesh.sharedMesh == null) continue;
                Bounds bounds = mesh.sharedMesh.bounds;
                Vector3 ext = bounds.extents;
                Vector3 thin = ext.x <= ext.y && ext.x <= ext.z ? Vector3.right : ext.y <= ext.z ? Vector3.up : Vector3.forward;
                Vector3 centre = root.InverseTransformPoint(mesh.transform.TransformPoint(bounds.center));
                Vector3 face = root.InverseTransformDirection(mesh.transform.TransformDirection(thin)).normalized;
                Plugin.Log.LogInfo($"[shieldgolf] model mesh={mesh.name} centre={centre:F3} face_axis={face:F3} size={Vector3.Scale(bounds.size, mesh.transform.lossyScale):F3}");
            }
            foreach (Collider col in GetComponentsInChildren<Collider>())
            {
                Plugin.Log.LogInfo($"[shieldgolf] model collider={col.name} type={col.GetType().Name} centre={root.InverseTransformPoint(col.bounds.center):F3}");
            }
        }
    }

}
