using System;

namespace ShieldGolf.Core
{
    // The platform layer reads the player's buttons, stamina and the wielded
    // shield into this and puts the result into the throw; between calls
    // DiscInput remembers the tilt, the nose and the wind-up itself.
    public sealed class DiscInputSettings
    {
        [Doc("Largest tilt (hyzer or anhyzer) you can set, in degrees.")]
        public float MaxTiltDeg = 45f;
        [Doc("Tilt in degrees per degree of sideways mouse movement while the block button is held.")] [Feel]
        public float TiltPerMouseDeg = 1f;
        [Doc("Seconds the attack button must be held for a full-power throw. A tap is a short putt.")]
        public float FullWindupSec = 1.2f;
        [Doc("Stamina a throw costs, and the stamina needed to start winding up.")]
        public float StaminaCost = 10f;
        // A block press shorter than 250 ms, with less than 1.5 degrees of mouse
        // in it, is the flattening tap; a longer hold, or real pull, is tilting.
        [Doc("A block-button press shorter than this many seconds, with less mouse movement than tap_max_mouse_deg, resets tilt and nose to flat.")] [Feel]
        public float TapMaxSec = 0.25f;
        [Doc("Mouse movement in degrees under which a short block-button press counts as the flattening tap.")] [Feel]
        public float TapMaxMouseDeg = 1.5f;
        // Mouse Y sets the disc's nose: up raises it, down lowers it.
        [Doc("Nose angle in degrees per degree of vertical mouse movement while the block button is held (up raises the nose).")] [Feel]
        public float NosePerMouseDeg = 0.5f;
        [Doc("Largest nose-up or nose-down angle you can set, in degrees.")]
        public float MaxNoseDeg = 10f;
        [Doc("Degrees added to the camera pitch at release: the camera looks down at the character, so a level aim already throws this far upward.")]
        public float LoftOffsetDeg = 10f;
        [Doc("Holding the secondary-attack button (middle mouse by default) this many seconds leaves throw mode; a shorter click switches backhand, putt (bucklers only) and forehand.")] [Feel]
        public float ExitHoldSec = 0.5f;
        [Doc("Putt mode (bucklers): the power a full wind-up reaches, as a share of a full throw. 0.35 reaches the chains at about 20 m at Blocking 100 (15 m at Blocking 0), so the wind-up spreads over putting distances.")]
        public float PuttMaxPower = 0.35f;
        [Doc("Putt mode (bucklers): degrees above the line from your hand to the point under the crosshair. Look at the chains: the putt arcs up and drops onto them.")]
        public float PuttLoftOffsetDeg = 15f;
        [Doc("Putt mode (bucklers): launch speed at Blocking 0 as a share of Blocking 100's. Milder than a full throw's ([physics] speed_at_zero_skill), so skill matters a little for putting distance.")]
        public float PuttSpeedAtZeroSkill = 0.9f;
        [Doc("Putt mode (bucklers): spin as a share of a normal throw's. A push putt spins little, so it fades and settles sooner; 1 is a spin putt.")]
        public float PuttSpin = 0.4f;
        [Doc("Sweet spot: a full throw released within this many seconds after reaching full power (Blocking 0) is clean, with no release error at all.")]
        public float SweetWindowSec = 0.15f;
        [Doc("Sweet spot: seconds the clean window grows by at Blocking 100 (0.15 + 0.15 = 0.3 s).")]
        public float SweetWindowSkillSec = 0.15f;
        // Overholding a throw turns the shield over like ripping a real disc: the path
        // pulls anhyzer (right for a backhand, left for a forehand) the longer it is
        // held past the clean window.
        [Doc("Overpowering: degrees of anhyzer (toward the turn side: right for a backhand, left for a forehand) per second held past the clean window. Like ripping a real disc, it turns over.")]
        public float OverholdDegPerSec = 15f;
        [Doc("Overpowering: the most anhyzer it adds, in degrees, before the shield's stability and the skill scale it (x1.5 for the most understable shield, x0.5 for the most overstable; half at Blocking 100).")]
        public float OverholdMaxDeg = 20f;
        // A tap-in: a putt whose aim point lies this close leaves from above your
        // head in a short lob that comes down where you look, however short your
        // wind-up.
        [Doc("Putt mode: a putt aimed at a point closer than this many metres (on the ground plane) is a tap-in: the shield leaves from above your head in a short lob that comes down where you look, so a parked shield can still go over the rim. The wind-up does not matter.")]
        public float TapInRange = 3.5f;
        [Doc("Tap-in: release height above your feet, in metres (an arm raised overhead).")]
        public float TapInReleaseHeight = 2.2f;
        [Doc("Tap-in: the lowest launch angle in degrees, and the lob's angle above the line to the aimed point when that is steeper.")]
        public float TapInMinLoftDeg = 45f;
    }

