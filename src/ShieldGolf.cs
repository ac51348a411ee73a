using System;
using UnityEngine;
using Object = UnityEngine.Object;
using HarmonyLib;
using ShieldGolf.Core;

namespace ShieldGolf;

/// <summary>
/// Throws a shield as a disc: skill wobble, a timed release against the sweet spot, putts aimed at
/// the spot under the crosshair, then the shield is dropped from the inventory and flown.
/// </summary>
public static class DiscThrow
{
    // Layers the aim raycast hits.
    private static int _aimMask;

    private static float Durability01(ItemDrop.ItemData shield)
    {
        // A shield with no maximum durability counts as whole, which also keeps the division off
        // zero; e.g. 150 of 300 gives 0.5.
        return shield.GetMaxDurability() <= 0f ? 1f : shield.m_durability / shield.GetMaxDurability();
    }

    /// <summary>
    /// The whole throw: wobble from skill, release timing, aim and, on a successful release, the
    /// stamina cost.
    /// </summary>
    public static void Throw(Player p, ItemDrop.ItemData shield, DiscClass c, ThrowRequest r)
    {
        if (p == null || shield == null || c == null)
            return;

        var skill = p.GetSkillFactor(Skills.SkillType.Blocking);
        float tiltW, yawW;
        ThrowMath.Wobble(skill, Plugin.MaxTiltWobble.Value, Plugin.MaxYawWobble.Value, () => UnityEngine.Random.value, out tiltW, out yawW);
        var input = Plugin.InputSettings;

        // Timed release: clean through the sweet spot, else the disc comes off anhyzered.
        var release = "";
        // Putts skip release timing entirely and keep only the skill wobble.
        if (!r.Putt)
        {
            var sweet = ThrowMath.SweetWindow(skill, input.SweetWindowSec, input.SweetWindowSkillSec);
            var timing = ThrowMath.Timing(r.HoldSec, input.FullWindupSec, sweet);
            if (timing == ThrowMath.Release.Clean)
            {
                // A clean release cancels both skill wobbles, so a well-timed throw flies exactly
                // as aimed.
                tiltW = yawW = 0f;
                release = " release=clean";
            }
            else if (timing == ThrowMath.Release.Late)
            {
                var stability = ThrowMath.Stability(shield.m_quality,
                    shield.m_shared.m_maxQuality, Durability01(shield), Plugin.Flight);
                var over = ThrowMath.OverholdTilt(r.HoldSec, input.FullWindupSec, sweet, skill,
                    stability, r.Forehand, input.OverholdDegPerSec, input.OverholdMaxDeg);
                // A late release adds its anhyzer on top of the skill wobble; the sum is clamped
                // to the tilt limit below.
                tiltW += over;
                release = $" release=late anhyzer={over:+0.0;-0.0}";
            }
        }

        var look = p.GetLookDir();
        var horiz = new Vector3(look.x, 0f, look.z);
        // Looking straight up or down leaves no horizontal heading, so the body's forward is used
        // instead.
        if (horiz.sqrMagnitude < 0.0001f)
            horiz = p.transform.forward;
        // The look direction's y clamped to [-1, 1] keeps Asin defined; e.g. y = 0.5 gives 30°
        // before the loft offset.
        var pitch = ThrowMath.Loft(Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg, Plugin.InputSettings.LoftOffsetDeg);

        var aim = Vector3.zero;
        // The aim is looked for only on putts; the tap-in needs both a putt and an aim point.
        var tapIn = r.Putt && PuttAim(p, look, ref horiz, ref pitch, out aim);

        var spec = new Spec
        {
            Power = r.Power,
            Skill = skill,
            Speed = ThrowMath.LaunchSpeed(Plugin.Flight.ArmSpeed, r.Power, skill,
                r.Putt ? Plugin.InputSettings.PuttSpeedAtZeroSkill : Plugin.Flight.SpeedAtZeroSkill),
            PitchDeg = pitch,
            TiltDeg = ThrowMath.ClampTilt(r.TiltDeg + tiltW, Plugin.InputSettings.MaxTiltDeg),
            NoseDeg = r.NoseDeg,
            Flat = (Quaternion.AngleAxis(yawW, Vector3.up) * horiz.normalized).normalized,
            Forehand = r.Forehand,
            Putt = r.Putt,
            Release = release,
        };
        if (tapIn)
            TapIn(p, shield, c, aim, ref spec);

        var released = Release(p, shield, c, spec);
        // Stamina is spent only when a drop exists, so a refused release costs nothing.
        if (released.Drop != null)
            p.UseStamina(r.StaminaCost);
    }

