using System;
using BepInEx.Logging;
using ShieldGolf.Core;

namespace ShieldGolf {
  /// <summary>
  /// The throw input: sees exactly what vanilla is about to do and may
  /// replace it.  This is the SetControls step, before vanilla acts on the
  /// attack and block buttons, so the shield's handling decides alone.
  /// </summary>
  public static class PlayerPatches {
    static bool _errorLogged;
    public static event Action<Player, ItemDrop.ItemData, DiscClass, ThrowRequest> Released;

    public static DiscInput Input = new DiscInput(Plugin.InputSettings);

    /// <summary>The ShieldGolf class of the shield held alone, else null.</summary>
    public static DiscClass CurrentClass(Player p) {
      if (p == null) return null;
      ItemDrop.ItemData item = p.LeftItem;
      // Anything in the right hand means no throw mode, even with a listed shield in the left.
      if (item == null || p.RightItem != null) return null;   // the shield alone, nothing in the other hand
      if (item.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return null;
      if (item.m_dropPrefab == null) return null;
      // Only shields whose drop prefab name is a key in Plugin.Classes are discs.
      if (!Plugin.Classes.TryGetValue(item.m_dropPrefab.name, out DiscClass dc)) return null;
      return dc;
    }

    /// <summary>Can the held shield putt?</summary>
    public static bool CanPutt(Player p) {
      DiscClass dc = CurrentClass(p);
      return dc != null && DiscClass.CanPutt(dc, p.LeftItem?.m_dropPrefab?.name, Plugin.PuttAlso);
    }

    public static void ResetInput() => Input = new DiscInput(Plugin.InputSettings);

    static void Fail(Exception e) {
      // Disarmed on every failure, but logged only once, so a failure repeating each frame does
      // not flood the log.
      Input.Disarm();
      if (_errorLogged) return;
      _errorLogged = true;
      Plugin.Log.LogError("ShieldGolf input hook failed, throw mode off for this frame: " + e);
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "SetControls")]
    static class SetControlsPatch {
      static void Prefix(Player __instance,
        ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold,
        ref bool block, ref bool blockHold) {
        // Only the local player's input is handled; other players' SetControls calls pass through
        // untouched.
        if (__instance == null || __instance != Player.m_localPlayer) return;
        try {
          DiscClass dc = CurrentClass(__instance);
          // A tap-in on offer takes the attack: it goes to the server and
          // every control is swallowed.
          if (attack && TournamentClient.TapInOffered(__instance)) {
            TournamentClient.SendTapIn();
            attack = attackHold = block = blockHold = secondaryAttack = secondaryAttackHold = false;
            return;
          }
          // The stamina check uses the throw's configured cost.
          ControlsFrame f = new ControlsFrame {
            ShieldAlone = dc != null && !__instance.IsDead(),
            CanPutt = CanPutt(__instance),
            Attack = attack, AttackHold = attackHold,
            Block = block, BlockHold = blockHold,
            HasStamina = __instance.HaveStamina(Plugin.InputSettings.StaminaCost),
            // An attack button held down that vanilla does not report as
            // held must not count as a fresh press.
            InputBlocked = !attackHold &&
              (ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")),
            ShieldOut = TournamentClient.ShieldOut,
            Dt = UnityEngine.Time.fixedDeltaTime,
          };
          // With the shield alone in hand, the secondary attack is swallowed.
          if (f.ShieldAlone) { secondaryAttack = secondaryAttackHold = false; }
          // False means the throw input leaves this frame to vanilla; controls are cleared only
          // when it takes the frame.
          if (!Input.OnControls(f, out ThrowRequest? request)) return;

          // A refused throw is passed on before the controls are cleared.
          TournamentClient.NoteRefusal(__instance, Input.RefusedThrow);
          attack = attackHold = block = blockHold = secondaryAttack = secondaryAttackHold = false;
          DiscVisual.Ensure(__instance);
          // A release is raised only when the input produced a throw request this frame and
          // something has subscribed.
          if (request.HasValue && Released != null)
            Released(__instance, __instance.LeftItem, dc, request.Value);
        } catch (Exception e) { Fail(e); }
      }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "Awake")]
    static class AwakePatch {
      static void Postfix(Player __instance) => DiscVisual.Ensure(__instance);
    }

    /// <summary>
    /// Cursor look goes to the throw input first; when the input takes the
    /// movement, the camera does not turn.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "SetMouseLook")]
    static class SetMouseLookPatch {
      static void Prefix(Player __instance, ref UnityEngine.Vector2 mouseLook) {
        if (__instance == null || __instance != Player.m_localPlayer) return;
        // Zeroing the look stops the camera turning while the throw input uses the mouse movement.
        try { if (Input.OnMouseLook(mouseLook.x, mouseLook.y)) mouseLook = UnityEngine.Vector2.zero; }
        catch (Exception e) { Fail(e); }
      }
    }
  }
}
