/*
 * Marks a ZDO as cheated, and does nothing for a null ZDO or while the profile bypasses cheat
 * checks. The game's SetCheated is looked up once and cached, even when it is absent; without it,
 * CheatRevision is written under ZDOVars.s_cheated.
 */
using System.Reflection;
using HarmonyLib;

namespace ShieldGolf;

// Marks an object as built with cheats: through the game's CheatUtils.SetCheated where the game has it,
// otherwise by writing the cheated value on the object's data directly.
public static class CheatMark
{
    private const int CheatRevision = 2;
    private static MethodInfo _set;
    /// <summary>
    /// Set on the first call so a failed lookup is not retried.
    /// </summary>
    private static bool _looked;

    public static void Apply(ZDO zdo)
    {
        if (zdo == null || PlayerProfile.s_bypassCheatChecks) return;
        if (!_looked)
        {
            _looked = true;
            _set = typeof(ZNet).Assembly.GetType("CheatUtils")?.GetMethod("SetCheated", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(ZDO), typeof(bool) }, null);
            if (_set == null) Plugin.Log.LogWarning("CheatUtils.SetCheated not found; marking cheated objects with the l-1.0.20 literal");
        }
        if (_set != null) _set.Invoke(null, new object[] { zdo, true });
        else zdo.Set(ZDOVars.s_cheated, CheatRevision);
    }
}
