/*
 * Simulates one thrown disc as a Unity component. Begin or Resume captures the throw, and Setup
 * saves the rigidbody settings and switches it into flight mode. FixedUpdate then drives a phase
 * machine (Air, Rolling, Landed, Sliding, Watching) until End restores the body, raises Ended and
 * removes the component. Only the ZDO owner simulates. It writes encoded flight state every 0.1 s
 * and clears StateKey at contact. Other machines watch until StateKey empties and the disc stops
 * moving, and if ownership comes back they can resume from the last state written. Collision
 * callbacks turn the first contact into a glance, skip, roll or landing.
 */
using HarmonyLib;
using ShieldGolf.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShieldGolf;

/// <summary>
/// Everything that makes the disc a disc: on release true flight starts, with
/// aero and wind driving it. On contact it glances, skips, rolls, slides or
/// stops, and the flight ends once it comes to rest.
/// </summary>
public class DiscFlight : MonoBehaviour
{
    /// <summary>
    /// For this many seconds of flight time, the colliders passed in as ignore cannot collide with
    /// the disc, so it can leave the thrower's hands.
    /// </summary>
    const float IgnoreThrowerSec = 0.3f;
    /// <summary>
    /// Hard cap on flight time. FixedUpdate and Watch both end the flight as finished once _t
    /// reaches it.
    /// </summary>
    const float MaxSec = 20f;
    public const float MaxRollSec = 6f;
    /// <summary>
    /// Roll draws the disc on its edge at this angle, signed by the tilt it landed with.
    /// </summary>
    public const float RollEdgeDeg = 80f;
    public const float RollStopSpeed = 1f;
    /// <summary>
    /// Only non-terrain hits can glance. Once three glances are used, the next non-terrain
    /// collision always counts as contact.
    /// </summary>
    const int MaxGlances = 3;
    /// <summary>
    /// Rolling spin is ground speed over this radius, e.g. 2 m/s / 0.1055 ≈ 19 rad/s.
    /// </summary>
    const float DiscRadius = 0.1055f;
    /// <summary>
    /// Bounds the disc spin that Contact hands to angularVelocity, to ±15 rad/s about the disc's up
    /// axis.
    /// </summary>
    const float LandingSpin = 15f;

    /// <summary>ZDO marker for a disc still in the air. Cleared the moment it
    /// lands.</summary>
    public const string StateKey = "shieldgolf_state";
    /// <summary>
    /// Network time ticks of the last state write, or 0 when there is no ZNet instance.
    /// </summary>
    public const string StampKey = "shieldgolf_stamp";
    /// <summary>Where the disc stopped, written the moment it lands.</summary>
    public const string CarryKey = "shieldgolf_carry";

    /// <summary>How often an owned disc writes its flight state.</summary>
    const float StateEverySec = 0.1f;

    /// <summary>
    /// Fed to FlightModel every air step. A resumed flight rebuilds _disc from the saved mass,
    /// stability and spin.
    /// </summary>
    DiscClass _class;
    DiscBody _disc;
    /// <summary>
    /// Raised once per flight from End, before the component destroys itself. An exception thrown
    /// by a listener is logged and swallowed.
    /// </summary>
    public static event Action<DiscFlight> Ended;

    /// <summary>False when the flight was cut short; the telemetry is then
    /// withheld rather than logged as a short throw.</summary>
    public bool Finished { get; private set; }
    /// <summary>
    /// Horizontal release-to-disc distance at the moment End ran, including any roll or slide.
    /// </summary>
    public float Distance { get; private set; }
    public Player Thrower => _thrower;
    public Vector3 ReleasePoint => _release;

    /// <summary>
    /// None whenever the network view is missing or invalid.
    /// </summary>
    public ZDOID ShieldId => _nview != null && _nview.IsValid() ? _nview.GetZDO().m_uid : ZDOID.None;

    /// <summary>True once the disc has met something.</summary>
    public bool Contacted => _contacted;

    /// <summary>When the disc met something, on the flight's own clock.</summary>
    public float ContactTime => _contactTime;

    public Vector3 ContactPosition => _contactPos;
    public float Carry => _carry;
    /// <summary>
    /// The live tilt, which keeps changing in the air.
    /// </summary>
    public float TiltDeg => _tilt * Mathf.Rad2Deg;
    public int Glances => _glances;

    /// <summary>What the disc met first: "ground", "water", "stuck", or
    /// "hit:Name" for whatever caught it. Empty until it has met
    /// something.</summary>
    public string FirstContact => _landing;

    /// <summary>The elapsed flight time.</summary>
    public float FlightTime => _t;

    /// <summary>
    /// Default until the first contact. A terrain outcome can later rewrite its Kind and
    /// VelocityOut.
    /// </summary>
    public Impact FirstImpact => _impact;
    /// <summary>
    /// One entry per glance, so at most MaxGlances entries.
    /// </summary>
    public List<Impact> GlanceImpacts => _glanceImpacts;
    /// <summary>
    /// _ignoring tracks whether thrower collisions are suppressed. _landedElsewhere is set by Watch
    /// when another owner's copy has cleared StateKey.
    /// </summary>
    bool _contacted, _ignoring, _landedElsewhere;

    /// <summary>True once the disc landed and went rolling.</summary>
    public bool Rolled => _rolled;

    /// <summary>The elapsed flight time the roll ended at. Zero until the disc
    /// has stopped rolling.</summary>
    public float RollEndTime => _rollEnd;