    /// <summary>
    /// The spot under the crosshair for a putt: turns the throw's heading toward it and sets the
    /// pitch from the release point; false when there is no aim point.
    /// </summary>
    private static bool PuttAim(Player p, Vector3 look, ref Vector3 flat, ref float pitch, out Vector3 aim)
    {
        if (!AimPoint(look, out aim))
            return false;
        var to = aim - ReleasePoint(p, flat.normalized, false);
        var lateral = new Vector3(to.x, 0f, to.z);
        // Within half a metre sideways the heading is left as the look direction, since such a
        // short vector gives an unsteady direction.
        if (lateral.sqrMagnitude > 0.25f)
            flat = lateral.normalized;
        pitch = ThrowMath.PuttPitch(to.x, to.y, to.z, Plugin.InputSettings.PuttLoftOffsetDeg);
        return true;
    }

    /// <summary>
    /// Drop the putt onto the aimed spot when it lies within the tap-in range: the release is raised
    /// to the tap-in height, and pitch and speed are set so the disc lands on the spot.
    /// </summary>
    private static void TapIn(Player p, ItemDrop.ItemData shield, DiscClass c, Vector3 aim, ref Spec s)
    {
        var input = Plugin.InputSettings;
        var to = aim - p.transform.position;
        var horizontal = new Vector3(to.x, 0f, to.z);
        // Beyond tap-in range the putt keeps the aimed pitch and speed from PuttAim.
        if (horizontal.magnitude > input.TapInRange)
            return;
        // The release moves forward by half the distance to the spot, at most 0.2 m; at 0.3 m away
        // it moves 0.15 m.
        var release = p.transform.position + Vector3.up * input.TapInReleaseHeight + s.Flat * Mathf.Min(0.2f, horizontal.magnitude / 2f);
        var to2 = aim - release;
        var inPlaneHoriz = new Vector3(to2.x, 0f, to2.z).magnitude;
        var gravity = 9.81f;

        // Min loft if the distance allows, else the flattest that makes the range.
        ThrowMath.TapIn(inPlaneHoriz, to2.y, input.TapInMinLoftDeg, gravity, out var pitch, out var speed);
        var mass = ThrowMath.MassFromWeight(shield.m_shared.m_weight);
        var stability = ThrowMath.Stability(shield.m_quality,
                    shield.m_shared.m_maxQuality, Durability01(shield), Plugin.Flight);
        // The ballistic speed is then corrected by the flight model for this shield's mass,
        // stability and spin.
        speed = FlightModel.TapInSpeed(c, mass, stability, s.Skill,
            input.PuttSpin, inPlaneHoriz, to2.y, pitch, speed,
            Plugin.Flight);

        s.TapIn = true;
        s.ReleaseAt = release;
        s.PitchDeg = pitch;
        s.Speed = speed;
        // A tap-in always leaves flat with no nose angle, so the drop follows the computed arc.
        s.TiltDeg = 0f;
        s.NoseDeg = 0f;
    }

    /// <summary>Where the crosshair is pointing; false without a game camera.</summary>
    public static bool AimPoint(Vector3 look, out Vector3 aim)
    {
        aim = Vector3.zero;
        var cam = GameCamera.instance;
        if (cam == null)
            return false;
        // The mask is built on first use and kept; a zero mask means not yet built.
        if (_aimMask == 0)
            _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        var origin = cam.transform.position;
        // With no hit within 60 m the aim falls at 30 m along the look, so a spot always exists
        // while a camera does.
        aim = Physics.Raycast(origin, look, out var hit, 60f, _aimMask, QueryTriggerInteraction.Ignore)
            ? hit.point : origin + look * 30f;
        return true;
    }

