/*
 * Copies vectors component by component between Unity's Vector3 and the core's V3, both ways.
 */
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
    public static class UnityV3
    {
        public static V3 ToV3(this Vector3 v) { return new V3(v.x, v.y, v.z); }
        public static Vector3 ToUnity(this V3 v) { return new Vector3(v.X, v.Y, v.Z); }
    }
}