    public sealed class DiscInput
    {
        readonly DiscInputSettings _s;

        public DiscInput(DiscInputSettings s) { _s = s; }

        public bool Armed { get; private set; }
        /// <summary>
        /// Kept within plus or minus MaxTiltDeg by OnMouseLook.
        /// </summary>
        public float TiltDeg { get; private set; }     // + right (hyzer), - left (anhyzer)
        /// <summary>
        /// Kept within plus or minus MaxNoseDeg by OnMouseLook.
        /// </summary>
        public float NoseDeg { get; private set; }     // + nose up (loft), - nose down (straighten)

        // Block held in throw mode: the mouse sets tilt and nose.
        public bool Tilting => Armed && _blockDown;

        public bool RefusedThrow { get; private set; }
        public bool Forehand { get; private set; }
        public bool Putt { get; private set; }

        // Switches between backhand and forehand and leaves putt mode. No effect
        // outside throw mode.
        public void ToggleForehand()
        {
            if (!Armed) return;
            Putt = false;
            Forehand = !Forehand;
        }

        // The secondary-attack button (middle mouse by default). A press outside
        // throw mode arms it when the shield is wielded alone. In throw mode a
        // hold of exit_hold_sec leaves it, and a shorter click cycles backhand,
        // putt (when canPutt) and forehand.
        public MiddleAction OnMiddle(bool held, float dt, bool shieldAlone, bool canPutt = false)
        {
            if (!held)
            {
                // A click counts only on release and only if the press was not already used to arm
                // or exit.
                var clicked = _midDown && !_midSpent;
                _midDown = false;
                if (!clicked || !Armed) return MiddleAction.None;
                // The cycle is backhand, putt (only when canPutt), forehand, then back to
                // backhand.
                if (Putt) { Putt = false; Forehand = true; }
                else if (Forehand) { Forehand = false; }
                else if (canPutt) { Putt = true; }
                else { Forehand = true; }
                if (Putt) return MiddleAction.Putt;
                return Forehand ? MiddleAction.Forehand : MiddleAction.Backhand;
            }
            // The first held frame starts timing; outside throw mode the press is spent at once,
            // so its release does not also count as a click.
            if (!_midDown) { _midDown = true; _midTime = 0f; _midSpent = false;
                if (!Armed)
                {
                    _midSpent = true;
                    // The press arms throw mode only with the shield alone.
                    if (!shieldAlone) return MiddleAction.None;
                    // Disarm first so tilt, nose and any wind-up from before start from zero.
                    Disarm();
                    Armed = true;
                    Forehand = false;
                    Putt = false;
                    return MiddleAction.Armed;
                }
                return MiddleAction.None; }
            // After arming or exiting, the rest of the hold does nothing until release.
            if (_midSpent) return MiddleAction.None;
            _midTime += dt;
            if (_midTime < _s.ExitHoldSec) return MiddleAction.None;
            _midSpent = true;
            // Unreachable with Armed false, since such a press is spent on its first frame; kept
            // as a guard.
            if (!Armed) return MiddleAction.None;
            Disarm();
            return MiddleAction.Exited;
        }

        bool _midDown, _midSpent;
        float _midTime;