    /// <summary>The disc's centre as it leaves the hand: a little in front of the held point.</summary>
    public static Vector3 ReleasePoint(Player p, Vector3 flat, bool forehand)
    {
        // The release point sits 0.3 m ahead of the held point along the heading.
        return DiscVisual.HeldPoint(p, flat.normalized, forehand) + flat.normalized * 0.3f;
    }

    /// <summary>Spin scale: putts spin at the putt setting, full throws at 1.</summary>
    public static float SpinFactor(Spec s)
    {
        return s.Putt ? Plugin.InputSettings.PuttSpin : 1f;
    }

    /// <summary>The release itself: the shield leaves the inventory, is dropped at the release point
    /// and flown. On a successful release the caller spends the stamina.</summary>
    public static Released Release(Player p, ItemDrop.ItemData shield, DiscClass c, Spec s)
    {
        var none = default(Released);
        if (p == null || shield == null || c == null)
            return none;
        var inv = p.GetInventory();
        if (inv == null || !inv.ContainsItem(shield))
            return none;

        var flat = s.Flat;
        // The pitch is applied about the horizontal axis at right angles to the heading; the
        // negative angle raises the nose for positive pitch.
        var velocity = Quaternion.AngleAxis(-s.PitchDeg, Vector3.Cross(Vector3.up, flat)) * flat;
        // A tap-in sets its own release point; every other throw leaves from just in front of the
        // hand.
        var releasePoint = s.ReleaseAt ?? ReleasePoint(p, flat, s.Forehand);
        var att = FlightModel.Attitude(s.PitchDeg, s.NoseDeg, Plugin.Flight);
        var rot = DiscFlight.FlightRotation(flat, s.TiltDeg, att * Mathf.Rad2Deg);
        var disc = new DiscBody
        {
            Mass = ThrowMath.MassFromWeight(shield.m_shared.m_weight),
            Stability = ThrowMath.Stability(shield.m_quality,
                    shield.m_shared.m_maxQuality, Durability01(shield), Plugin.Flight),
            Spin = FlightModel.Spin(s.Speed, s.Skill, s.Forehand, Plugin.Flight, FlightModel.Dia(c)) * SpinFactor(s),
        };

        // Release: unequipped, out of the inventory, dropped where the hand is, and flying.
        if (!inv.ContainsItem(shield))
            return none;
        p.RemoveEquipAction(shield);
        p.UnequipItem(shield, false);
        // If removal fails, no drop is made, so the shield is never both in the inventory and in
        // the world.
        if (!inv.RemoveItem(shield))
            return none;
        var drop = ItemDrop.DropItem(shield, 1, releasePoint, rot);
        drop.OnPlayerDrop();
        var dz = drop.GetComponent<ZNetView>()?.GetZDO();
        if (dz != null)
        {
            // The thrower id on the disc's ZDO is what later marks a drop as thrown.
            dz.Set("shieldgolf_thrower", p.GetPlayerID());
            // The tournament client marks its own throws by disc ZDO
            if (p == Player.m_localPlayer)
                TournamentClient.OnThrown(dz.m_uid);
        }

        var rb = drop.GetComponent<Rigidbody>();
        if (rb != null)
        {
            // The velocity is a unit direction scaled by the launch speed; with no Rigidbody the
            // drop lies where it was released.
            rb.linearVelocity = velocity * s.Speed;
            drop.gameObject.AddComponent<DiscFlight>().Begin(c, disc, s.TiltDeg * Mathf.Deg2Rad, att,
                releasePoint, flat, p.GetComponentsInChildren<Collider>(), p,
                $"class={c.Name} {(s.TapIn ? "tapin" : s.Putt ? "putt" : s.Forehand ? "forehand" : "backhand")}" +
                $" power={s.Power:0.00} tilt={s.TiltDeg:0.0} loft={s.PitchDeg:0.0} nose={s.NoseDeg:0.0} " +
                $"quality={shield.m_quality} stability={disc.Stability:0.00} mass={disc.Mass * 1000f:0}g skill={s.Skill:0.00}{s.Release}");
        }

        var zanim = AnimField.Invoke(p);
        if (zanim != null)
            zanim.SetTrigger("spear_throw");

        return new Released { Drop = drop, Position = releasePoint, Direction = velocity, AttitudeRad = att, Disc = disc };
    }

