/*
 * Turns per-frame button and mouse input into throw requests. DiscInputSettings holds the
 * tunables, each with a Doc text and, for player-adjustable control keys, a Feel mark. DiscInput
 * is fed every frame: OnMiddle arms, cycles hand and putt, or exits; OnControls tracks the
 * block-button press and the attack-button wind-up and yields a ThrowRequest when the wind-up is
 * released; OnMouseLook applies mouse movement to tilt and nose while the block button is down.
 */
using System;

namespace ShieldGolf.Core
{
    // Throw-input settings, in the player's own terms: degrees, seconds, stamina.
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
        [Doc("A block-button press shorter than this many seconds, with less mouse movement than tap_max_mouse_deg, resets tilt and nose to flat.")] [Feel]
        public float TapMaxSec = 0.25f;
        [Doc("Mouse movement in degrees under which a short block-button press counts as the flattening tap.")] [Feel]
        public float TapMaxMouseDeg = 1.5f;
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
        [Doc("Overpowering: degrees of anhyzer (toward the turn side: right for a backhand, left for a forehand) per second held past the clean window. Like ripping a real disc, it turns over.")]
        public float OverholdDegPerSec = 15f;
        [Doc("Overpowering: the most anhyzer it adds, in degrees, before the shield's stability and the skill scale it (x1.5 for the most understable shield, x0.5 for the most overstable; half at Blocking 100).")]
        public float OverholdMaxDeg = 20f;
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

        bool _blockDown;
        float _blockTime;
        float _blockMouseDeg;          // mouse movement this press: under TapMaxMouseDeg is still.
        bool _winding;
        float _hold;                   // seconds the attack button has been held this wind-up
        bool _midDown;                 // middle (forehand toggle) button state, for the hold
        bool _midSpent;                // a hold already exited this press; its release toggles nothing
        float _midTime;                // seconds the button has been held this press

        public DiscInput(DiscInputSettings s) { _s = s; }

        public bool Armed { get; private set; }
        public float TiltDeg { get; private set; }
        public float NoseDeg { get; private set; }
        public bool Tilting { get { return Armed && _blockDown; } }   // blocking pose; falls back to idle when the button lets go
        public bool RefusedThrow { get; private set; }   // the last release was withheld: the shield was already out
        public bool Forehand { get; private set; }         // false backhand (default); opposite signs of tilt on each side
        public bool Putt { get; private set; }            // putt mode: aim a landing by look, wind-up for distance

        // Switches the throw hand outside the middle-button cycle; leaves putt mode too: a forehand is not a putt.
        public void ToggleForehand()
        {
            if (!Armed) return;
            Putt = false;
            Forehand = !Forehand;
        }

        // Middle button: a press while unarmed arms throw mode (with the shield alone in hand); held for
        // exit_hold_sec it exits throw mode without throwing; a shorter press in throw mode switches the throw
        // on release.
        public MiddleAction OnMiddle(bool held, float dt, bool shieldAlone, bool canPutt = false)
        {
            if (!held)
            {
                // A release is a tap only when this press was seen going down and neither arming
                // nor an exit hold has used it.
                bool tap = _midDown && !_midSpent;
                _midDown = false;
                if (!tap || !Armed) return MiddleAction.None;
                // Putt goes on to forehand, forehand back to backhand, and backhand on to putt where the disc can
                // putt, otherwise to forehand.
                if (Putt) { Putt = false; Forehand = true; }
                else if (Forehand) Forehand = false;
                else if (canPutt) Putt = true;
                else Forehand = true;
                // Returns the mode just entered: from backhand with a disc that can putt, one tap
                // gives Putt, the next Forehand, the next Backhand.
                return Putt ? MiddleAction.Putt : (Forehand ? MiddleAction.Forehand : MiddleAction.Backhand);
            }
            // First frame of a press: the timer starts at 0 without this frame's dt. Pressing
            // while unarmed arms in backhand unless something besides the shield is in hand, and
            // marks the press spent either way, so holding on does not exit and letting go does
            // not also switch the throw.
            if (!_midDown) { _midDown = true; _midTime = 0f; _midSpent = false; if (!Armed) { _midSpent = true; if (!shieldAlone) return MiddleAction.None; Disarm(); Armed = true; Forehand = false; Putt = false; return MiddleAction.Armed; } return MiddleAction.None; }
            if (_midSpent) return MiddleAction.None;
            _midTime += dt;
            // With exit_hold_sec 0.5 and 0.1 s frames, the exit comes about five frames after the
            // press frame, since that frame adds nothing.
            if (_midTime < _s.ExitHoldSec) return MiddleAction.None;
            _midSpent = true;
            // Throw mode can be left mid-hold when OnControls disarms because the shield is no
            // longer alone; the hold then just ends with no action.
            if (!Armed) return MiddleAction.None;
            Disarm();
            return MiddleAction.Exited;
        }

        // Seconds the attack button has been held in the current wind-up; 0 when not winding up.
        public float HoldSec { get { return _winding ? _hold : 0; } }