    /// <summary>Where a rolling disc finally stopped. Zero until then.</summary>
    public Vector3 RollEndPosition => _rollEndPos;

    string _landing = "";
    readonly List<Impact> _glanceImpacts = new();

    int _glances;

    bool _rolled;

    float _rollEnd;
    Vector3 _rollEndPos;

    /// <summary>
    /// Fed the air speed each step. Its result only counts after 0.5 s of flight, and a true result
    /// ends the air phase as "stuck".
    /// </summary>
    readonly StillTimer _stall = new(0.3f, 1f);
    Player _thrower;

    /// <summary>Tilt is the roll — the edge it hangs on. Zero is flat.</summary>
    float _tilt, _attitude;
    /// <summary>
    /// Seconds since the roll began, passed to FlightRules.RollStops.
    /// </summary>
    float _rollT;
    /// <summary>
    /// Velocity at the end of the last completed air step. Collisions read it as the incoming
    /// velocity, because by OnCollisionEnter the body's own velocity already holds the collision
    /// response.
    /// </summary>
    Vector3 _lastVel;
    /// <summary>
    /// Horizontal roll velocity stepped by Landing.RollStep. The vertical component is left to
    /// physics.
    /// </summary>
    Vector3 _rollVel;

    /// <summary>
    /// _spinDeg is the visual spin angle, wrapped to [0, 360).
    /// </summary>
    float _spinDeg, _contactTime;

    /// <summary>
    /// _origFreeze is saved in Setup and restored at contact, at slide and roll end, and in End.
    /// </summary>
    bool _origFreeze;
    string _logPrefix;
    Rigidbody _body;
    ZNetView _nview;
    /// <summary>
    /// The mesh transform shifted by CentreModel. Its saved local pose is put back in RestoreModel,
    /// which then nulls it.
    /// </summary>
    Transform _model;
    Vector3 _modelPos;
    /// <summary>
    /// Counts down the air steps after TakeVelocity during which the target velocity is reasserted.
    /// </summary>
    int _restoreFrames;
    Quaternion _modelRot;

    /// <summary>
    /// _line is normalised, so dot products against it and against Cross(up, _line) come out in
    /// metres.
    /// </summary>
    Vector3 _release, _line;
    /// <summary>
    /// _ignore holds the thrower's colliders and _own the disc's. SetIgnore pairs every one with
    /// every other.
    /// </summary>
    Collider[] _ignore, _own;

    float _origDamping, _origAngular;
    CollisionDetectionMode _origMode;

    /// <summary>Elapsed flight time, for the record.</summary>
    float _t;

    /// <summary>
    /// Horizontal release-to-contact distance. A finished flight that never made contact gets its
    /// final distance instead, in End.
    /// </summary>
    float _carry;

    /// <summary>Strongest wind force met in the air.</summary>
    float _wind;

    /// <summary>Summed wind force over the air frames, averaged for the log.</summary>
    Vector3 _windSum;

    /// <summary>
    /// Number of air steps summed into _windSum. End averages only when it is above zero.
    /// </summary>
    int _windN;

    Vector3 _contactPos;
    Impact _impact;

    /// <summary>
    /// Landed steps since OnCollisionStay last saw an upward-facing contact. StepLanded increments
    /// it and OnCollisionStay resets it to 0.
    /// </summary>
    int _sinceContact;

    /// <summary>
    /// The default value means not begun. See Begun.
    /// </summary>
    FlightPhase _phase;

    /// <summary>
    /// Set once a slide ends with a blocking verdict. From then on, resting on a steep surface ends
    /// the flight instead of starting another slide.
    /// </summary>
    bool _slideBlocked;

    Vector3 _slideStart;

    /// <summary>The normal of the last surface the disc was touching.</summary>
    Vector3 _restNormal = Vector3.up;
    /// <summary>
    /// Rest detector for the Landed phase. StartSlide and StopSlide reset it so each phase needs
    /// its own still period.
    /// </summary>
    readonly StillTimer _rest = new(0.3f, 0.5f);

    readonly SlideState _slide = new();
    /// <summary>
    /// Watching machines feed this timer speeds derived from position change, since they do not
    /// simulate the body.
    /// </summary>
    readonly StillTimer _watchRest = new(0.3f, 0.5f);

    float _stateTimer;

    Vector3 _watchLastPos;
    /// <summary>
    /// ForceWind applies wind even when the config switch is off. NoWind disables wind in either
    /// case.
    /// </summary>
    public static bool NoWind, ForceWind;

    /// <summary>
    /// Bound once, by reflection, to ItemDrop's Save. Wear calls it after changing durability.
    /// </summary>
    static readonly Action<ItemDrop> SaveDrop =
        AccessTools.MethodDelegate<Action<ItemDrop>>(AccessTools.Method(typeof(ItemDrop), "Save"));

    /// <summary>
    /// True from Setup until End sets Ended. Callbacks and End itself use it to ignore a disc that
    /// is not flying.
    /// </summary>
    bool Begun => _phase != default && _phase != FlightPhase.Ended;

    /// <summary>
    /// Snapshot of one contact. VelocityIn is the last air-step velocity and VelocityOut the
    /// velocity after the response.
    /// </summary>
    public struct Impact
    {
        public float Time;
        public float TiltDeg;
        public Vector3 Position;
        public Vector3 VelocityIn;
        public Vector3 Normal;
        public Vector3 VelocityOut;
        public string Kind;
    }

