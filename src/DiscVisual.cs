/*
 * Gives each player one DiscVisual, added through Ensure, and keeps every enabled one in a static
 * list. A MagicaCloth pre-simulation hook poses all bodies before cloth runs, LateUpdate poses any
 * still left, and PoseBody runs at most once per body per frame. The local player builds its
 * AimPose from input and writes its encoded form to the ZDO only when it changes; remote copies
 * decode it and ease toward it. LateUpdate then moves the left-hand item instance: it saves that
 * instance's rest transform on arming, places it at the held point, adds sweet-spot cues locally
 * and restores the rest transform on disarm.
 */
using System.Collections.Generic;
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
    /// <summary>
    /// Holds the shield out in front of the player, on the throwing side
    /// (right for a forehand, left for a backhand), while the disc is armed,
    /// follows the aim, and draws it back during windup. LateUpdate runs
    /// after the animator, so the pose sticks instead of fighting the idle.
    /// Remote players follow the pose published in their ZDO's
    /// "shieldgolf_aim" value.
    /// </summary>
    public class DiscVisual : MonoBehaviour
    {
        /// <summary>
        /// Harmony field references for private fields that the pose reads: the player's
        /// VisEquipment and its left-hand item instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisField =
            AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");

        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

        /// <summary>
        /// The wind-up draws the disc back along the aim by this many metres times the windup
        /// fraction; 0.5 windup pulls it back 0.3 m.
        /// </summary>
        private const float PullBackMetres = 0.6f;
        private const float HeldHeight = 1.2f;
        private const float HeldForward = 0.45f;
        public const float HeldSide = 0.55f;

        // How fast a remote pose eases toward the published one.
        private const float RemoteFollowRate = 15f;
        // A held disc marks full windup with a jolt, then trembles for as
        // long as it keeps being held past the sweet window.
        private const float JoltSec = 0.15f;
        private const float JoltMetres = 0.06f;
        private const float JoltRollDeg = 5f;
        private const float TrembleMetres = 0.025f;
        private const float TrembleDeg = 3f;
        /// <summary>
        /// Seconds past the sweet window after which the tremble reaches full amplitude.
        /// </summary>
        private const float TrembleFullSec = 1f;
        /// <summary>
        /// How fast the Perlin noise is sampled over time.
        /// </summary>
        private const float TrembleRate = 18f;

        /// <summary>
        /// The draw sound is cached in _fullCue; _cueLooked marks that the lookup was done, so a
        /// null result is not looked up again.
        /// </summary>
        private static EffectList _fullCue;
        private static bool _cueLooked;

        /// <summary>
        /// Whether the full-windup cue has already fired during the current hold.
        /// </summary>
        private bool _cued;
        private Player _player;
        private ZNetView _nview;
        /// <summary>
        /// The last encoded pose written to the ZDO, so an unchanged pose is not written again.
        /// </summary>
        private long _written;

        /// <summary>
        /// Adds at most one DiscVisual per player and tells it its player.
        /// </summary>
        public static void Ensure(Player p)
        {
            if (p.GetComponent<DiscVisual>() == null)
                p.gameObject.AddComponent<DiscVisual>()._player = p;
        }

        /// <summary>
        /// Every enabled instance, kept so the static cloth callback can reach them all.
        /// </summary>
        private static readonly List<DiscVisual> _all = new List<DiscVisual>();

        private void OnEnable() => _all.Add(this);

        private void OnDisable() => _all.Remove(this);

        // Poses every body before the cloth simulation runs, so the cloth
        // sees this frame's pose.
        private static void BeforeCloth()
        {
            for (var i = 0; i < _all.Count; i++)
                _all[i].PoseBody();
        }

        private static int _hookedFrame = -1;

        // Re-subscribes once per frame; removing first keeps a single
        // subscription.
        private static void Hook()
        {
            // Because this runs from LateUpdate, the cloth hook exists only once some instance has
            // had its first LateUpdate; until then LateUpdate alone poses the bodies.
            if (_hookedFrame == Time.frameCount)
                return;
            _hookedFrame = Time.frameCount;
            MagicaCloth2.MagicaManager.OnPreSimulation -= BeforeCloth;
            MagicaCloth2.MagicaManager.OnPreSimulation += BeforeCloth;
        }

        // One pose per body per frame, whoever gets there first: the cloth
        // pass or LateUpdate.
        private int _posedFrame = -1;
        /// <summary>
        /// This frame's pose: the published one for the local player, the eased one for remote
        /// players.
        /// </summary>
        private ShieldGolf.Core.AimPose _pose;

        private void PoseBody()
        {
            if (_posedFrame == Time.frameCount)
                return;
            // Found lazily, for instances added without Ensure.
            if (_player == null) _player = GetComponent<Player>();
            if (_player == null) return;
            // The frame is marked only once a player exists, so a missing player is looked for
            // again next time.
            _posedFrame = Time.frameCount;

            // The local player publishes its pose; everyone else follows theirs.
            _pose = _player == Player.m_localPlayer ? Publish() : Remote();
            // Remote sets _raw itself to the un-eased target, so ThrowPose always gets both the
            // shown pose and the raw one.
            if (_player == Player.m_localPlayer)
                _raw = _pose;
            if (_throwPose == null)
                _throwPose = new ThrowPose(_player);
            _throwPose.Apply(_pose, _raw);
        }

        /// <summary>
        /// It starts at JoltSec so no jolt plays until SweetSpotCues resets it.
        /// </summary>
        private float _joltT = JoltSec;
        private ShieldGolf.Core.AimPose _shown;
        private ShieldGolf.Core.AimPose _raw;
        private ThrowPose _throwPose;
        /// <summary>
        /// The left-hand item instance being posed; a change is noticed in LateUpdate.
        /// </summary>
        private GameObject _instance;
        private Quaternion _restRot;
        private Vector3 _restPos;
        /// <summary>
        /// Whether the rest transform below was saved and the instance moved out of it.
        /// </summary>
        private bool _posed;
        /// <summary>
        /// A right-hand correction applied after the held rotation so the shield's face points up;
        /// it is recomputed for each new instance.
        /// </summary>
        private Quaternion _faceFix = Quaternion.identity;

        /// <summary>
        /// The shield's face (the smallest extent of its largest mesh) read
        /// off the model, measured in the holder the shield sits in
        /// (<paramref name="root"/>): the rotation that turns that face up in
        /// the held pose.
        /// </summary>
        private static Quaternion FaceFix(Transform root)
        {
            MeshFilter mf = null;
            var best = 0f;
            // Inactive children count too, and meshes without shared data are skipped.
            foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null)
                    continue;
                // Meshes are compared by the squared diagonal of their bounds at world scale, and
                // the largest one is taken as the shield's model.
                float v = Vector3.Scale(f.sharedMesh.bounds.size, f.transform.lossyScale).sqrMagnitude;
                if (v > best)
                { best = v; mf = f; }
            }
            // With no mesh there is no correction.
            if (mf == null)
                return Quaternion.identity;
            Vector3 ext = mf.sharedMesh.bounds.extents;
            // The axis with the smallest extent is taken as the face normal. For example, extents
            // (0.4, 0.05, 0.4) give up; on ties x wins, then y.
            var local = ext.x <= ext.y && ext.x <= ext.z ? Vector3.right :
                ext.y <= ext.z ? Vector3.up : Vector3.forward;
            // The normal is carried from the mesh's local space to world space and then into the
            // holder's local space.
            Vector3 normal = root.InverseTransformDirection(mf.transform.TransformDirection(local)).normalized;

            Quaternion offset = Quaternion.Euler(Plugin.HeldOffsetX.Value, 0f, 0f);
            Vector3 tiltedNormal = offset * normal;
            // Either side of the shield may count as its face, so the correction never flips it
            // over.
            if (tiltedNormal.y < 0f)
                tiltedNormal = -tiltedNormal;
            // The rotation that brings the face up is found in the tilted frame and wrapped in the
            // offset and its inverse, so it applies in the holder's own frame.
            Quaternion fix = Quaternion.Inverse(offset) * Quaternion.FromToRotation(tiltedNormal, Vector3.up) * offset;
            Plugin.Log.LogInfo($"[shieldgolf] held model {mf.name}: face {normal:F3} in its holder, {Vector3.Angle(tiltedNormal, Vector3.up):0.0}° off the held pose; corrected");
            return fix;
        }

        /// <summary>
        /// Sweet-spot cues on the local arm: nothing until the windup is
        /// full, then a sound and a jolt the instant it is, then a fine
        /// tremble for as long as it keeps being held past the sweet window.
        /// Putts get none.
        /// </summary>
        private void SweetSpotCues(Vector3 flat, ref Vector3 pos, ref float roll, ref float nose)
        {
            DiscInput d = PlayerPatches.Input;
            DiscInputSettings inp = Plugin.InputSettings;
            float hold = d.HoldSec;
            // Overholding starts as soon as the hold reaches full windup, not only once the sweet
            // window has passed; putts never count.
            bool overholding = !d.Putt && hold >= inp.FullWindupSec;
            // Releasing re-arms the cue for the next hold.
            if (!overholding)
                _cued = false;
            else if (!_cued)
            {
                _cued = true;
                // Restarting the jolt timer and playing the sound happen once per hold, at the
                // instant full windup is reached.
                _joltT = 0f;
                FullCue()?.Create(pos, Quaternion.identity);
            }

            // The jolt is a half sine over 0.15 s: k = sin(π·t/0.15) peaks at 0.075 s with 6 cm
            // forward and 5° of roll, then falls back to zero. It is checked before the early
            // return below, so it finishes even after the hold ends.
            if (_joltT < JoltSec)
            {
                _joltT += Time.deltaTime;
                float k = Mathf.Sin(Mathf.PI * Mathf.Clamp01(_joltT / JoltSec));
                pos += flat * (JoltMetres * k);
                roll += JoltRollDeg * k;
            }

            if (!overholding)
                return;
            float window = ThrowMath.SweetWindow(_player.GetSkillFactor(Skills.SkillType.Blocking), inp.SweetWindowSec, inp.SweetWindowSkillSec);
            // With full windup 1.0 s, a 0.3 s window and a 1.8 s hold, late is 0.5 s and the fade
            // below is 0.5.
            float late = hold - inp.FullWindupSec - window;
            if (late <= 0f)
                return;
            float fade = Mathf.Clamp01(late / TrembleFullSec);
            float t = Time.time * TrembleRate;
            // Perlin noise is roughly 0 to 1, so subtracting 0.5 and doubling gives about ±1.
            // Different fixed coordinates keep the axes apart, and the amplitude is 2.5 cm and 3°
            // at full fade.
            pos += new Vector3(Mathf.PerlinNoise(t, 0.1f) - 0.5f,
                               Mathf.PerlinNoise(0.3f, t) - 0.5f,
                               Mathf.PerlinNoise(t, 0.7f) - 0.5f) * (2f * TrembleMetres * fade);
            roll += (Mathf.PerlinNoise(t, 1.3f) - 0.5f) * 2f * TrembleDeg * fade;
            nose += (Mathf.PerlinNoise(1.9f, t) - 0.5f) * 2f * TrembleDeg * fade;
        }

        /// <summary>
        /// The full-windup sound: the bow's draw cue. Looked up once; null
        /// when the bow is missing or the cue has nothing to play, so the
        /// cue degrades to the jolt alone.
        /// </summary>
        private static EffectList FullCue()
        {
            if (_cueLooked)
                return _fullCue;
            // The flag is set before the lookup, so whatever this first call finds, null included,
            // is what every later call returns.
            _cueLooked = true;
            var bow = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Bow");
            EffectList e = bow == null ? null : bow.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_holdStartEffect;
            _fullCue = e != null && e.HasEffects() ? e : null;
            if (_fullCue == null)
                Plugin.Log.LogWarning("[shieldgolf] sweet spot: no bow draw sound found, the cue is the jolt only");
            return _fullCue;
        }

        /// <summary>
        /// The local player's pose, read off the input controller, and
        /// published for everyone else over the ZDO.
        /// </summary>
        private ShieldGolf.Core.AimPose Publish()
        {
            DiscInput input = PlayerPatches.Input;
            Vector3 look = _player.GetLookDir();
            var flat = new Vector3(look.x, 0f, look.z);
            if (flat.sqrMagnitude < 0.0001f)
                flat = _player.transform.forward;

            var pose = new ShieldGolf.Core.AimPose
            {
                Armed = input.Armed,
                Forehand = input.Forehand,
                Putt = input.Putt,
                TiltDeg = input.TiltDeg,
                NoseDeg = input.NoseDeg,
                Windup = input.WindupFraction,
                YawDeg = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg,
            };
            long e = pose.Encode();
            // _written changes only after a write succeeds, so a write skipped for lack of a valid
            // view is tried again next frame.
            if (e != _written && Nview() != null)
            {
                _nview.GetZDO().Set("shieldgolf_aim", e);
                _written = e;
            }
            return pose;
        }

        /// <summary>
        /// Follows the ZDO's aim value, easing toward it at RemoteFollowRate.
        /// Arming and disarming are taken at once.
        /// </summary>
        private ShieldGolf.Core.AimPose Remote()
        {
            // Without a valid network view the target is the default pose, which is disarmed.
            ShieldGolf.Core.AimPose target = Nview() == null
                ? default
                : ShieldGolf.Core.AimPose.Decode(_nview.GetZDO().GetLong("shieldgolf_aim", 0));
            _raw = target;
            // Snapping whenever either side is disarmed means a fresh arm starts at the sender's
            // pose instead of easing in from stale values.
            if (!target.Armed || !_shown.Armed)
            {
                _shown = target;
                return _shown;
            }

            // This easing factor does not depend on frame rate: at 60 fps, dt is about 0.0167 and
            // k is about 0.22.
            float k = 1f - Mathf.Exp(-RemoteFollowRate * Time.deltaTime);
            // Discrete states are the sender's verbatim.
            _shown.Forehand = target.Forehand;
            _shown.Putt = target.Putt;
            _shown.TiltDeg = Mathf.Lerp(_shown.TiltDeg, target.TiltDeg, k);
            _shown.NoseDeg = Mathf.Lerp(_shown.NoseDeg, target.NoseDeg, k);
            _shown.Windup = Mathf.Lerp(_shown.Windup, target.Windup, k);
            // LerpAngle wraps, so easing from 350° to 10° goes through 0°.
            _shown.YawDeg = Mathf.LerpAngle(_shown.YawDeg, target.YawDeg, k);
            return _shown;
        }

        private ZNetView Nview()
        {
            if (_nview == null) _nview = _player.GetComponent<ZNetView>();
            // The view is cached, but it is returned only while it is valid.
            return _nview != null && _nview.IsValid() ? _nview : null;
        }

        private void LateUpdate()
        {
            Hook();
            // This does nothing if the cloth pass already posed this body this frame.
            PoseBody();
            if (_player == null)
                return;
            ShieldGolf.Core.AimPose pose = _pose;

            VisEquipment vis = VisField(_player);
            GameObject item = vis != null ? LeftInstance(vis) : null;
            // A new instance clears _posed, so its own rest transform is captured the next time it
            // is armed.
            if (item != _instance)
            {
                _instance = item;
                _posed = false;
                _faceFix = item != null ? FaceFix(item.transform) : Quaternion.identity;
            }
            if (_instance == null)
                return;

            Transform t = _instance.transform;
            // On disarm the rest transform is restored once, and the instance is then left to the
            // animator.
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

            if (!_posed)
            {
                // The rest pose, restored on disarm.
                _restRot = t.localRotation;
                _restPos = t.localPosition;
                _posed = true;
            }

            // For remote players the yaw is the eased one.
            var dir = Quaternion.Euler(0f, pose.YawDeg, 0f) * Vector3.forward;
            Vector3 pos = HeldPoint(_player, dir, pose.Forehand);
            pos -= dir * (PullBackMetres * pose.Windup); // held centered, drawn back: the wind-up

            // The throw pose's own shield point wins when it has one.
            Vector3? actual = _throwPose.ShieldPoint(pose);
            if (actual.HasValue)
                pos = actual.Value;
            float roll = 0f;
            float nose = 0f;
            if (_player == Player.m_localPlayer)
                SweetSpotCues(dir, ref pos, ref roll, ref nose);
            t.position = pos;
            // The face correction is multiplied on the right, so it acts in the item's own frame
            // after the held tilt and nose.
            t.rotation = DiscFlight.HeldRotation(dir, pose.TiltDeg + roll, pose.NoseDeg + nose) * _faceFix;
        }

        /// <summary>
        /// Where the disc is held: at chest height, out front, and to the
        /// throwing side (right for a forehand, left for a backhand).
        /// </summary>
        public static Vector3 HeldPoint(Player p, Vector3 flat, bool forehand)
        {
            // flat must be horizontal and unit length; callers pass a normalised direction. For a
            // player at the origin facing +z, a forehand gives (0.55, 1.2, 0.45) and a backhand
            // gives (-0.55, 1.2, 0.45).
            var right = Vector3.Cross(Vector3.up, flat);
            float side = forehand ? 1f : -1f;
            return p.transform.position
                + Vector3.up * HeldHeight
                + flat * HeldForward + right * (side * HeldSide);
        }
    }
}