    private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisField = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
    private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> AnimField = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

    /// <summary>What a release produced: the flying drop and its launch state.</summary>
    public struct Released
    {
        public ItemDrop Drop;
        public Vector3 Position;
        public Vector3 Direction;
        public float AttitudeRad;
        public DiscBody Disc;
    }

    /// <summary>One release's launch values and what the thrower chose.</summary>
    public struct Spec
    {
        public float Power;
        public float Skill;
        public float Speed;
        public float PitchDeg;
        public float TiltDeg;
        public float NoseDeg;
        public Vector3 Flat;
        public bool Forehand;
        public bool Putt;
        public string Release;
        /// <summary>A putt dropped onto a spot under the crosshair: the release point, pitch and
        /// speed are set for it.</summary>
        public bool TapIn;
        public Vector3? ReleaseAt;
    }
}

/// <summary>
/// Poses the shield held in the left hand while a throw is armed: it follows the aim, carries the
/// tilt and nose, and pulls back with the wind-up. The local player publishes the pose in its ZDO;
/// other players' poses are read from there and eased toward. The rest pose is restored when the
/// throw is no longer armed.
/// </summary>
public class DiscVisual : MonoBehaviour
{
    /// <summary>The hand falls back this many metres at full wind-up.</summary>
    private const float PullBackMetres = 0.6f;

    /// <summary>Where a held disc sits relative to the player: height, forward and side offsets.</summary>
    private const float HeldHeight = 1.2f;
    private const float HeldForward = 0.45f;

    /// <summary>Side offset, to the right for forehand and to the left for backhand.</summary>
    private const float HeldSide = 0.55f;

    /// <summary>How hard a remote client eases toward the aim word it reads each frame.</summary>
    private const float RemoteFollowRate = 15f;

    /// <summary>The ZDO key of the aim word.</summary>
    public const string AimKey = "shieldgolf_aim";

    /// <summary>The sweet spot cue: the arm jolts as the wind-up reaches full.</summary>
    private const float JoltSec = 0.15f;
    private const float JoltMetres = 0.06f;
    private const float JoltRollDeg = 5f;

    /// <summary>The late cue: a tremble that grows while the wind-up overruns the sweet spot.</summary>
    private const float TrembleMetres = 0.025f;
    private const float TrembleDeg = 3f;
    private const float TrembleFullSec = 1f;

    /// <summary>Noise rate of the tremble.</summary>
    private const float TrembleRate = 18f;

    /// <summary>The bow's hold-start effect, played when the wind-up reaches full; null if the bow
    /// has none.</summary>
    private static EffectList _fullCue;

    private static bool _cueLooked;
    private bool _cued;

    /// <summary>Time into the current jolt; starts finished.</summary>
    private float _joltT = JoltSec;

    private Player _player;
    private ZNetView _nview;
    private long _written;

    /// <summary>The aim as drawn for a remote player.</summary>
    private AimPose _shown;

    /// <summary>The item instance being posed.</summary>
    private GameObject _instance;

    /// <summary>The pose before the first aimed frame, restored when disarmed.</summary>
    private Quaternion _restRot;

    private Vector3 _restPos;
    private bool _posed;

    /// <summary>The rotation that turns the held model's face into the held pose, found per instance.</summary>
    private Quaternion _faceFix = Quaternion.identity;

    private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisField = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

    public static void Ensure(Player p)
    {
        if (p.GetComponent<DiscVisual>() == null)
            p.gameObject.AddComponent<DiscVisual>()._player = p;
    }

