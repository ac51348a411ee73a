/*
 * Intercepts the local player's control and mouse-look input with Harmony prefixes so that a held
 * disc shield can be thrown. On each fixed step, SetControls builds a ControlsFrame from the
 * game's button flags and the player's state and passes it to the shared DiscInput. When DiscInput
 * claims the frame, every attack, secondary and block flag is cleared before the game reads it,
 * and a completed throw is raised through Released. SetMouseLook lets DiscInput zero the look
 * delta while it aims. Any exception disarms the input and is logged only once, so the game's own
 * handling goes on.
 */
using System;
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
    // Everything the mouse does reaches the game through Player.SetControls and
    // Player.SetMouseLook.
    public static class PlayerPatches
    {
        /// <summary>
        /// This single DiscInput is shared by both prefixes and by ThrowModeKey, so mode, aim and
        /// wind-up state persist here from frame to frame.
        /// </summary>
        public static readonly DiscInput Input = new DiscInput(Plugin.InputSettings);

        // Fired when a throw or putt goes out.
        public static event Action<Player, ItemDrop.ItemData, DiscClass, ThrowRequest> Released;

        // The disc class of the shield held alone in the left hand, if any.
        public static DiscClass CurrentClass(Player p)
        {
            if (p == null) return null;
            var shield = p.LeftItem;
            if (shield == null || p.RightItem != null) return null;       // one shield, right hand empty
            if (shield.m_shared == null ||
                shield.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return null;

            // Classes are keyed by the drop prefab's name, so an item with no drop prefab never
            // counts as a disc.
            var prefab = shield.m_dropPrefab;
            return prefab != null && Plugin.Classes.TryGetValue(prefab.name, out var cls) ? cls : null;
        }

        /// <summary>
        /// True only when a disc class is held and DiscClass.CanPutt accepts that class for the
        /// held prefab name under the Plugin.PuttAlso setting.
        /// </summary>
        public static bool CanPutt(Player p)
        {
            var cls = CurrentClass(p);
            return cls != null && DiscClass.CanPutt(cls, p.LeftItem?.m_dropPrefab?.name, Plugin.PuttAlso);
        }

        // If the patch itself throws, the game must never notice.
        private static bool _errorLogged;

        /// <summary>
        /// Disarming on every failure returns DiscInput to its disarmed state, so a half-processed
        /// frame cannot leave throw mode on. Only the first error is logged, because both hooks run
        /// every frame and would otherwise repeat it.
        /// </summary>
        private static void Fail(Exception e)
        {
            Input.Disarm();
            if (_errorLogged) return;
            _errorLogged = true;
            Plugin.Log.LogError("[shieldgolf] input hook failed, throw mode off for this frame: " + e);
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class SetControlsPatch
        {
            private static void Prefix(Player __instance,
                                       ref bool attack, ref bool attackHold,
                                       ref bool secondaryAttack, ref bool secondaryAttackHold,
                                       ref bool block, ref bool blockHold)
            {
                // Other Player instances pass through untouched.
                if (__instance == null || __instance != Player.m_localPlayer) return;

                try
                {
                    var cls = CurrentClass(__instance);

                    // An offered tap-in takes the attack press and nothing reaches the game.
                    if (attack && TournamentClient.TapInOffered(__instance))
                    {
                        // This path returns before DiscInput sees the frame, so a tap-in press
                        // never changes throw state.
                        TournamentClient.SendTapIn();
                        attack = false; attackHold = false;
                        secondaryAttack = false; secondaryAttackHold = false;
                        block = false; blockHold = false;
                        return;
                    }

                    // InputBlocked is set when ZInput reads the attack button as down while the
                    // game's own attackHold is false. Dt is the fixed step length, because
                    // SetControls is handled per physics step here.
                    var frame = new ControlsFrame
                    {
                        // Only a disc shield, and never while dead.
                        ShieldAlone = cls != null && !__instance.IsDead(),
                        CanPutt = CanPutt(__instance),

                        Attack = attack, AttackHold = attackHold,
                        Block = block, BlockHold = blockHold,
                        HasStamina = __instance.HaveStamina(Plugin.InputSettings.StaminaCost),

                        InputBlocked = !attackHold && (ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")),

                        ShieldOut = TournamentClient.ShieldOut,

                        Dt = Time.fixedDeltaTime,
                    };

                    // The secondary button is the mode key while a disc shield is held,
                    // so it never reaches the game.
                    if (frame.ShieldAlone) { secondaryAttack = false; secondaryAttackHold = false; }

                    // A false return leaves the frame to the game, with only the secondary flags
                    // already cleared. request has a value only on the frame a throw or putt goes
                    // out.
                    if (!Input.OnControls(frame, out ThrowRequest? request)) return;

                    // TournamentClient is told whether DiscInput refused a throw on this claimed
                    // frame.
                    TournamentClient.NoteRefusal(Input.RefusedThrow);

                    // Nothing of this frame reaches the game.
                    attack = false; attackHold = false;
                    secondaryAttack = false; secondaryAttackHold = false;
                    block = false; blockHold = false;

                    // Ensure runs on every claimed frame and always before any Released handler.
                    DiscVisual.Ensure(__instance);
                    if (request.HasValue)
                        Released?.Invoke(__instance, __instance.LeftItem, cls, request.Value);
                }
                catch (Exception e)
                {
                    Fail(e);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class AwakePatch
        {
            /// <summary>
            /// This runs for every Player, not only the local one, so remote players also get the
            /// disc visual.
            /// </summary>
            private static void Postfix(Player __instance) => DiscVisual.Ensure(__instance);
        }

        // Mouse movement is eaten while the aim takes it.
        [HarmonyPatch(typeof(Player), "SetMouseLook")]
        private static class SetMouseLookPatch
        {
            private static void Prefix(Player __instance, ref Vector2 mouseLook)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;

                try
                {
                    // A true return means the aim consumed this delta; zeroing it stops the camera
                    // and body from turning with the mouse.
                    if (Input.OnMouseLook(mouseLook.x, mouseLook.y)) mouseLook = Vector2.zero;
                }
                catch (Exception e)
                {
                    Fail(e);
                }
            }
        }
    }
}