        // Hold in seconds of the wind-up in progress.
        public float HoldSec { get { return _winding ? _hold : 0f; } }
        /// <summary>
        /// With FullWindupSec at 0 or less any wind-up is full. Capped at 1, so holding longer does
        /// not raise the fraction.
        /// </summary>
        public float WindupFraction { get { return _winding ? Math.Min(1f, _s.FullWindupSec > 0f ? _hold / _s.FullWindupSec : 1f) : 0f; } }

        // One frame of the controls. Anything but the shield alone leaves throw
        // mode. Returns whether throw mode is on this frame; request is a throw
        // released with the shield alone.
        public bool OnControls(ControlsFrame f, out ThrowRequest? request)
        {
            request = null;
            // Switching items or weapons leaves throw mode at once and discards the wind-up.
            if (!f.ShieldAlone) { if (Armed) Disarm(); return false; }
            if (!Armed) return false;
            var blocking = f.Block || f.BlockHold;
            // A new block press resets the timer and the mouse total that decide the flattening
            // tap.
            if (blocking && !_blockDown) { _blockDown = true; _blockTime = 0f; _blockMouseDeg = 0f; }
            else if (blocking) { _blockTime += f.Dt; }
            else if (_blockDown)
            {
                _blockDown = false;
                // Only a short, nearly still press flattens; releasing after a longer hold keeps
                // the tilt and nose that were set.
                if (_blockTime <= _s.TapMaxSec && _blockMouseDeg < _s.TapMaxMouseDeg)
                { TiltDeg = 0f; NoseDeg = 0f; }
            }
            // Blocked input cancels the wind-up without throwing.
            if (f.InputBlocked) { _winding = false; _hold = 0f; }
            else if (f.AttackHold)
            {
                if (_winding) _hold += f.Dt;
                else if (f.HasStamina) { _winding = true; _hold = f.Dt; }
            }
            else if (_winding)
            {
                // Attack released: the disc leaves, unless the shield is still out.
                var hold = _hold;
                _winding = false;
                _hold = 0f;
                // The shield still out refuses the release and drops the hold, so the player must
                // wind up again.
                RefusedThrow = f.ShieldOut;
                if (RefusedThrow) return true;
                // Putt mode falls back to a normal throw when the current shield cannot putt.
                if (Putt && !f.CanPutt) Putt = false;
                request = new ThrowRequest {
                    Power = Putt ? ThrowMath.PuttPower(hold, _s.FullWindupSec, _s.PuttMaxPower)
                                 : ThrowMath.Power(hold, _s.FullWindupSec),
                    TiltDeg = TiltDeg, NoseDeg = NoseDeg, Forehand = Forehand, Putt = Putt,
                    StaminaCost = _s.StaminaCost, HoldSec = hold };
            }
            return true;
        }

        // Mouse delta this frame while block is held in throw mode: dx tilts,
        // dy sets the nose.
        public bool OnMouseLook(float dx, float dy = 0f)
        {
            if (!Armed || !_blockDown) return false;
            TiltDeg = ThrowMath.ClampTilt(TiltDeg + dx * _s.TiltPerMouseDeg, _s.MaxTiltDeg);
            NoseDeg = Math.Max(-_s.MaxNoseDeg, Math.Min(_s.MaxNoseDeg, NoseDeg + dy * _s.NosePerMouseDeg));
            // Both axes count toward the tap test, so a short press with real mouse movement in it
            // is tilting, not a tap.
            _blockMouseDeg += Math.Abs(dx) + Math.Abs(dy);
            return true;
        }

        public void Disarm()
        {
            Armed = false; TiltDeg = 0f; NoseDeg = 0f; _winding = false; _hold = 0f; _blockDown = false;
        }

        float _blockTime, _blockMouseDeg, _hold;
        bool _blockDown, _winding;
    }

    // What the middle-button handling did. MiddleAction.None means no reaction.
    public enum MiddleAction { None, Armed, Backhand, Putt, Forehand, Exited }
}