    private void LateUpdate()
    {
        if (_player == null)
            _player = GetComponent<Player>();
        if (_player == null)
            return;

        // The local player's pose comes from its own input; everyone else's rides the synced aim word.
        var pose = _player == Player.m_localPlayer ? Publish() : Remote();
        var vis = VisField.Invoke((Humanoid)_player);
        var inst = vis != null ? LeftInstance.Invoke(vis) : null;
        // A new left-hand instance, or none, resets the pose, since its rest transform and face
        // correction belong to the old one.
        if (inst != _instance)
        {
            _instance = inst;
            _posed = false;
            _faceFix = inst != null ? FaceFix(inst.transform) : Quaternion.identity;
        }
        if (_instance == null)
            return;
        var t = _instance.transform;

        if (!pose.Armed)
        {
            if (_posed)
            {
                t.localRotation = _restRot;
                t.localPosition = _restPos;
                _posed = false;
            }
            return;
        }
        // The rest pose is caught on the first armed frame, before any change, and put back on
        // disarm.
        if (!_posed)
        {
            _restRot = t.localRotation;
            _restPos = t.localPosition;
            _posed = true;
        }

        var flat = Quaternion.Euler(0f, pose.YawDeg, 0f) * Vector3.forward;
        var pos = HeldPoint(_player, flat, pose.Forehand);
        // Full wind-up draws the hand 0.6 m back; half wind-up draws it 0.3 m.
        pos -= flat * (PullBackMetres * pose.Windup);

        var roll = 0f;
        var nose = 0f;
        // Cues are only for the local player; remote poses carry no hold time.
        if (_player == Player.m_localPlayer)
            SweetSpotCues(flat, ref pos, ref roll, ref nose);

        t.position = pos;
        t.rotation = DiscFlight.HeldRotation(flat, pose.TiltDeg + roll, pose.NoseDeg + nose) * _faceFix;
    }

    /// <summary>Where the disc is held: in front of the player at hand height, to the right of the
    /// aim for forehand and to the left for backhand.</summary>
    public static Vector3 HeldPoint(Player p, Vector3 flat, bool forehand)
    {
        var right = Vector3.Cross(Vector3.up, flat);
        var side = forehand ? 1f : -1f;
        return p.transform.position + Vector3.up * HeldHeight
               + flat * HeldForward + right * (side * HeldSide);
    }