    /// <summary>Hand the disc to the aim and put it into the air.</summary>
    public void Begin(DiscClass c, DiscBody disc, float tiltRad, float attitudeRad,
        Vector3 releasePos, Vector3 line, Collider[] ignore, Player thrower, string logPrefix)
    {
        _class = c;
        _disc = disc;
        _thrower = thrower;
        _tilt = tiltRad;
        _attitude = attitudeRad;
        _release = releasePos;
        _line = line.normalized;
        _ignore = ignore;
        _logPrefix = logPrefix;
        Setup();
        // The camera follows only on the thrower's own machine.
        if (Camera.main != null && thrower == Player.m_localPlayer)
            DiscCamera.Follow(_body, _line, Camera.main.transform.position);
    }

    /// <summary>Pick up a flight from its saved state.</summary>
    public void Resume(DiscClass c, FlightState st)
    {
        _class = c;
        // Only mass, stability and spin survive the save, so any other disc property starts fresh.
        _disc = new DiscBody { Mass = st.Mass, Stability = st.Stability, Spin = st.Spin };
        // With no thrower, a resumed flight grants no skill XP and skips LogModel.
        _thrower = null;
        _tilt = st.Tilt;
        _attitude = st.Attitude;
        _release = UnityV3.ToUnity(st.Release);
        _line = UnityV3.ToUnity(st.Line).normalized;
        // Flight time continues from the saved clock, so the MaxSec cap still counts the time
        // already flown.
        _t = st.Time;
        _glances = st.Glances;
        _logPrefix = "class=" + c.Name + " resumed";
        _lastVel = UnityV3.ToUnity(st.Velocity);
        Setup();
        // Setup runs first because TakeVelocity needs _body and _nview.
        TakeVelocity(UnityV3.ToUnity(st.Velocity));
        if (Plugin.TuningLog.Value)
            Plugin.Log.LogInfo($"[shieldgolf] resumed t={_t:0.00} carry={Horizontal(transform.position - _release).magnitude:0.0} speed={_lastVel.magnitude:0.0}");
    }

    /// <summary>Shared between thrown and resumed flight: everything a flight
    /// needs once it exists.</summary>
    void Setup()
    {
        _body = GetComponent<Rigidbody>();
        _nview = GetComponent<ZNetView>();
        // Includes colliders on child objects, so ignoring covers every part of the disc.
        _own = GetComponentsInChildren<Collider>();
        _origDamping = _body.linearDamping;
        _origAngular = _body.angularDamping;
        _origMode = _body.collisionDetectionMode;
        _origFreeze = _body.freezeRotation;

        // With linear damping at zero, only the aero force slows the disc in the air.
        _body.linearDamping = 0f;
        // Continuous dynamic detection keeps a fast disc from passing through thin colliders
        // between steps.
        _body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        // Physics may not turn the body. StepAir and Roll set its rotation with MoveRotation.
        _body.freezeRotation = true;
        if (_ignore != null) SetIgnore(true);
        _phase = FlightPhase.Air;
        // LogModel runs before CentreModel, so it logs the model as authored.
        if (Plugin.TuningLog.Value && _thrower != null) LogModel();

        CentreModel();
        // State is written straight away, so a watcher or later resume has data before the first
        // 0.1 s tick.
        WriteState();
    }

    void SetIgnore(bool on)
    {
        _ignoring = on;
        if (_ignore == null || _own == null) return;
        foreach (var a in _ignore)
        foreach (var b in _own)
            if (a != null && b != null) Physics.IgnoreCollision(a, b, on);
    }

    void FixedUpdate()
    {
        if (!Begun) return;
        // A disc whose view has gone cannot be tracked, so the flight ends unfinished.
        if (_nview == null || !_nview.IsValid()) { End(false); return; }
        var zdo = _nview.GetZDO();
        bool owned = _nview.IsOwner();
        // Ownership depends on whether this machine owns the ZDO, whether the disc has made
        // contact, and whether some other machine owns it.
        var ownership = FlightGuard.Ownership(owned, _contacted, !owned && zdo.HasOwner());
        // Leaving the Watching phase means this machine simulates again.
        if (_phase == FlightPhase.Watching && ownership != FlightOwnership.Watch)
        {
            // Taken over again — carry on from the state the last owner wrote.
            _phase = FlightPhase.Air;
            // If the other copy already landed, or no state can be decoded, the flight ends as
            // finished rather than resuming.
            if (_landedElsewhere || !TakeOverFromZdo(zdo)) { End(true); return; }
            // Only Sim reapplies velocity here. Reclaim does it in the switch below.
            if (ownership == FlightOwnership.Sim) TakeVelocity(_lastVel);
        }
        switch (ownership)
        {
            case FlightOwnership.Watch:
                Watch(zdo);
                return;
            case FlightOwnership.Reclaim:
                // Nobody owns the disc: carry the flight on from this machine
                // rather than losing it.
                zdo.SetOwner(ZDOMan.GetSessionID());
                // Position and rotation are pushed to the ZDO so it matches this copy from the
                // moment of reclaim.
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

        float dt = Time.fixedDeltaTime;
        _t += dt;
        // Suppression ends at 0.3 s of flight time, counted on the flight clock.
        if (_ignoring && _t >= IgnoreThrowerSec) SetIgnore(false);
        // Traces roughly one step per 0.25 s. With dt 0.02 at t = 0.51, Repeat gives 0.01 < 0.02,
        // so that step logs.
        bool trace = Plugin.TuningLog.Value && Mathf.Repeat(_t, 0.25f) < dt;

        // Water counts only before any other contact. Contact runs first and then _impact is
        // filled, with Normal forced to up.
        if (!_contacted && FlightGuard.HitWater(transform.position.y, Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water)))
        {
            _landing = "water";
            Contact(0f);
            _impact = new Impact { Time = _t, TiltDeg = _tilt * Mathf.Rad2Deg, Position = transform.position, VelocityIn = _lastVel, Normal = Vector3.up, VelocityOut = _body.linearVelocity, Kind = "water" };
        }

        // Landed and Sliding both go to StepLanded, which splits them.
        switch (_phase)
        {
            case FlightPhase.Air:
                // A stall ends the step early, so the MaxSec check waits for the next step.
                if (!StepAir(dt, trace)) return;
                break;
            case FlightPhase.Rolling:
                Roll(dt);
                break;
            default:
                StepLanded(dt, trace);
                break;
        }
        if (_t >= MaxSec) End(true);
    }

