/*
 * Turns an equipped shield into a thrown disc. Throw reads the Blocking skill, rolls a random
 * wobble and, for full throws, grades the hold time: a clean release cancels the wobble and a late
 * one adds a banking tilt. It then builds a Spec from the look direction; a putt is re-aimed at
 * the cross-hair and, when close, re-solved as a tap-in. Release consumes the Spec: it takes the
 * shield out of the inventory, drops it as a world item at the release point, tags its ZDO with
 * the thrower, sets the launch velocity and attaches a DiscFlight. Stamina is charged only after
 * Release returns a drop.
 */
using System;
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
    public static class DiscThrow
    {
        // Wobble scales with the Blocking skill.
        private const float MaxTiltWobble = 4f;
        private const float MaxYawWobble = 2f;

        /// <summary>
        /// Layer mask for the cross-hair raycast, built on the first TryAimPoint call; zero means
        /// it has not been built yet.
        /// </summary>
        private static int _aimMask;

        /// <summary>
        /// Fraction of durability left, from 0 to 1; for example 150 of 200 gives 0.75. A shield
        /// whose max is not positive counts as undamaged (1), which also avoids dividing by zero.
        /// </summary>
        private static float Durability01(ItemDrop.ItemData shield)
        {
            float max = shield.GetMaxDurability();
            return max > 0f ? shield.m_durability / max : 1f;
        }

        /// <summary>How straight a disc flies, from quality and damage (wear).</summary>
        private static float Stability(ItemDrop.ItemData shield) =>
            ThrowMath.Stability(shield.m_quality, shield.m_shared.m_maxQuality, Durability01(shield), Plugin.Flight);

        /// <summary>
        /// Throws the equipped disc as the request describes: power, tilt,
        /// nose, the arm carrying it and how long the throw was held. A held
        /// throw released in the sweet window flies without wobble; one held
        /// past it banks over. The stamina cost is paid only when the disc
        /// actually left the hand.
        /// </summary>
        public static void Throw(Player p, ItemDrop.ItemData shield, DiscClass c, ThrowRequest r)
        {
            // With any of these missing nothing is thrown and no stamina is spent.
            if (p == null || shield == null || c == null)
                return;

            float skill = p.GetSkillFactor(Skills.SkillType.Blocking);
            // The random source is passed in as a delegate, and the two maxima are 4° of tilt and
            // 2° of yaw; the Blocking skill factor scales the result.
            ThrowMath.Wobble(skill, MaxTiltWobble, MaxYawWobble, () => UnityEngine.Random.value, out float wobbleTilt, out float wobbleYaw);

            DiscInputSettings inp = Plugin.InputSettings;
            var releaseLog = "";
            // Putts skip the timing grade, so they keep their rolled wobble and never bank over.
            if (!r.Putt)
            {
                float window = ThrowMath.SweetWindow(skill, inp.SweetWindowSec, inp.SweetWindowSkillSec);
                // Timing results other than Clean or Late leave the wobble as rolled.
                switch (ThrowMath.Timing(r.HoldSec, inp.FullWindupSec, window))
                {
                    case ThrowMath.Release.Clean:
                        wobbleTilt = wobbleYaw = 0f;
                        releaseLog = " release=clean";
                        break;
                    case ThrowMath.Release.Late:
                        // The overhold tilt is added on top of the rolled wobble. It depends on
                        // how far past the window the hold ran, the skill, the disc's stability
                        // and the throwing arm; the log shows it with its sign.
                        float anhyzer = ThrowMath.OverholdTilt(r.HoldSec, inp.FullWindupSec, window, skill,
                            Stability(shield), r.Forehand, inp.OverholdDegPerSec, inp.OverholdMaxDeg);
                        wobbleTilt += anhyzer;
                        releaseLog = $" release=late anhyzer={anhyzer:+0.0;-0.0}";
                        break;
                }
            }

            Vector3 look = p.GetLookDir();
            var flat = new Vector3(look.x, 0f, look.z);
            // When the player looks almost straight up or down, the flat part of the look has
            // almost no length, so the player's facing is used and the direction is never zero.
            if (flat.sqrMagnitude < 0.0001f)
                flat = p.transform.forward;

            // The look's elevation in degrees comes from asin of look.y, for example 0.5 gives
            // 30°. The clamp keeps rounding past ±1 from producing NaN, and Loft then applies the
            // configured offset.
            float nose = ThrowMath.Loft(Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg, Plugin.InputSettings.LoftOffsetDeg);
            // Putting aims at the point under the cross-hair rather than
            // along the look's elevation.
            Vector3 aim = Vector3.zero;
            // The && means TryPuttAim runs only for putts. tapIn is true once a putt has found an
            // aim point, and TapIn still leaves the spec unchanged when that point is beyond
            // tap-in range.
            bool tapIn = r.Putt && TryPuttAim(p, look, ref flat, ref nose, out aim);
            var s = new Spec
            {
                Power = r.Power, Skill = skill,
                Speed = ThrowMath.LaunchSpeed(Plugin.Flight.ArmSpeed, r.Power, skill, r.Putt ? Plugin.InputSettings.PuttSpeedAtZeroSkill : Plugin.Flight.SpeedAtZeroSkill),
                PitchDeg = nose,
                TiltDeg = ThrowMath.ClampTilt(r.TiltDeg + wobbleTilt, Plugin.InputSettings.MaxTiltDeg),
                NoseDeg = r.NoseDeg,
                Flat = (Quaternion.AngleAxis(wobbleYaw, Vector3.up) * flat).normalized,
                Forehand = r.Forehand,
                Putt = r.Putt,
                Release = releaseLog,
            };
            if (tapIn)
                TapIn(p, shield, c, aim, ref s);

            // If Release produced no drop, because the shield was not in the inventory or could
            // not be removed, no stamina is charged.
            if (Release(p, shield, c, s).Drop != null)
                p.UseStamina(r.StaminaCost);
        }

        /// <summary>
        /// Points a putt at where the cross-hair rests: turns the flat
        /// direction toward it and solves the pitch for it. False when
        /// there is no camera to aim from.
        /// </summary>
        private static bool TryPuttAim(Player p, Vector3 look, ref Vector3 flat, ref float pitch, out Vector3 aim)
        {
            // Without a camera, flat and pitch stay as the caller passed them.
            if (!TryAimPoint(look, out aim))
                return false;

            // The range is measured from where the disc leaves the hand.
            Vector3 release = ReleasePoint(p, flat.normalized, false, putt: true);
            Vector3 d = aim - release;
            var dFlat = new Vector3(d.x, 0f, d.z);
            // The direction changes only when the aim is more than 0.5 m away horizontally (0.25
            // is 0.5 squared). An aim almost directly below the release point keeps the look
            // direction rather than swinging the throw around.
            if (dFlat.sqrMagnitude > 0.25f)
                flat = dFlat.normalized;
            // The pitch is solved from the full 3D offset between the release point and the aim.
            pitch = ThrowMath.PuttPitch(d.x, d.y, d.z, Plugin.InputSettings.PuttLoftOffsetDeg);
            return true;
        }

        /// <summary>
        /// Turns a putt whose aim is within tap-in range into a tap-in:
        /// released low in front of the player, with pitch and speed solved
        /// for the aim point and no tilt or nose.
        /// </summary>
        private static void TapIn(Player p, ItemDrop.ItemData shield, DiscClass c, Vector3 aim, ref Spec s)
        {
            DiscInputSettings inp = Plugin.InputSettings;
            // The tap-in range is measured from the player's feet, not from the release point.
            Vector3 range = aim - p.transform.position;
            var flat = new Vector3(range.x, 0f, range.z);
            // Beyond TapInRange the spec is left as it is, and the throw stays a normal putt.
            if (flat.magnitude > inp.TapInRange)
                return;
            // The release point sits TapInReleaseHeight above the feet, moved ahead by half the
            // horizontal range but by no more than 0.2 m. A 0.3 m range gives 0.15 m; a 2 m range
            // gives 0.2 m.
            Vector3 release = p.transform.position + Vector3.up * inp.TapInReleaseHeight + s.Flat * Mathf.Min(0.2f, flat.magnitude / 2f);
            Vector3 atAim = aim - release;
            var atFlat = new Vector3(atAim.x, 0f, atAim.z);
            // The pitch and speed are solved from the horizontal distance, the height difference,
            // the minimum loft and the strength of gravity.
            ThrowMath.TapIn(atFlat.magnitude, atAim.y, inp.TapInMinLoftDeg, Physics.gravity.magnitude, out float pitch, out float speed);
            var body = new DiscBody
            {
                Mass = ThrowMath.MassFromWeight(shield.m_shared.m_weight),
                Stability = Stability(shield),
            };
            // The flight model then refines the speed for this disc's mass, stability, the
            // thrower's skill and the putt spin.
            speed = FlightModel.TapInSpeed(c, body.Mass, body.Stability, s.Skill, inp.PuttSpin, atFlat.magnitude, atAim.y, pitch, speed, Plugin.Flight);
            s.TapIn = true;
            // Setting ReleaseAt makes Release launch from this point instead of computing one with
            // ReleasePoint.
            s.ReleaseAt = release;
            s.PitchDeg = pitch;
            s.Speed = speed;
            // Flown flat, along the line the solve aimed along.
            s.TiltDeg = 0f;
            s.NoseDeg = 0f;
        }

        /// <summary>
        /// Where the cross-hair rests: the first collider on the aim layers
        /// the camera ray reaches within 60 m, else a point 30 m out along
        /// the look. Sky and nothing out there are allowed as aims.
        /// </summary>
        public static bool TryAimPoint(Vector3 look, out Vector3 aim)
        {
            // On failure aim is Vector3.zero.
            aim = Vector3.zero;
            GameCamera gc = GameCamera.instance;
            if (gc == null)
                return false;
            if (_aimMask == 0)
                _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Vector3 from = gc.transform.position;
            // The ray starts at the camera, not at the player, and ignores trigger colliders.
            aim = Physics.Raycast(from, look, out RaycastHit hit, 60f, _aimMask, QueryTriggerInteraction.Ignore)
                ? hit.point : from + look * 30f;
            return true;
        }

        /// <summary>
        /// Where the disc leaves the hand: 30 cm ahead of where it is held.
        /// A putt is released a further 55 cm to the right.
        /// </summary>
        public static Vector3 ReleasePoint(Player p, Vector3 flat, bool forehand, bool putt = false)
        {
            Vector3 held = DiscVisual.HeldPoint(p, flat.normalized, forehand);
            // With forehand false the held point sits HeldSide (0.55 m) to the left, so this shift
            // puts a putt on the player's centre line.
            if (putt)
                held += Vector3.Cross(Vector3.up, flat.normalized) * DiscVisual.HeldSide;
            return held + flat.normalized * 0.3f;
        }

        /// <summary>
        /// The result of Release. The default value, with Drop null, means nothing was thrown.
        /// </summary>
        public struct Released
        {
            public ItemDrop Drop;
            public Vector3 Position;
            public Vector3 Direction;
            /// <summary>
            /// In radians, as returned by FlightModel.Attitude.
            /// </summary>
            public float AttitudeRad;
            public DiscBody Disc;
        }

        /// <summary>
        /// A launch, with nothing left to look up inside. Release is a
        /// diagnostic string for the throw log, never an input.
        /// </summary>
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
            /// <summary>Set when the throw was solved as a tap-in.</summary>
            public bool TapIn;
            /// <summary>
            /// Null means Release computes the point with ReleasePoint.
            /// </summary>
            public Vector3? ReleaseAt;
            /// <summary>
            /// This is passed through to DiscFlight.Begin. Throw never sets it, so its throws fly
            /// with wind.
            /// </summary>
            public bool NoWind;
        }

        /// <summary>
        /// Spins the disc up and looses it: unequips it, takes it out of the
        /// inventory, drops it at the release point and starts its flight.
        /// Drop is null when the disc is not in the thrower's inventory.
        /// </summary>
        public static Released Release(Player p, ItemDrop.ItemData shield, DiscClass c, Spec s)
        {
            var none = default(Released);
            if (p == null || shield == null || c == null)
                return none;
            Inventory inv = p.GetInventory();
            // The shield must still be in the thrower's inventory.
            if (inv == null || !inv.ContainsItem(shield))
                return none;

            Vector3 flat = s.Flat;
            // This turns the flat direction about its right-hand axis. In Unity a positive angle
            // there tips the direction down, so the pitch is negated: a pitch of 10° aims 10°
            // above the horizon.
            Vector3 dir = Quaternion.AngleAxis(-s.PitchDeg, Vector3.Cross(Vector3.up, flat)) * flat;
            Vector3 pos = s.ReleaseAt ?? ReleasePoint(p, flat, s.Forehand, s.Putt);
            // The attitude is in radians and is converted to degrees for the rotation.
            float attitude = FlightModel.Attitude(s.PitchDeg, s.NoseDeg, Plugin.Flight);
            Quaternion rot = DiscFlight.FlightRotation(flat, s.TiltDeg, attitude * Mathf.Rad2Deg);
            // The body is built from the item data before the item leaves the inventory.
            var disc = new DiscBody
            {
                Mass = ThrowMath.MassFromWeight(shield.m_shared.m_weight),
                Stability = Stability(shield),
                Spin = FlightModel.Spin(s.Speed, s.Skill, s.Forehand, Plugin.Flight, FlightModel.Dia(c)) * SpinFactor(s),
            };

            // The shield is unequipped before it is removed. If removal fails, the empty result
            // means Throw charges no stamina.
            p.RemoveEquipAction(shield);
            p.UnequipItem(shield, false);
            if (!inv.RemoveItem(shield))
                return none;

            ItemDrop drop = ItemDrop.DropItem(shield, 1, pos, rot);
            drop.OnPlayerDrop();

            ZDO zdo = drop.GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null)
            {
                // The drop's ZDO stores the thrower's player ID.
                zdo.Set(ShieldZdo.ThrowerHash, p.GetPlayerID());
                // Only the local player's own throws are reported to the tournament client, keyed
                // by the drop's ZDO id.
                if (p == Player.m_localPlayer)
                    TournamentClient.OnThrown(zdo.m_uid);
            }

            var rb = drop.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // The launch velocity is set directly. The DiscFlight then gets the class, body,
                // tilt, attitude, release point, the thrower's colliders and a log line.
                rb.linearVelocity = dir * s.Speed;
                var flight = drop.gameObject.AddComponent<DiscFlight>();
                flight.Begin(c, disc, s.TiltDeg * Mathf.Deg2Rad, attitude, pos, flat,
                    p.GetComponentsInChildren<Collider>(), p,
                    $"class={c.Name} {(s.TapIn ? "tapin" : s.Putt ? "putt" : s.Forehand ? "forehand" : "backhand")} " +
                    $"power={s.Power:0.00} tilt={s.TiltDeg:0.0} loft={s.PitchDeg:0.0} nose={s.NoseDeg:0.0} " +
                    $"quality={shield.m_quality} stability={disc.Stability:0.00} mass={disc.Mass * 1000f:0}g " +
                    $"skill={s.Skill:0.00}{s.Release}", s.NoWind);
            }

            // Play the release pose: the putt one for putts and tap-ins.
            ZSyncAnimation zanim = AnimField(p);
            // A trigger named "none" turns off the release animation.
            string trigger = s.Putt || s.TapIn ? ThrowPose.PuttReleaseTrigger : ThrowPose.ReleaseTrigger;
            if (zanim != null && trigger != "none")
                zanim.SetTrigger(trigger);

            return new Released { Drop = drop, Position = pos, Direction = dir, AttitudeRad = attitude, Disc = disc };
        }

        /// <summary>
        /// Putts spin at the configured putt fraction; full throws at full spin.
        /// </summary>
        public static float SpinFactor(Spec s) => s.Putt ? Plugin.InputSettings.PuttSpin : 1f;

        /// <summary>
        /// A Harmony field reference, built once, that reads Character's private m_zanim.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> AnimField =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
    }
}