    /// <summary>The correction that turns a held model's face into the held pose: the largest mesh's
    /// shortest extent is taken as its face and rotated onto up, measured in the held offset's frame.</summary>
    private static Quaternion FaceFix(Transform root)
    {
        MeshFilter best = null;
        float bestSize = 0f;
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null)
                continue;
            var size = Vector3.Scale(filter.sharedMesh.bounds.size, filter.transform.lossyScale).sqrMagnitude;
            if (size > bestSize)
            {
                bestSize = size;
                best = filter;
            }
        }
        if (best == null)
            return Quaternion.identity;

        // The shortest extent is the face
        var extents = best.sharedMesh.bounds.extents;
        // Ties go to x, then y, so a cube-like mesh takes x as its face.
        var axis = extents.x <= extents.y && extents.x <= extents.z
            ? Vector3.right
            : extents.y <= extents.z ? Vector3.up : Vector3.forward;
        var extent = root.InverseTransformDirection(best.transform.TransformDirection(axis)).normalized;

        // Either sign of the face axis will do; take the one pointing up in the held offset
        var rest = Quaternion.Euler(Plugin.HeldOffsetX.Value, 0f, 0f);
        var toWrist = rest * extent;
        // Flipping the axis to point up avoids a half turn when the mesh is modelled upside down.
        if (toWrist.y < 0f)
            toWrist = -toWrist;
        var fix = Quaternion.Inverse(rest) * Quaternion.FromToRotation(toWrist, Vector3.up) * rest;
        Plugin.Log.LogInfo($"[shieldgolf] held model {best.name}: face {extent:F3} in its holder, {Vector3.Angle(toWrist, Vector3.up):0.0}° off the held pose; corrected");
        return fix;
    }

    /// <summary>The sweet spot cues for the local player: a sound and a jolt as the wind-up reaches
    /// full, then a tremble growing once the wind-up overruns the sweet window.</summary>
    private void SweetSpotCues(Vector3 flat, ref Vector3 pos, ref float roll, ref float nose)
    {
        var input = PlayerPatches.Input;
        var settings = Plugin.InputSettings;
        var hold = input.HoldSec;
        // Putts never count as late, so they get no cue and no tremble.
        var late = !input.Putt && hold >= settings.FullWindupSec;
        if (!late)
            _cued = false;
        else if (!_cued)
        {
            _cued = true;
            _joltT = 0f;
            FullCue()?.Create(pos, Quaternion.identity, null, 1f);
        }

        if (_joltT < JoltSec)
        {
            _joltT += Time.deltaTime;
            // The jolt rises and falls as half a sine over 0.15 s, peaking at 0.06 m and 5°
            // mid-way.
            var bump = Mathf.Sin(Mathf.PI * Mathf.Clamp01(_joltT / JoltSec));
            pos += flat * (JoltMetres * bump);
            roll += JoltRollDeg * bump;
        }

        if (!late)
            return;
        var window = ThrowMath.SweetWindow(_player.GetSkillFactor(Skills.SkillType.Blocking), settings.SweetWindowSec, settings.SweetWindowSkillSec);
        // The tremble starts only once the hold passes full wind-up plus the sweet window.
        var over = hold - settings.FullWindupSec - window;
        if (over <= 0f)
            return;
        // The tremble grows over one second past the window; half a second past gives half
        // strength.
        var fade = Mathf.Clamp01(over / TrembleFullSec);
        var f = Time.time * TrembleRate;
        pos += new Vector3(Mathf.PerlinNoise(f, 0.1f) - 0.5f, Mathf.PerlinNoise(0.3f, f) - 0.5f, Mathf.PerlinNoise(f, 0.7f) - 0.5f)
               * (2f * TrembleMetres * fade);
        roll += (Mathf.PerlinNoise(f, 1.3f) - 0.5f) * 2f * TrembleDeg * fade;
        nose += (Mathf.PerlinNoise(1.9f, f) - 0.5f) * 2f * TrembleDeg * fade;
    }

    private static EffectList FullCue()
    {
        // The bow lookup runs once; a missing effect is remembered as null and not searched for
        // again.
        if (_cueLooked)
            return _fullCue;
        _cueLooked = true;
        var bow = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Bow");
        var fx = bow == null ? null : bow.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_holdStartEffect;
        _fullCue = fx != null && fx.HasEffects() ? fx : null;
        if (_fullCue == null)
            Plugin.Log.LogWarning("sweet spot: no bow draw sound found, the cue is the jolt only");
        return _fullCue;
    }

    private AimPose Publish()
    {
        var input = PlayerPatches.Input;
        var look = _player.GetLookDir();
        var flat = new Vector3(look.x, 0f, look.z);
        if (flat.sqrMagnitude < 0.0001f)
            flat = _player.transform.forward;
        var pose = new AimPose
        {
            Armed = input.Armed,
            Forehand = input.Forehand,
            Putt = input.Putt,
            TiltDeg = input.TiltDeg,
            NoseDeg = input.NoseDeg,
            Windup = input.WindupFraction,
            YawDeg = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg,
        };
        var w = pose.Encode();
        // The ZDO is written only when the packed word changes, which keeps sync traffic down
        // while the aim holds still.
        if (w != _written && Nview() != null)
        {
            _nview.GetZDO().Set(AimKey, w);
            _written = w;
        }
        return pose;
    }

    private AimPose Remote()
    {
        var target = Nview() != null ? AimPose.Decode(_nview.GetZDO().GetLong(AimKey, 0L)) : default;
        // Arming or disarming snaps straight to the new pose; only changes within an armed pose
        // are eased.
        if (!target.Armed || !_shown.Armed)
        {
            _shown = target;
            return _shown;
        }
        // This gain does not depend on frame rate: at 60 fps, 15 per second gives about 0.22 per
        // frame.
        var k = 1f - Mathf.Exp(-RemoteFollowRate * Time.deltaTime);
        _shown.Forehand = target.Forehand;
        _shown.Putt = target.Putt;
        _shown.TiltDeg = Mathf.Lerp(_shown.TiltDeg, target.TiltDeg, k);
        _shown.NoseDeg = Mathf.Lerp(_shown.NoseDeg, target.NoseDeg, k);
        _shown.Windup = Mathf.Lerp(_shown.Windup, target.Windup, k);
        // LerpAngle takes the short way round, so easing from 350° to 10° does not swing through
        // 180°.
        _shown.YawDeg = Mathf.LerpAngle(_shown.YawDeg, target.YawDeg, k);
        return _shown;
    }

    private ZNetView Nview()
    {
        if (_nview == null)
            _nview = _player.GetComponent<ZNetView>();
        return _nview != null && _nview.IsValid() ? _nview : null;
    }
}