        // 0-1 progress of the current wind-up toward full power; 0 when not winding up.
        public float WindupFraction { get { return _winding ? Math.Min(1f, _s.FullWindupSec > 0 ? _hold / _s.FullWindupSec : 1) : 0f; } }

        public bool OnControls(ControlsFrame f, out ThrowRequest? request)
        {
            request = null;
            // Anything else in hand drops throw mode. False means the controls were not used; true
            // means throw mode handled them, even when no request comes out.
            if (!f.ShieldAlone) { if (Armed) Disarm(); return false; }
            if (!Armed) return false;

            // Tilt mode: holding the block button takes the shield into the blocking pose; mouse movement while it
            // is held tilts it and nudges its nose (OnMouseLook). A short, still press flattens both.
            bool blockHeld = f.Block || f.BlockHold;
            // The press frame starts the timer at 0, so a tap is measured from the next frame on.
            if (blockHeld && !_blockDown) { _blockDown = true; _blockTime = 0; _blockMouseDeg = 0; }
            else if (blockHeld) _blockTime += f.Dt;
            else if (_blockDown)
            {
                _blockDown = false;
                // Both must hold: with the defaults (0.25 s, 1.5°), a 0.2 s press with 1° of
                // movement flattens, while a 0.3 s press or 2° of movement keeps the aim.
                if (_blockTime <= _s.TapMaxSec && _blockMouseDeg < _s.TapMaxMouseDeg)
                { TiltDeg = 0f; NoseDeg = 0f; }
            }

            if (f.InputBlocked) { _winding = false; _hold = 0f; }   // chat or a dialog took the mouse: the wind-up is dropped
            else if (f.AttackHold)
            {
                if (_winding) { _hold += f.Dt; }
                else if (f.HasStamina) { _winding = true; _hold = f.Dt; }
            }
            else if (_winding)
            {
                float heldSec = _hold;
                _winding = false; _hold = 0f;
                // A shield already out refuses the throw; the wind-up is spent.
                RefusedThrow = f.ShieldOut;
                if (RefusedThrow) return true;
                // A disc that cannot putt throws an ordinary throw instead.
                if (Putt && !f.CanPutt) Putt = false;
                // Tilt, nose and hand are copied but not reset, so the next throw reuses them
                // until they are changed, flattened by a tap, or disarmed.
                request = new ThrowRequest { Power = Putt ? ThrowMath.PuttPower(heldSec, _s.FullWindupSec, _s.PuttMaxPower) : ThrowMath.Power(heldSec, _s.FullWindupSec), TiltDeg = TiltDeg, NoseDeg = NoseDeg, Forehand = Forehand, Putt = Putt, StaminaCost = _s.StaminaCost, HoldSec = heldSec };
            }
            return true;
        }

        // Mouse movement: tilts the shield and nudges its nose, but only while the block button is held.
        // Sideways movement rolls it (hyzer or anhyzer); up/down changes the nose angle (positive = nose up).
        // Returns whether movement was consumed by a held block button.
        public bool OnMouseLook(float dx, float dy = 0f)
        {
            if (!Armed || !_blockDown) return false;
            // The nose is clamped directly: at 0.5 nose degrees per mouse degree and a 10° cap,
            // 30° of upward movement gives +15, held to 10.
            TiltDeg = ThrowMath.ClampTilt(TiltDeg + dx * _s.TiltPerMouseDeg, _s.MaxTiltDeg);
            NoseDeg = Math.Max(-_s.MaxNoseDeg, Math.Min(_s.MaxNoseDeg, NoseDeg + dy * _s.NosePerMouseDeg));
            // Both axes add to the press's movement, so vertical movement alone can also keep a
            // press from being a flattening tap.
            _blockMouseDeg += Math.Abs(dx) + Math.Abs(dy);
            return true;
        }

        /// <summary>
        /// Leaves the hand and putt mode as they were, and leaves middle-button tracking alone;
        /// arming through OnMiddle sets backhand again.
        /// </summary>
        public void Disarm()
        {
            Armed = false;
            TiltDeg = 0f;
            NoseDeg = 0f;
            _winding = false; _hold = 0f;
            _blockDown = false;
        }
    }

    // What the middle-button handling did. MiddleAction.None means no reaction.
    public enum MiddleAction { None, Armed, Backhand, Putt, Forehand, Exited }

    // One fixed step of the platform's input: the buttons, whether the shield is wielded alone and
    // can putt, stamina, whether a shield is already out, and the step length.
    public struct ControlsFrame
    {
        public bool ShieldAlone, CanPutt;
        public bool Attack, AttackHold, Block, BlockHold;
        public bool HasStamina, InputBlocked, ShieldOut;
        public float Dt;
    }

    // A released wind-up: what the throw is to be, and what it costs.
    public struct ThrowRequest
    {
        public float Power, TiltDeg, NoseDeg;
        public bool Forehand, Putt;
        public float StaminaCost;
        public float HoldSec;
    }
}
