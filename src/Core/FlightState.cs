/*
 * The state a flight resumes from on another client, as one compact string: sixteen numbers and
 * then the class name, comma-separated. The numbers, in order, are tilt, attitude, mass,
 * stability, spin, time, release x y z, line x y z, velocity x y z and the glance count, written
 * round-trip in the invariant culture. The name comes last, so it may hold commas itself. Encode
 * and TryDecode must keep that order.
 */
using System.Globalization;

namespace ShieldGolf.Core
{
    public struct FlightState
    {
        public string ClassName;
        /// <summary>Tilt and attitude in radians, spin in rad/s, time in seconds since release.</summary>
        public float Tilt, Attitude, Mass, Stability, Spin, Time;
        public V3 Release, Line, Velocity;
        public int Glances;

        const int Numbers = 16;

        public string Encode()
        {
            var n = new[] { Tilt, Attitude, Mass, Stability, Spin, Time, Release.X, Release.Y, Release.Z,
                            Line.X, Line.Y, Line.Z, Velocity.X, Velocity.Y, Velocity.Z };
            var parts = new string[Numbers + 1];
            for (int i = 0; i < n.Length; i++) parts[i] = n[i].ToString("R", CultureInfo.InvariantCulture);
            parts[Numbers - 1] = Glances.ToString(CultureInfo.InvariantCulture);
            parts[Numbers] = ClassName ?? "";
            return string.Join(",", parts);
        }

        /// <summary>
        /// False for an empty string, a wrong field count, a number that does not parse or is not
        /// finite, a negative glance count or an empty class name; st is then left at its default.
        /// </summary>
        public static bool TryDecode(string s, out FlightState st)
        {
            st = default(FlightState);
            if (string.IsNullOrEmpty(s)) return false;
            string[] parts = s.Split(new[] { ',' }, Numbers + 1);
            if (parts.Length != Numbers + 1 || parts[Numbers].Length == 0) return false;
            var n = new float[Numbers - 1];
            for (int i = 0; i < n.Length; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])
                    || float.IsNaN(n[i]) || float.IsInfinity(n[i])) return false;
            int glances;
            if (!int.TryParse(parts[Numbers - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out glances)
                || glances < 0) return false;
            st = new FlightState
            {
                Tilt = n[0], Attitude = n[1], Mass = n[2], Stability = n[3], Spin = n[4], Time = n[5],
                Release = new V3(n[6], n[7], n[8]), Line = new V3(n[9], n[10], n[11]),
                Velocity = new V3(n[12], n[13], n[14]), Glances = glances, ClassName = parts[Numbers],
            };
            return true;
        }
    }
}