/// <summary>
/// Lives on a disc's drop: when this peer owns a disc with no flight running, it resumes the flight
/// from the synced state if that state is fresh, and clears it otherwise.
/// </summary>
public class DiscWatcher : MonoBehaviour
{
    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    private const float CheckEverySec = 0.1f;
    private const double MaxStateAgeSec = 1.0;

    private ZNetView _nview;
    private float _timer;

    private void FixedUpdate()
    {
        _timer += Time.fixedDeltaTime;
        if (_timer < CheckEverySec)
            return;
        _timer = 0f;

        // Only the owner resumes, and never while a flight component is already on the drop, so a
        // disc is not flown twice.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || GetComponent<DiscFlight>() != null)
            return;

        var z = _nview.GetZDO();
        var encoded = z.GetString("shieldgolf_state", "");
        if (encoded.Length == 0)
            return;

        // Only a recent state is resumed; an old or unreadable one is cleared.
        var stamp = z.GetLong("shieldgolf_stamp", 0L);
        // Without a network clock the age is taken as endless, so the state is cleared rather than
        // resumed.
        var ageSec = ZNet.instance != null
            ? (ZNet.instance.GetTime().Ticks - stamp) / (double)TimeSpan.TicksPerSecond
            : double.MaxValue;

        FlightState state;
        DiscClass c;
        // A state is resumed only when it is at most a second old, decodes, and names a known
        // class; anything else falls through and is cleared.
        if (ageSec <= MaxStateAgeSec && FlightState.TryDecode(encoded, out state) &&
            Plugin.ClassByName.TryGetValue(state.ClassName, out c))
        {
            gameObject.AddComponent<DiscFlight>().Resume(c, state);
            return;
        }

        // Clearing the string stops later checks from retrying a state that has already been
        // rejected.
        z.Set("shieldgolf_state", "");
    }

    /// <summary>Thrown discs are not auto-picked up, and every disc drop gets a watcher.</summary>
    [HarmonyPatch(typeof(ItemDrop), "Start")]
    private static class ItemDropStartPatch
    {
        private static void Postfix(ItemDrop __instance)
        {
            if (__instance == null)
                return;
            try
            {
                var z = __instance.GetComponent<ZNetView>()?.GetZDO();
                // A drop carrying a thrower hash is a thrown disc, so it is not picked up by
                // walking over it; the guard's failure is logged and does not stop the watcher
                // being added.
                if (z != null && z.GetLong(TournamentClient.ThrowerHash, 0L) != 0L)
                    __instance.m_autoPickup = false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[shieldgolf] auto-pickup guard failed: " + e.Message);
            }
            // Start can run more than once per object across reloads; the check keeps one watcher
            // per drop.
            if (__instance.GetComponent<DiscWatcher>() != null)
                return;
            if (Plugin.Classes.ContainsKey(Utils.GetPrefabName(__instance.gameObject)))
                __instance.gameObject.AddComponent<DiscWatcher>();
        }
    }
}

/// <summary>
/// Distance rings around the aim spot, shown while a throw is armed. Rebuilt only when the spot
/// moves or the range changes.
/// </summary>
public static class DistanceRings
{
    private const float Width = 0.08f;

    /// <summary>Only a move of more than this rebuilds the rings.</summary>
    private const float MoveMetres = 0.2f;

    /// <summary>
    /// A NaN centre never matches, so the first armed frame always builds.
    /// </summary>
    private static Vector3 _centre = new Vector3(float.NaN, 0f, 0f);
    private static float _radius0;

    /// <summary>Green, yellow, orange.</summary>
    private static readonly Color[] Colours =
    {
        new Color(0.35f, 0.85f, 0.35f), new Color(0.95f, 0.85f, 0.25f), new Color(0.95f, 0.50f, 0.20f),
    };