    bool StepAir(float dt, bool trace)
    {
        // For three steps after TakeVelocity, gravity stays on. If physics has left the body under
        // half the target speed (say 8 m/s against 20), the stored velocity is set again.
        if (_restoreFrames > 0)
        {
            _restoreFrames--;
            _body.useGravity = true;
            if (_body.linearVelocity.magnitude < 0.5f * _lastVel.magnitude)
                _body.linearVelocity = _lastVel;
        }

        var wind = Vector3.zero;
        if ((Plugin.WindOn.Value || ForceWind) && !NoWind && EnvMan.instance != null)
            wind = EnvMan.instance.GetWindForce() * Plugin.Flight.WindScale;
        // The peak, sum and count are collected only in the air, for End's log.
        _wind = Mathf.Max(_wind, wind.magnitude);
        _windSum += wind;
        _windN++;

        // The aero acceleration is computed from velocity, class, disc, tilt, attitude, wind and
        // tuning. The roll rate comes back through rollRate.
        var aero = FlightModel.AeroAccel(UnityV3.ToV3(_body.linearVelocity), _class, _disc, _tilt, _attitude,
            UnityV3.ToV3(wind), Plugin.Flight, out float rollRate, UnityV3.ToV3(_line));
        // Tilt integrates the roll rate, scaled by the ramp for this flight time, then is clamped.
        _tilt = FlightModel.ClampTilt(_tilt + rollRate * FlightModel.RollRamp(_t, Plugin.Flight) * dt);
        var flat = new Vector3(_body.linearVelocity.x, 0f, _body.linearVelocity.z);
        _spinDeg = Mathf.Repeat(_spinDeg + FlightModel.VisualSpinDegPerSec(_disc.Spin) * dt, 360f);
        // The disc is posed only above 0.1 m/s of horizontal speed (squared 0.01), where the
        // heading from the flat velocity is meaningful.
        if (flat.sqrMagnitude > 0.01f)
        {
            var heading = UnityV3.ToUnity(FlightModel.Frame(UnityV3.ToV3(flat), UnityV3.ToV3(_line), Plugin.Flight));
            _body.MoveRotation(FlightRotation(heading, _tilt * Mathf.Rad2Deg, _attitude * Mathf.Rad2Deg)
                * Quaternion.AngleAxis(_spinDeg, Vector3.up));
        }
        // A gravity correction is added to the aero vector before it is applied.
        aero.Y += FlightGuard.GravityCorrection(Physics.gravity.y);
        // Acceleration mode makes the push independent of the rigidbody's mass.
        _body.AddForce(UnityV3.ToUnity(aero), ForceMode.Acceleration);

        // On a stall the disc lands where it is, with no wear. The rest normal is reset to up.
        if (_stall.Feed(_body.linearVelocity.magnitude, dt, _t > 0.5f))
        {
            if (Plugin.TuningLog.Value)
                Plugin.Log.LogInfo($"[shieldgolf] stalled t={_t:0.00} pos={transform.position:F2}: landed where it stuck");
            _landing = "stuck";
            _impact = new Impact { Time = _t, TiltDeg = _tilt * Mathf.Rad2Deg, Position = transform.position, VelocityIn = _lastVel, Normal = Vector3.up, VelocityOut = Vector3.zero, Kind = _landing };
            _restNormal = Vector3.up;
            Contact(0f);
            return false;
        }

        // Updated only after a full air step, so a collision in the next physics step sees this
        // velocity.
        _lastVel = _body.linearVelocity;
        _stateTimer += dt;
        // Once 0.1 s has accumulated, the timer resets to zero and the state is written.
        if (_stateTimer >= StateEverySec)
        {
            _stateTimer = 0f;
            WriteState();
        }
        if (trace)
            Plugin.Log.LogInfo($"[shieldgolf] trace t={_t:0.00} pos={transform.position:F2} vel={_body.linearVelocity:F2} aero={UnityV3.ToUnity(aero):F2} tilt={_tilt * Mathf.Rad2Deg:0}");
        return true;
    }

    void OnCollisionStay(Collision collision)
    {
        // Surface normals are collected only while landed or sliding.
        if (_phase != FlightPhase.Landed && _phase != FlightPhase.Sliding) return;
        var best = Vector3.zero;
        // The contact whose normal points most upward is chosen.
        for (int i = 0; i < collision.contactCount; i++)
        {
            var n = collision.GetContact(i).normal;
            if (n.y > best.y) best = n;
        }
        // Walls and ceilings (normal y ≤ 0) leave the rest normal untouched.
        if (best.y <= 0f) return;
        // After a gap in contact any upward normal replaces the old one. While contact continues,
        // only a flatter one does: y 0.7 then 0.9 keeps 0.9.
        if (_sinceContact > 0 || best.y > _restNormal.y) _restNormal = best;
        _sinceContact = 0;
    }

