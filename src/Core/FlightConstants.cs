/*
 * Holds the tunable numbers of the disc flight model and their defaults. Each field's Doc text can
 * be read through ConfigNames.Doc, and its name becomes a key through ConfigNames.Snake
 * (speed_at_zero_skill, drag_per_speed), the names the texts themselves cite.
 */
namespace ShieldGolf.Core
{
    // Flight settings, in the fly's own units: angles in degrees, speeds in metres per second.
    public sealed class FlightConstants
    {
        [Doc("Launch speed in m/s at full power and Blocking 100, the same for every disc. Carry grows about as speed^1.7.")]
        public float ArmSpeed;
        [Doc("Fraction of the arm speed a throw gets at Blocking 0; Blocking 100 gets all of it.")]
        public float SpeedAtZeroSkill;
        [Doc("Scales the disc's lift curve. Lower flies lower and shorter; 1 is a perfect real disc.")]
        public float LiftScale;
        /// <summary>
        /// Per this text and DragPerSpeed's, the defaults work out to 0.11 - 14 × 0.007 = 0.012 for
        /// a speed 14 class and 0.096 for a speed 2 one.
        /// </summary>
        [Doc("Zero-lift drag of a speed 0 disc. Each speed point of the class takes off drag_per_speed, so drivers slice the air better.")]
        public float Drag0;
        [Doc("Drag taken off drag0 per speed point of the disc class.")]
        public float DragPerSpeed;
        [Doc("Extra drag per radian squared of angle of attack: a disc flying nose-up or stalled slows faster.")]
        public float DragAoa;
        [Doc("Scales the pitching-moment slope with angle of attack, which the spin turns into roll: higher makes every disc fade harder at the end.")]
        public float MomentAoa;
        [Doc("Degrees the disc's nose sits below the launch direction at release, before the player's own nose angle.")]
        public float NoseDownDeg;
        [Doc("Angle of attack in degrees where the disc stalls: lift stops growing and drag climbs.")]
        public float StallDeg;
        [Doc("Rim speed over flight speed at release; sets the spin, and with it how fast the disc rolls over in flight.")]
        public float AdvanceRatio;
        [Doc("Wind speed in m/s at the game's full wind intensity. 0 removes the wind's push without turning it off.")]
        public float WindScale;
        /// <summary>
        /// Works like SpeedAtZeroSkill: a share for Blocking 0, with Blocking 100 getting the full
        /// value.
        /// </summary>
        [Doc("Spin per m/s at Blocking 0 as a fraction of Blocking 100: less spin turns and fades more (novices ~770 rpm at 20.5 m/s, advanced ~1120 rpm at 25.5 m/s, Koch et al. 2024).")]
        public float SpinAtZeroSkill;
        /// <summary>
        /// With stability spanning -1 to +1, the default 0.009 shifts the pitching moment by at
        /// most ±0.009.
        /// </summary>
        [Doc("Pitching-moment shift per point of stability. Stability runs from -1 (quality 1, understable: turns right) to +1 (max quality, overstable: fades hard).")]
        public float StabilityMoment;
        [Doc("Stability lost from full durability to none: a beat-in shield turns more, like a worn disc. Repairing restores it.")]
        public float WearStability;
        [Doc("Seconds over which the roll rate builds up after release. At 0 a disc snaps over right out of the hand.")]
        public float RollRampSec;
        [Doc("Degrees the path may bend away from the launch line before the disc's tilt and nose stop following it. Up to here they are held against the current heading (the tuned turn and fade); past it they stay put, so a long fade dives instead of curling back toward the thrower.")]
        public float MaxFrameTurnDeg;
        [Doc("Descent angle in degrees where the disc's held nose angle starts easing toward level. A nose-up disc falling steeply would otherwise be braked to a stop and pushed back by its own lift.")]
        public float DescentEaseStartDeg;
        [Doc("Descent angle in degrees where the held nose angle has eased all the way to level, so a falling disc glides forward and downhill throws gain distance. Equal to descent_ease_start_deg (or 90) turns the easing off.")]
        public float DescentLevelDeg;

        public static FlightConstants Default
        {
            get
            {
                // At these values a throw at Blocking 0 gets 0.85 of the 34 m/s arm speed, 28.9
                // m/s, and the descent easing runs from 20° to 60°, so it is switched on.
                return new FlightConstants
                {
                    ArmSpeed = 34f, SpeedAtZeroSkill = 0.85f, LiftScale = 0.55f, Drag0 = 0.11f, DragPerSpeed = 0.007f,
                    DragAoa = 3.3f, MomentAoa = 0.5f, NoseDownDeg = 2f, StallDeg = 20f, AdvanceRatio = 0.5f,
                    WindScale = 4.5f, SpinAtZeroSkill = 0.88f, StabilityMoment = 0.009f, WearStability = 1.0f,
                    RollRampSec = 0.4f, MaxFrameTurnDeg = 15f, DescentEaseStartDeg = 20f, DescentLevelDeg = 60f,
                };
            }
        }
    }
}