    private static LineRenderer[] _rings;

    public static void Tick(Player p)
    {
        Vector3 aim;
        if (!(Plugin.DistanceRingsOn.Value && p != null
            && PlayerPatches.Input.Armed && !p.IsDead())
            || !DiscThrow.AimPoint(p.GetLookDir(), out aim))
        {
            Hide();
            return;
        }
        var r0 = Plugin.InputSettings.TapInRange;
        // Rings are rebuilt only when visible and the spot has moved over 0.2 m, or the tap-in
        // range changed.
        if (_rings != null && _rings[0].enabled && (aim - _centre).sqrMagnitude < MoveMetres * MoveMetres
            && r0 == _radius0)
            return;
        Build(aim, r0);
    }

    private static void Build(Vector3 centre, float r0)
    {
        if (_rings == null)
            Create();
        _centre = centre;
        _radius0 = r0;
        // The ring radii follow from the tap-in range, one per colour.
        var radii = Core.Rings.Radii(r0);
        for (var i = 0; i < _rings.Length; i++)
        {
            var pts = Core.Rings.Circle(UnityV3.ToV3(centre), radii[i], 24);
            GroundLine.Drape(_rings[i], pts, centre.y, true);
            _rings[i].enabled = true;
        }
    }

    private static void Create()
    {
        _rings = new LineRenderer[Colours.Length];
        for (var i = 0; i < _rings.Length; i++)
            _rings[i] = GroundLine.New("shieldgolf_ring_" + i, Colours[i], Width);
    }

    private static void Hide()
    {
        if (_rings == null)
            return;
        foreach (var l in _rings)
            if (l != null)
                l.enabled = false;
    }
}

/// <summary>
/// An immutable holder for one value.
/// </summary>
public sealed class Fixed<T>
{
    public readonly T Value;
    public Fixed(T value) => Value = value;
}

/// <summary>
/// Lines on the ground: one local LineRenderer per line, kept across scene loads.
/// </summary>
public static class GroundLine
{
    /// <summary>Lift off the ground so the line does not z-fight the terrain.</summary>
    private const float AboveGround = 0.05f;

    private static int _groundMask;

    /// <summary>A looped, unshadowed LineRenderer in one colour, hidden until drawn.</summary>
    public static LineRenderer New(string name, Color c, float width)
    {
        // If neither shader is found the line keeps its default material and only the vertex
        // colours apply.
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
        var go = new GameObject(name);
        // The lines survive scene loads, so they are made once and not rebuilt for each scene.
        UnityEngine.Object.DontDestroyOnLoad(go);
        var lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = true;
        lr.loop = true;
        lr.widthMultiplier = width;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        if (shader != null)
            lr.material = new Material(shader) { color = c };
        lr.startColor = lr.endColor = c;
        lr.enabled = false;
        return lr;
    }

    /// <summary>Drape the points onto the ground under them: the terrain height where asked and
    /// available, else a downward raycast, else the given height.</summary>
    public static void Drape(LineRenderer lr, Core.V3[] pts, float y0, bool terrain)
    {
        if (_groundMask == 0)
            _groundMask = LayerMask.GetMask("Default", "static_solid", "terrain");
        var world = new Vector3[pts.Length];
        for (var i = 0; i < pts.Length; i++)
        {
            // Terrain height is used first when asked for; without it, a raycast from 1.5 m above
            // reaches down to 4.5 m below the given height.
            if (terrain && ZoneSystem.instance != null
                        && ZoneSystem.instance.GetGroundHeight(new Vector3(pts[i].X, y0, pts[i].Z), out var h))
            {
                world[i] = new Vector3(pts[i].X, h + AboveGround, pts[i].Z);
                continue;
            }
            var from = new Vector3(pts[i].X, y0 + 1.5f, pts[i].Z);
            var yi = Physics.Raycast(from, Vector3.down, out var hit, 6f, _groundMask,
                QueryTriggerInteraction.Ignore) ? hit.point.y : y0;
            world[i] = new Vector3(pts[i].X, yi + AboveGround, pts[i].Z);
        }
        lr.positionCount = world.Length;
        lr.SetPositions(world);
    }
}