    void OnCollisionEnter(Collision collision)
    {
        if (!Begun || _phase == FlightPhase.Watching) return;
        // The layer name decides ground. Only "terrain" counts.
        string layer = LayerMask.LayerToName(collision.collider.gameObject.layer);
        bool ground = layer == "terrain";
        // While rolling, any non-terrain hit stops the roll, and terrain hits are ignored.
        if (_phase == FlightPhase.Rolling)
        {
            if (!ground) StopRolling();
            return;
        }
        // Only the first contact is handled. Later collisions are left to plain physics.
        if (_contacted) return;

        // Glances are checked only for non-terrain hits with a contact point, and only while the
        // glance budget lasts.
        if (!ground && collision.contactCount > 0 && _glances < MaxGlances)
        {
            var hit = Landing.Hit(UnityV3.ToV3(_lastVel), UnityV3.ToV3(collision.GetContact(0).normal));
            if (hit.Kind == LandingKind.Glance)
            {
                _glances++;
                _glanceImpacts.Add(new Impact
                {
                    Time = _t, TiltDeg = _tilt * Mathf.Rad2Deg, Position = transform.position, VelocityIn = _lastVel,
                    Normal = collision.GetContact(0).normal, VelocityOut = UnityV3.ToUnity(hit.Velocity), Kind = "glance",
                });
                // Both are set so the next collision reads the deflected velocity as incoming.
                _body.linearVelocity = _lastVel = UnityV3.ToUnity(hit.Velocity);
                Wear(Plugin.WearPerHit.Value);
                if (Plugin.TuningLog.Value)
                    Plugin.Log.LogInfo($"[shieldgolf] glance t={_t:0.00} with={collision.collider.name} layer={layer} speed={_lastVel.magnitude:0.0}");
                return;
            }
        }

        if (Plugin.TuningLog.Value)
            Plugin.Log.LogInfo($"[shieldgolf] contact t={_t:0.00} with={collision.collider.name} layer={layer} pos={transform.position:F2}");
        // The contact is first recorded as a plain landing. For terrain, the outcome below may
        // rename it.
        _landing = ground ? "ground" : "hit:" + collision.collider.name;
        _impact = new Impact
        {
            Time = _t, TiltDeg = _tilt * Mathf.Rad2Deg, Position = transform.position, VelocityIn = _lastVel,
            Normal = collision.contactCount <= 0 ? Vector3.up : collision.GetContact(0).normal,
            VelocityOut = _body.linearVelocity, Kind = _landing,
        };
        // Contact clears StateKey and writes the carry. The wear amount depends on whether terrain
        // was hit.
        Contact(ground ? Plugin.WearPerLanding.Value : Plugin.WearPerHit.Value);
        if (!ground || collision.contactCount == 0) return;

        // The landing outcome uses the tilt relative to the heading at impact, not the raw tilt.
        float headingTilt = FlightModel.HeadingTilt(UnityV3.ToV3(_lastVel), _tilt, _attitude, UnityV3.ToV3(_line), Plugin.Flight);
        var outcome = Landing.Outcome(UnityV3.ToV3(_lastVel), headingTilt, UnityV3.ToV3(collision.GetContact(0).normal), _disc.Spin);
        // A default kind means a plain landing, which keeps "ground" and the physics response.
        if (outcome.Kind != default)
        {
            _landing = _impact.Kind = outcome.Kind.ToString().ToLowerInvariant();
            _impact.VelocityOut = UnityV3.ToUnity(outcome.Velocity);
        }
        if (Plugin.TuningLog.Value && outcome.Kind != default)
            Plugin.Log.LogInfo($"[shieldgolf] {outcome.Kind.ToString().ToLowerInvariant()} tilt={_tilt * Mathf.Rad2Deg:0} speed={_lastVel.magnitude:0.0}");
        // On a skip the phase stays Landed, as Contact set it. Only the velocity is replaced, and
        // rest detection takes over.
        if (outcome.Kind == LandingKind.Skip)
        {
            _body.linearVelocity = UnityV3.ToUnity(outcome.Velocity);
            return;
        }
        // A roll takes over from Landed. Rotation is frozen again because Roll poses the disc
        // itself.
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

    void Contact(float wear)
    {
        _contacted = true;
        _phase = FlightPhase.Landed;
        _contactTime = _t;
        _contactPos = transform.position;
        _carry = Horizontal(transform.position - _release).magnitude;
        // Only the owner writes. An empty StateKey is how watchers learn the disc has landed.
        if (_nview != null && _nview.IsValid() && _nview.IsOwner())
        {
            var zdo = _nview.GetZDO();
            zdo.Set(StateKey, "");
            zdo.Set(CarryKey, _carry);
        }
        // Rotation goes back to physics, with the disc's spin clamped and applied about its own up
        // axis.
        _body.freezeRotation = _origFreeze;
        _body.angularVelocity = transform.up * Mathf.Clamp(_disc.Spin, -LandingSpin, LandingSpin);
        Wear(wear);
        // Skill XP is raised only on the machine of the local thrower.
        if (_thrower != null && _thrower == Player.m_localPlayer)
            _thrower.RaiseSkill(Skills.SkillType.Blocking, ThrowMath.SkillXp(_carry, Plugin.MetresPerBlock.Value));
    }

    void Wear(float amount)
    {
        var drop = GetComponent<ItemDrop>();
        // Nothing happens for a missing drop, a non-positive amount, or an item without
        // durability.
        if (drop == null || amount <= 0f || drop.m_itemData == null || !drop.m_itemData.m_shared.m_useDurability) return;
        // Durability floors at 0. For example, 3 minus 5 gives 0.
        drop.m_itemData.m_durability = Mathf.Max(0f, drop.m_itemData.m_durability - amount);
        SaveDrop(drop);
    }

    void Roll(float dt)
    {
        _rollT += dt;
        // The edge angle takes the sign of the landing tilt, so a disc tilted either way rolls on
        // that side.
        float edgeDeg = Mathf.Sign(_tilt) * RollEdgeDeg;
        _rollVel = UnityV3.ToUnity(Landing.RollStep(UnityV3.ToV3(_rollVel), edgeDeg * Mathf.Deg2Rad, dt));
        // Only the horizontal velocity is driven, so gravity and bumps still act vertically.
        var vel = new Vector3(_rollVel.x, _body.linearVelocity.y, _rollVel.z);
        _body.linearVelocity = vel;
        var flat = new Vector3(vel.x, 0f, vel.z);
        // Spin comes from rolling speed over radius, turned the same way as the edge.
        _spinDeg = Mathf.Repeat(_spinDeg + Mathf.Sign(_tilt) * FlightModel.VisualSpinDegPerSec(flat.magnitude / DiscRadius) * dt, 360f);
        if (flat.sqrMagnitude > 0.01f)
            _body.MoveRotation(FlightRotation(flat.normalized, edgeDeg, 0f) * Quaternion.AngleAxis(_spinDeg, Vector3.up));
        // FlightRules.RollStops judges stopping from speed and roll time.
        if (FlightRules.RollStops(flat.magnitude, _rollT)) StopRolling();
    }

    void StartSlide()
    {
        _phase = FlightPhase.Sliding;
        // SlideState records the start, and _slideStart is kept for the log distance.
        _slide.Start(UnityV3.ToV3(transform.position));
        _slideStart = transform.position;
        _rest.Reset();
        _body.freezeRotation = true;
        _body.angularVelocity = Vector3.zero;
        _body.WakeUp();
        // The contact gap resets, so the slide starts as touching.
        _sinceContact = 0;
        if (Plugin.TuningLog.Value)
            Plugin.Log.LogInfo($"[shieldgolf] slide t={_t:0.00} angle={Vector3.Angle(_restNormal, Vector3.up):0} pos={transform.position:F2}");
    }

    void Slide(float dt)
    {
        // The slide step takes the contact gap, whether the current normal is steeper than 38°,
        // and the position. Any non-default verdict ends the slide.
        var verdict = _slide.Step(dt, _sinceContact, Landing.TooSteep(UnityV3.ToV3(_restNormal), 38f), UnityV3.ToV3(transform.position));
        if (verdict != default)
        {
            if (SlideState.Blocks(verdict)) _slideBlocked = true;
            StopSlide(verdict.ToString().ToLowerInvariant());
            return;
        }
        // The downhill direction is flattened and scaled to a fixed 2 m/s. The vertical part is
        // kept but can never point upward.
        var down = UnityV3.ToUnity(Landing.SlideVelocity(UnityV3.ToV3(_restNormal), 1f));
        var flat = new Vector3(down.x, 0f, down.z).normalized * 2f;
        _body.linearVelocity = new Vector3(flat.x, Mathf.Min(_body.linearVelocity.y, 0f), flat.z);
    }

    void StopSlide(string why)
    {
        _phase = FlightPhase.Landed;
        // Resetting the timer means the disc must stay still afresh before the flight can end.
        _rest.Reset();
        _body.freezeRotation = _origFreeze;
        if (Plugin.TuningLog.Value)
            Plugin.Log.LogInfo($"[shieldgolf] slide_end t={_t:0.00} why={why} dist={(transform.position - _slideStart).magnitude:0.0} angle={Vector3.Angle(_restNormal, Vector3.up):0}");
    }

    void StopRolling()
    {
        _phase = FlightPhase.Landed;
        _rollEnd = _t;
        _rollEndPos = transform.position;
        _body.freezeRotation = _origFreeze;
        // Zeroing the spin stops the disc turning once physics rotation is unfrozen.
        _body.angularVelocity = Vector3.zero;
    }

    void StepLanded(float dt, bool trace)
    {
        if (trace)
            Plugin.Log.LogInfo($"[shieldgolf] trace t={_t:0.00} pos={transform.position:F2} vel={_body.linearVelocity:F2} {(_phase == FlightPhase.Sliding ? "sliding" : "landed")} ground={_restNormal:F2}");
        // OnCollisionStay resets this to zero whenever an upward contact arrives.
        _sinceContact++;
        if (_phase == FlightPhase.Sliding)
        {
            Slide(dt);
            return;
        }

        // Once the rest timer fires, a steep surface starts a slide unless a slide was already
        // blocked. Otherwise the flight ends as finished.
        if (_rest.Feed(_body.linearVelocity.magnitude, dt, true))
        {
            // A disc at rest on a surface too steep to stay on slides down it.
            if (!_slideBlocked && Landing.TooSteep(UnityV3.ToV3(_restNormal), 38f))
            {
                StartSlide();
                return;
            }
            End(true);
            return;
        }
    }

    /// <summary>Distance is reported flat so slopes and return arcs don't inflate it.</summary>
    static Vector3 Horizontal(Vector3 v) => new(v.x, 0f, v.z);

    /// <summary>Always safe to call: restores the model and the body whether
    /// the disc landed or the flight was cut short.</summary>
    void End(bool finished)
    {
        // Repeat calls do nothing, since the phase is no longer begun.
        if (!Begun) return;
        bool rolled = _phase == FlightPhase.Rolling;
        _phase = FlightPhase.Ended;
        // A flight cut off mid-roll still records where and when the roll ended.
        if (rolled) { _rollEnd = _t; _rollEndPos = transform.position; }
        // The model is restored before the body settings, so the rigidbody takes the pose that is
        // seen.
        RestoreModel();
        // Cleared here as well as at landing: a disc yanked from the world
        // mid-flight would otherwise try to resume the next time it loaded.
        if (_nview != null && _nview.IsValid() && _nview.IsOwner()) _nview.GetZDO().Set(StateKey, "");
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
        // A finished flight with no contact on either machine, such as one that hit the time cap,
        // reports its final distance as carry.
        if (finished && !_contacted && !_landedElsewhere)
            _carry = Distance;
        if (finished && Plugin.TuningLog.Value)
        {
            var v = Horizontal(transform.position - _release);
            // A positive lateral value means right of the throw line, since Cross(up, line) points
            // right of it.
            var lateral = Vector3.Dot(v, Vector3.Cross(Vector3.up, _line));
            var d = GetComponent<ItemDrop>()?.m_itemData;
            var w = _windN > 0 ? _windSum / _windN : Vector3.zero;
            var along = _line.normalized;
            var across = Vector3.Dot(w, Vector3.Cross(Vector3.up, along));
            var downrange = Vector3.Dot(w, along);
            // The time logged is the contact time when the disc landed here or elsewhere,
            // otherwise the full flight time.
            Plugin.Log.LogInfo($"[shieldgolf] {_logPrefix} wind={_wind:0.0} wind_across={across:0.0} wind_along={downrange:0.0} end_tilt={_tilt * Mathf.Rad2Deg:0} time={(_contacted || _landedElsewhere ? _contactTime : _t):0.00} carry={_carry:0.0} rest={v.magnitude:0.0} lateral={lateral:0.0} durability={(d != null ? d.m_durability : 0f):0}");
        }
        try { Ended?.Invoke(this); }
        catch (Exception e) { Plugin.Log.LogError("[shieldgolf] flight end listener failed: " + e); }
        // Only this component is destroyed. The disc object itself stays in the world.
        Destroy(this);
    }

    void TakeVelocity(Vector3 v)
    {
        _lastVel = v;
        // The owner also stores the body velocity in the ZDO.
        if (_nview != null && _nview.IsValid() && _nview.IsOwner()) _nview.GetZDO().Set(ZDOVars.s_bodyVelHash, v);
        _body.useGravity = true;
        _body.WakeUp();
        _body.linearVelocity = v;
        // StepAir reasserts this velocity for the next three air steps.
        _restoreFrames = 3;
    }

    /// <summary>Where the flight stands at the moment of the snapshot.</summary>
    FlightState State() => new()
    {
        ClassName = _class.Name, Tilt = _tilt, Attitude = _attitude,
        Mass = _disc.Mass, Stability = _disc.Stability, Spin = _disc.Spin,
        Time = _t, Release = UnityV3.ToV3(_release), Line = UnityV3.ToV3(_line),
        Velocity = UnityV3.ToV3(_lastVel), Glances = _glances,
    };

    void WriteState()
    {
        // Only the owner writes, and only until the disc lands.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _contacted) return;
        var zdo = _nview.GetZDO();
        zdo.Set(StateKey, State().Encode());
        // The stamp is written next to the state on every write.
        zdo.Set(StampKey, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
    }

    /// <summary>Adopt the flight state the previous owner wrote. False when
    /// there is nothing to adopt and this one should end instead.</summary>
    bool TakeOverFromZdo(ZDO zdo)
    {
        // An empty or undecodable state fails and leaves every field untouched.
        if (!FlightState.TryDecode(zdo.GetString(StateKey, ""), out var st)) return false;
        _tilt = st.Tilt;
        _attitude = st.Attitude;
        // The flight clock never moves backward on a takeover.
        _t = Mathf.Max(_t, st.Time);
        _glances = st.Glances;
        _lastVel = UnityV3.ToUnity(st.Velocity);
        return true;
    }

    /// <summary>Someone else is simulating the disc: follow what they do and
    /// end once their copy has landed and come to rest.</summary>
    void Watch(ZDO zdo)
    {
        float dt = Time.fixedDeltaTime;
        // The first watching step switches phase, drops collision suppression and records a
        // baseline position.
        if (_phase != FlightPhase.Watching)
        {
            _phase = FlightPhase.Watching;
            _watchLastPos = transform.position;
            if (_ignoring) SetIgnore(false);
            if (Plugin.TuningLog.Value)
                Plugin.Log.LogInfo($"[shieldgolf] handed over t={_t:0.00} carry={Horizontal(transform.position - _release).magnitude:0.0}");
        }
        _t += dt;
        // An empty StateKey means the owner's copy has landed. This is noted once, with contact
        // time on this machine's clock.
        if (!_landedElsewhere && zdo.GetString(StateKey, "").Length == 0)
        {
            _landedElsewhere = true;
            _contactTime = _t;
            // If the owner wrote no CarryKey, this copy's own horizontal distance is used.
            _carry = zdo.GetFloat(CarryKey, Horizontal(transform.position - _release).magnitude);
            if (_thrower != null && _thrower == Player.m_localPlayer)
                _thrower.RaiseSkill(Skills.SkillType.Blocking, ThrowMath.SkillXp(_carry, Plugin.MetresPerBlock.Value));
        }
        if (_landedElsewhere)
        {
            // Speed comes from position change per step. For example, 0.01 m in 0.02 s is 0.5 m/s.
            float mps = (transform.position - _watchLastPos).magnitude / dt;
            if (_watchRest.Feed(mps, dt, true))
                End(true);
        }
        _watchLastPos = transform.position;
        if (_t >= MaxSec) End(true);
    }

    /// <summary>Shift and turn the model so its mesh bounds centre sits on the
    /// body centre and its thinnest axis faces up.</summary>
    void CentreModel()
    {
        var mf = GetComponentInChildren<MeshFilter>();
        // Nothing is done when there is no mesh, or when the mesh sits on the body's own
        // transform.
        if (mf == null || mf.sharedMesh == null || mf.transform == transform) return;

        // The face of a disc is its smallest extent.
        var t = transform;
        var bounds = mf.sharedMesh.bounds;
        var ext = bounds.extents;
        // The smallest extent picks the face axis. Ties prefer x, then y.
        Vector3 axis = ext.x <= ext.y && ext.x <= ext.z ? Vector3.right
            : ext.y <= ext.z ? Vector3.up : Vector3.forward;
        Vector3 boundsCenter = t.InverseTransformPoint(mf.transform.TransformPoint(bounds.center));
        Vector3 face = t.InverseTransformDirection(mf.transform.TransformDirection(axis)).normalized;
        // The face is flipped if needed so it points up, keeping the turn to the up axis under
        // 90°.
        if (Vector3.Dot(face, Vector3.up) < 0f) face = -face;
        var align = Quaternion.FromToRotation(face, Vector3.up);

        _model = mf.transform;
        _modelPos = _model.localPosition;
        _modelRot = _model.localRotation;
        Vector3 bodyCenter = t.InverseTransformPoint(_model.position);
        Quaternion bodyRot = Quaternion.Inverse(t.rotation) * _model.rotation;
        // The mesh pivot is moved by the rotated offset from the bounds centre, putting that
        // centre on the body origin.
        _model.position = t.TransformPoint(align * (bodyCenter - boundsCenter));
        _model.rotation = t.rotation * (align * bodyRot);
    }

    void RestoreModel()
    {
        if (_model == null) return;
        // Put the visual back and let the rigidbody follow, so the disc stays
        // where it is seen.
        Vector3 visual = _model.position;
        Quaternion visualRot = _model.rotation;
        _model.localPosition = _modelPos;
        _model.localRotation = _modelRot;
        var t = transform;
        // The body is turned so the restored model keeps its world rotation, then shifted so its
        // world position is unchanged.
        t.rotation = visualRot * Quaternion.Inverse(Quaternion.Inverse(t.rotation) * _model.rotation);
        t.position += visual - _model.position;
        if (_body != null)
        {
            _body.position = t.position;
            _body.rotation = t.rotation;
        }
        _model = null;
    }

    /// <summary>Where every mesh and collider on the disc sits relative to
    /// the body centre, expressed on the disc's own axes.</summary>
    void LogModel()
    {
        var t = transform;
        foreach (var mf in GetComponentsInChildren<MeshFilter>())
        {
            if (mf.sharedMesh == null) continue;
            var b = mf.sharedMesh.bounds;
            var ext = b.extents;
            Vector3 axis = ext.x <= ext.y && ext.x <= ext.z ? Vector3.right
                : ext.y <= ext.z ? Vector3.up : Vector3.forward;
            Vector3 c = t.InverseTransformPoint(mf.transform.TransformPoint(b.center));
            Vector3 face = t.InverseTransformDirection(mf.transform.TransformDirection(axis)).normalized;
            Plugin.Log.LogInfo($"[shieldgolf] model mesh={mf.name} centre={c:F3} face_axis={face:F3} size={Vector3.Scale(b.size, mf.transform.lossyScale):F3}");
        }
        foreach (var col in GetComponentsInChildren<Collider>())
            Plugin.Log.LogInfo($"[shieldgolf] model collider={col.name} type={col.GetType().Name} centre={t.InverseTransformPoint(col.bounds.center):F3}");
    }

    /// <summary>
    /// Pose for a disc in flight, using the flight offset from config.
    /// </summary>
    public static Quaternion FlightRotation(Vector3 flat, float tiltDeg, float pitchDeg = 0f)
        => DiscRotation(flat, tiltDeg, pitchDeg, Plugin.FlightOffsetX.Value);

    /// <summary>
    /// Pose for a held disc, using the held offset from config.
    /// </summary>
    public static Quaternion HeldRotation(Vector3 flat, float tiltDeg, float pitchDeg)
        => DiscRotation(flat, tiltDeg, pitchDeg, Plugin.HeldOffsetX.Value);

    /// <summary>The disc model's own axes → world at an aim: turned onto the
    /// heading, pitched, tilted onto its edge, then the model offset.</summary>
    static Quaternion DiscRotation(Vector3 flat, float tiltDeg, float pitchDeg, float offsetX)
        => Quaternion.LookRotation(flat, Vector3.up) * Quaternion.Euler(-pitchDeg, 0f, 0f)
         * Quaternion.AngleAxis(-tiltDeg, Vector3.forward) * Quaternion.Euler(offsetX, 0f, 0f);
}
