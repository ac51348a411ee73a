/*
 * IsServer reads false until Detect runs; Detect checks the graphics device type once and stores
 * the result.
 */
using UnityEngine;

// detects a null graphics device, i.e. the dedicated server
namespace ShieldGolf.Server
{
    public static class Headless
    {
        public static bool IsServer { get; private set; }

        public static void Detect()
        {
            IsServer = UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
        }
    }
}
