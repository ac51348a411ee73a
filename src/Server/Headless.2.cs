using UnityEngine;
using UnityEngine.Rendering;

namespace ShieldGolf.Server;

/// <summary>
/// Whether this process runs without a graphics device, as a dedicated server does.
/// </summary>
public static class Headless
{
    public static bool IsServer { get; private set; }
    /// <summary>
    /// The null graphics device is what a run without graphics reports.
    /// </summary>
    public static void Detect() => IsServer = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
}
