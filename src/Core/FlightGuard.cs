/*
 * Small pure rules for a flying disc: who simulates it, how much extra gravity to add, and when it
 * has reached water.
 */
namespace ShieldGolf.Core
{
    public enum FlightOwnership { Continue, End, Reclaim, Watch }

    public static class FlightGuard
    {
        // The owner continues; a contacted flight ends; otherwise it is watched when someone else owns it and
        // reclaimed when nobody does.
        public static FlightOwnership Ownership(bool isOwner, bool contacted, bool someoneElseOwns)
        {
            if (isOwner) return FlightOwnership.Continue;
            if (contacted) return FlightOwnership.End;
            return someoneElseOwns ? FlightOwnership.Watch : FlightOwnership.Reclaim;
        }

        // Correction so the net pull is 9.81 m/s² downward, whatever gravity the world runs at.
        public static float GravityCorrection(float worldGravityY) { return -worldGravityY - FlightModel.Gravity; }

        // Whether a disc at height y is below the liquid level.
        public static bool HitWater(float y, float liquidLevel) { return y < liquidLevel; }
    }
}
