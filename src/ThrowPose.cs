/*
 * Overwrites bone rotations after the animator has run, to pose a player for a shot. The hips turn
 * by a stance angle, the legs are solved to place each foot when the shot's _feet parameter is
 * set, the chest twists with the wind-up, and the right arm is solved with two-bone IK toward a
 * hand point in front of the aimed yaw. Apply restores rotations the animator skipped, blends the
 * pose in and out over blend_sec, and plays a timed follow-through on a release edge. ShieldPoint
 * exposes the same hand point. A console command and a camera orbit allow tuning during play.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
    // Poses the thrower for the shot: the hips and chest turn, the right arm is posed
    // with two-bone IK, and where a shot asks for it the feet are placed. After release
    // the arm follows through before the animator takes over again.
    public class ThrowPose
    {
        // Tunables, adjustable without rebuilding: discpose <name> <value> in the console.
        // "bh_" backhand, "fh_" forehand, "putt_" putting - each shot shapes its own solve.
        public static readonly Dictionary<string, float> PoseParams = new Dictionary<string, float>
        {
            { "bh_f0", 0.45f }, { "bh_r0", -0.55f }, { "bh_f1", -0.5f }, { "bh_r1", -0.4f },
            { "bh_height", 1.2f }, { "bh_twist", 60f }, { "bh_stance", 80f }, { "bh_fthrough", 0.4f }, { "bh_rthrough", 0.6f },
            { "fh_f0", 0.4f }, { "fh_r0", 0.55f }, { "fh_f1", -0.55f }, { "fh_r1", 0.55f },
            { "fh_height", 1.05f }, { "fh_twist", 35f }, { "fh_stance", -30f }, { "fh_fthrough", 0.45f }, { "fh_rthrough", -0.3f },
            { "putt_f0", 0.45f }, { "putt_r0", 0.15f }, { "putt_f1", 0.2f }, { "putt_r1", 0f },
            { "putt_height", 1.0f }, { "putt_twist", 10f }, { "putt_stance", 10f }, { "putt_fthrough", 0.6f }, { "putt_rthrough", 0.25f },
            // Feet: placed only for a shot whose _feet is set.
            { "bh_feet", 0f }, { "bh_rfoot_f", 0f }, { "bh_lfoot_f", 0f }, { "bh_feet_r", 0.15f },
            { "fh_feet", 0f }, { "fh_rfoot_f", 0f }, { "fh_lfoot_f", 0f }, { "fh_feet_r", 0.15f },
            { "putt_feet", 1f }, { "putt_rfoot_f", 0.22f }, { "putt_lfoot_f", -0.18f }, { "putt_feet_r", 0.14f },
            { "whip_sec", 0.3f }, { "elbow_down", 0.6f }, { "blend_sec", 0.2f },
        };
        /// <summary>
        /// When false, Apply and ShieldPoint do nothing; discpose on/off sets it.
        /// </summary>
        public static bool On = true;

        // The release triggers are set from the console. CamDeg orbits the camera around
        // the player; 0 leaves it alone.
        public static string ReleaseTrigger = "none", PuttReleaseTrigger = "none";
        public static float CamDeg;
        /// <summary>
        /// Accessor for Character's m_animator field, read once by TryFindBones.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorField = AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class CameraPatch
        {
            [HarmonyPriority(Priority.Last)]                // last, then orbit the result
            private static void Postfix(GameCamera __instance)
            {
                var p = Player.m_localPlayer;
                // With CamDeg at 0, the camera keeps exactly what the game computed.
                if (CamDeg == 0f || p == null) return;
                var t = __instance.transform;
                var target = p.transform.position + Vector3.up * 1.2f;
                // The camera is rotated about a point 1.2 above the player's feet by CamDeg around
                // world up, then turned to look at that point. For example, CamDeg 180 moves a
                // camera from behind the player to the same distance in front.
                t.position = target + Quaternion.Euler(0f, CamDeg, 0f) * (t.position - target);
                t.rotation = Quaternion.LookRotation(target - t.position);
            }
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class InitTerminalPatch
        {
            private static bool _added;
            private static void Postfix()
            {
                // The flag means discpose is registered only on the first call of InitTerminal.
                if (_added) return;
                _added = true;
                new Terminal.ConsoleCommand("discpose", "- ShieldGolf: tweak the throw pose for this session. discpose on|off | cam <degrees, 0 off> | release <trigger|none> | putt_release <trigger|none> | <param> <value> | list",
                    args => Run(args), false, false, false, false, false, false, null, false, false, false);
            }
        }

        private readonly Player _player;
        private Animator _anim;
        private Transform _upper, _lower, _hand, _chest, _hips,
            _lThigh, _lShin, _lFoot, _rThigh, _rShin, _rFoot;
        /// <summary>
        /// The bones this pose writes and restores. The hand is not among them, so IK moves it only
        /// through its parents.
        /// </summary>
        private Transform[] _bones;
        /// <summary>
        /// _animRot holds the animator's last rotation for each bone and _wroteRot what this pose
        /// last wrote, index for index with _bones.
        /// </summary>
        private Quaternion[] _animRot, _wroteRot;
        /// <summary>
        /// True only when the previous Apply ended in Record, which makes _wroteRot valid for
        /// comparison.
        /// </summary>
        private bool _wrote;
        /// <summary>
        /// Bones are searched once; later calls only report whether a hand was found.
        /// </summary>
        private bool _looked;
        /// <summary>
        /// The previous frame's raw wind-up and shot, used to detect the release edge and to start
        /// the follow-through from where the arm was.
        /// </summary>
        private float _lastWindup;
        private bool _lastForehand, _lastPutt;
        /// <summary>
        /// _whipT is the number of seconds into the follow-through, or -1 when none is playing.
        /// _whipWeight is the eased blend that was showing at release.
        /// </summary>
        private float _whipT = -1f, _whipFrom, _whipWeight;
        private bool _whipForehand, _whipPutt;
        private float _blend;       // 0 = animator, 1 = pose; eased over blend_sec
        /// <summary>
        /// The last shown side, yaw and wind-up, kept so that the pose can fade out after the aim
        /// stops being armed.
        /// </summary>
        private float _heldYaw, _heldWindup;
        private string _heldSide;

        public ThrowPose(Player p) { _player = p; }

        /// <summary>
        /// Maps a shot to its PoseParams key prefix; putt takes precedence over forehand.
        /// </summary>
        private static string Stance(bool forehand, bool putt) => putt ? "putt" : forehand ? "fh" : "bh";

        // Where the hand holds the disc for the aimed shot, or null when not armed.
        public Vector3? ShieldPoint(AimPose pose)
        {
            if (!On || !pose.Armed) return null;
            var side = Stance(pose.Forehand, pose.Putt);
            return At(pose.YawDeg, Reach(side, pose.Windup), side);
        }

        // Forward and right offsets of the hand, from rest to full wind-up.
        private static Vector2 Reach(string side, float w) =>
            Vector2.Lerp(new Vector2(PoseParams[side + "_f0"], PoseParams[side + "_r0"]),
                         new Vector2(PoseParams[side + "_f1"], PoseParams[side + "_r1"]), w);

        /// <summary>
        /// Forward comes from the yaw alone and right is up × forward, which points to the player's
        /// right. For example, a backhand at wind-up 0.5 gives Reach (-0.025, -0.475), so the hand
        /// sits 1.2 up, just behind, and 0.475 to the left.
        /// </summary>
        private Vector3 At(float yawDeg, Vector2 fr, string side)
        {
            Vector3 f = Quaternion.Euler(0f, yawDeg, 0f) * Vector3.forward, r = Vector3.Cross(Vector3.up, f);
            return _player.transform.position + Vector3.up * PoseParams[side + "_height"] + f * fr.x + r * fr.y;
        }

        // Poses over what the animator wrote this frame.
        public void Apply(AimPose shown, AimPose raw)
        {
            if (!On) return;
            if (!TryFindBones()) return;
            float dt = Time.deltaTime;

            // A bone that still holds what was written last frame was skipped by the
            // animator, so its own rotation is restored first; otherwise it is the new base.
            for (int i = 0; i < _bones.Length; i++)
            {
                if (_wrote && _bones[i].localRotation == _wroteRot[i]) _bones[i].localRotation = _animRot[i];
                else _animRot[i] = _bones[i].localRotation;
            }
            // Cleared until Record runs again, so a frame that returns without posing leaves the
            // next frame to take the animator's rotations as its base.
            _wrote = false;

            // When a frame is not armed, _lastWindup is stored as 0, so the frame after it cannot
            // start a follow-through.
            if (_lastWindup > 0.15f && raw.Windup < 0.02f)      // a release edge
            {
                _whipT = 0f; _whipFrom = _lastWindup; _whipForehand = _lastForehand; _whipPutt = _lastPutt;
                _whipWeight = Eased(_blend);            // the whip owns whatever pose was showing
                // Restarting at 0 means a pose armed after the follow-through blends in from
                // nothing.
                _blend = 0f;
            }
            _lastWindup = raw.Armed ? raw.Windup : 0f;
            _lastForehand = raw.Forehand;
            _lastPutt = raw.Putt;
            // When not armed, the body's own yaw is used, so the follow-through points the way the
            // player faces.
            float yaw = shown.Armed ? shown.YawDeg : _player.transform.eulerAngles.y;

            if (_whipT >= 0f)                                   // arm slides across during the release
            {
                _whipT += dt;
                // p runs from 0 to 1 over whip_sec, with a floor of 0.05 s. At the default 0.3 s
                // and 60 fps, each frame adds about 0.056.
                float p = Mathf.Clamp01(_whipT / Mathf.Max(0.05f, PoseParams["whip_sec"]));
                // Returning without Record leaves _wrote false, so the next frame takes the
                // animator's rotations as they are.
                if (p >= 1f) { _whipT = -1f; return; }          // natural animation takes over
                var side = Stance(_whipForehand, _whipPutt);
                var from = Reach(side, _whipFrom);
                // Quadratic ease-out: at p 0.5, the hand has already covered 75% of the way to the
                // follow-through point.
                float e = 1f - (1f - p) * (1f - p);
                var fr = Vector2.Lerp(from, new Vector2(PoseParams[side + "_fthrough"], PoseParams[side + "_rthrough"]), e);
                // The pose fades out over the last 30% of the follow-through.
                float weight = (p < 0.7f ? 1f : 1f - (p - 0.7f) / 0.3f) * _whipWeight;
                // The twist fraction moves from the release wind-up to -0.4, so the chest swings
                // past neutral the other way. The weight scales hips, feet, twist and hand together;
                // at p 0.85 it is 0.5 × _whipWeight.
                Pose(yaw, fr, side, Mathf.Lerp(_whipFrom, -0.4f, e), weight);
                Record();
                return;
            }

            // A full blend from 0 to 1 takes blend_sec; the 0.01 floor guards a zero setting. At
            // the default 0.2 s and 60 fps, that is about 12 frames.
            float step = dt / Mathf.Max(0.01f, PoseParams["blend_sec"]);
            if (shown.Armed)                                    // blend in toward the shown aim
            {
                _blend = Mathf.Min(1f, _blend + step);
                _heldSide = Stance(shown.Forehand, shown.Putt);
                _heldYaw = yaw;
                _heldWindup = shown.Windup;
            }
            else
            {
                _blend = Mathf.Max(0f, _blend - step);
                if (_blend <= 0f || _heldSide == null) return;  // nothing of ours on show
            }
            // Unarmed frames keep posing the last held aim while _blend falls, so the pose fades
            // out instead of vanishing.
            Pose(_heldYaw, Reach(_heldSide, _heldWindup), _heldSide, _heldWindup, Eased(_blend));
            Record();
        }

        // SmoothStep, so neither the hand nor the feet gets a rate change at either end.
        private static float Eased(float t) => t * t * (3f - 2f * t);

        private void Record()
        {
            // Snapshots every posed bone so that the next Apply can tell which ones the animator
            // overwrote.
            for (int i = 0; i < _bones.Length; i++) _wroteRot[i] = _bones[i].localRotation;
            _wrote = true;
        }
        private void Pose(float yaw, Vector2 fr, string side, float twistFrac, float weight)
        {
            // The hips turn into the stance first, so the feet are placed relative to that
            // turn. Feet are placed only while standing still.
            float stanceDeg = -PoseParams[side + "_stance"] * weight;
            // Standing still means a speed under 0.5. Among the defaults, only putt_feet enables
            // feet.
            bool feet = PoseParams[side + "_feet"] > 0.5f && _rFoot != null && _lFoot != null
                     && _player.GetVelocity().magnitude < 0.5f;
            // Foot heights are read before the hips turn, and Leg keeps each foot at that height.
            float rY = feet ? _rFoot.position.y : 0f, lY = feet ? _lFoot.position.y : 0f;

            // Rotating about world up by premultiplying turns the hips in world space. Because
            // stanceDeg is negated, a positive stance turns them to the left: bh_stance 80 at full weight is
            // 80° left.
            if (_hips != null && Mathf.Abs(stanceDeg) > 0.01f) _hips.rotation = Quaternion.AngleAxis(stanceDeg, Vector3.up) * _hips.rotation;

            if (feet)       // each foot measured after that turn
            {
                // Forward includes the stance turn, so the feet line up with the turned hips. A
                // putt puts the right foot 0.22 ahead and the left 0.18 behind, each 0.14 out to
                // its own side.
                Vector3 forward = Quaternion.Euler(0f, yaw + stanceDeg, 0f) * Vector3.forward;
                Vector3 right = Vector3.Cross(Vector3.up, forward);
                Vector3 pos = _player.transform.position;
                Leg(_rThigh, _rShin, _rFoot, pos + forward * PoseParams[side + "_rfoot_f"] + right * PoseParams[side + "_feet_r"], rY, forward, weight);
                Leg(_lThigh, _lShin, _lFoot, pos + forward * PoseParams[side + "_lfoot_f"] - right * PoseParams[side + "_feet_r"], lY, forward, weight);
            }

            // Forehand twists the chest the positive way about up, while backhand and putt twist
            // it the other way. A backhand at wind-up 1 and full weight gives -60°.
            float twist = PoseParams[side + "_twist"] * twistFrac * (side == "fh" ? 1 : -1) * weight;
            if (_chest != null && Mathf.Abs(twist) > 0.01f) _chest.rotation = Quaternion.AngleAxis(twist, Vector3.up) * _chest.rotation;
            var target = At(yaw, fr, side);
            // Below full weight, the target slides from the hand's current position toward the
            // pose point.
            if (weight < 1f) target = Vector3.Lerp(_hand.position, target, weight);
            // The pole pulls the elbow elbow_down below the shoulder and 0.3 toward the player's
            // right.
            var pole = _upper.position + Vector3.down * PoseParams["elbow_down"] + _player.transform.right * 0.3f;
            TwoBone(_upper, _lower, _hand, target, pole);
        }

        // Places a foot at its target, at the height it had, keeping the foot's rotation.
        private static void Leg(Transform thigh, Transform shin, Transform foot, Vector3 target, float y, Vector3 bodyForward, float weight)
        {
            target.y = y;
            // Weight blends from the foot's current position, matching how the hand is blended in
            // Pose.
            if (weight < 1f) target = Vector3.Lerp(foot.position, target, weight);
            var rot = foot.rotation;
            TwoBone(thigh, shin, foot, target, thigh.position + bodyForward);   // knees bend forward
            // Restoring the world rotation undoes the tilt that the leg solve gave the foot.
            foot.rotation = rot;
        }

        // Two-bone IK (thigh-shin style) via the law of cosines: orients upper
        // toward the target, then lower, keeping the original bone lengths.
        private static void TwoBone(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 pole)
        {
            var a = upper.position;
            // Both lengths are measured from the current joint positions, so the solve keeps the
            // limb's own proportions.
            float l1 = (lower.position - a).magnitude, l2 = (end.position - lower.position).magnitude;

            Vector3 toT = target - a;
            // Clamp only the distance; the direction stays the raw one.
            float d = Mathf.Clamp(toT.magnitude, 0.01f, (l1 + l2) * 0.999f);
            var dir = toT.normalized;

            // The pole is projected onto the plane across the reach to give the side the joint
            // bends toward. If the pole lies on the reach line, straight down is used instead.
            var poleDir = Vector3.ProjectOnPlane(pole - a, dir);
            if (poleDir.sqrMagnitude < 1e-6f) poleDir = Vector3.ProjectOnPlane(Vector3.down, dir);
            poleDir.Normalize();
            // Law of cosines for the angle at the root between the reach and the upper bone. With
            // l1 = l2 = 0.3 and d = 0.3, ca is 0.5, so the joint sits 60° off the reach toward the
            // pole.
            float ca = Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2f * l1 * d), -1f, 1f);
            float elbowAngle = Mathf.Acos(ca);
            var jointDir = dir * Mathf.Cos(elbowAngle) + poleDir * Mathf.Sin(elbowAngle);
            var newJoint = a + jointDir * l1;

            // The upper bone turns so the joint reaches newJoint. The second rotation then reads
            // positions taken after the first was applied.
            upper.rotation = Quaternion.FromToRotation(lower.position - a, newJoint - a) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(end.position - lower.position, target - lower.position) * lower.rotation;
        }

        private bool TryFindBones()
        {
            // A failed search is not retried for this ThrowPose.
            if (_looked) return _hand != null;
            _looked = true;
            _anim = AnimatorField(_player);
            if (_anim != null && _anim.isHuman)
            {
                _upper = _anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
                _lower = _anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
                _hand = _anim.GetBoneTransform(HumanBodyBones.RightHand);
                // UpperChest is optional in a humanoid rig, so Chest serves as the fallback.
                _chest = _anim.GetBoneTransform(HumanBodyBones.UpperChest) ?? _anim.GetBoneTransform(HumanBodyBones.Chest);
                _hips = _anim.GetBoneTransform(HumanBodyBones.Hips);
                _lThigh = _anim.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                _lShin = _anim.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                _lFoot = _anim.GetBoneTransform(HumanBodyBones.LeftFoot);
                _rThigh = _anim.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                _rShin = _anim.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                _rFoot = _anim.GetBoneTransform(HumanBodyBones.RightFoot);
            }
            // Without a hand there is nothing to pose, so _bones stays unset and Apply returns
            // before its restore loop.
            if (_hand != null)
            {
                var list = new List<Transform>();
                // Missing bones are skipped, so the three arrays always match index for index but
                // do not follow a fixed bone order.
                foreach (var t in new[] { _hips, _chest, _upper, _lower, _lThigh, _lShin, _lFoot, _rThigh, _rShin, _rFoot })
                    if (t != null) list.Add(t);
                _bones = list.ToArray();
                _animRot = new Quaternion[_bones.Length];
                _wroteRot = new Quaternion[_bones.Length];
            }
            // Logged once per ThrowPose; when no hand is found, matching transform names from the
            // rig are appended.
            Plugin.Log.LogInfo($"[shieldgolf] throw pose: animator={_anim != null} human={_anim != null && _anim.isHuman} " +
                $"update={_anim?.updateMode} cull={_anim?.cullingMode} hips={_hips?.name} upper={_upper?.name} lower={_lower?.name} " +
                $"hand={_hand?.name} chest={_chest?.name}" +
                (_hand == null && _anim != null ? " bones: " + Dump(_anim.transform) : ""));
            return _hand != null;
        }

        private static string Dump(Transform root)
        {
            var names = new List<string>();
            // The true argument includes inactive transforms.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name.Contains("Arm") || t.name.Contains("Hand") || t.name.Contains("Spine") || t.name.Contains("Chest") || t.name.Contains("Shoulder"))
                    names.Add(t.name);
            return string.Join(",", names);
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            var ct = args.Context;
            // With no argument, or with list, prints every parameter using invariant-culture
            // formatting.
            if (args.Length < 2 || args[1] == "list")
            {
                var parts = new List<string>();
                foreach (var kv in PoseParams) parts.Add(kv.Key + "=" + kv.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                ct.AddString("discpose: " + (On ? "on" : "off") + ", release " + ReleaseTrigger + ", putt_release " + PuttReleaseTrigger + "; " + string.Join(" ", parts));
                return;
            }
            string key = args[1];
            if (key == "on" || key == "off") { On = key == "on"; ct.AddString("discpose " + key); return; }
            // Numbers are parsed with the invariant culture, so a decimal point is needed whatever
            // the system locale.
            if (key == "cam" && args.Length >= 3 && float.TryParse(args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float cd))
            { CamDeg = cd; ct.AddString(cd == 0f ? "discpose cam off" : $"discpose cam {cd}° around you"); return; }
            if (key == "putt_release" && args.Length >= 3)
            { PuttReleaseTrigger = args[2]; ct.AddString("discpose putt_release " + PuttReleaseTrigger); return; }
            if (key == "release" && args.Length >= 3)
            { ReleaseTrigger = args[2]; ct.AddString("discpose release " + ReleaseTrigger); return; }
            // Only existing keys can be set. An unknown name or an unparsable value falls through
            // to the usage line.
            if (PoseParams.ContainsKey(key) && args.Length >= 3 && float.TryParse(args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v))
            { PoseParams[key] = v; ct.AddString("discpose " + key + " = " + v.ToString(System.Globalization.CultureInfo.InvariantCulture)); return; }
            ct.AddString("discpose: on|off | cam <degrees, 0 off> | release <trigger|none> | putt_release <trigger|none> | <param> <value> | list");
        }
    }
}
