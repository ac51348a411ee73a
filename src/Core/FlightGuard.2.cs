namespace ShieldGolf.Core
{
    public enum FlightOwnership { Continue, End, Reclaim, Watch }

    public static class FlightGuard
    {
        // isOwner: this client owns the flight.
        // contacted: something has already taken the disc from this client.
        // someoneElseOwns: another client owns the flight.
        public static FlightOwnership Ownership(bool isOwner, bool contacted, bool someoneElseOwns)
        {
            // The owner always keeps simulating, even after contact.
            if (isOwner) return FlightOwnership.Continue;
            if (contacted) return FlightOwnership.End;
            // Nobody else owns the flight and nothing touched it, so this client takes it back.
            return someoneElseOwns ? FlightOwnership.Watch : FlightOwnership.Reclaim;
        }

        // The vertical acceleration to add to the world's gravity so that the
        // two together match the model's gravity.
        public static float GravityCorrection(float worldGravityY)
        {
            // Example: world gravity -9.81 gives 0; world gravity -20 gives +10.19, so the total
            // comes to -9.81.
            return -worldGravityY - FlightModel.Gravity;
        }

        /// <summary>
        /// Strictly below: a disc exactly at the liquid level is not in water.
        /// </summary>
        public static bool HitWater(float y, float liquidLevel) { return y < liquidLevel; }
    }
}
