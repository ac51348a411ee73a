using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf;

/// <summary>Unity <-> Core vector conversions: Core never sees a Unity type, the client lives with both.</summary>
public static class UnityV3
{
    /// <summary>
    /// Plain componentwise copies: x to X, y to Y, z to Z, so a round trip gives the same vector.
    /// </summary>
    public static V3 ToV3(Vector3 v) => new V3(v.x, v.y, v.z);
    public static Vector3 ToUnity(V3 v) => new Vector3(v.X, v.Y, v.Z);
}
