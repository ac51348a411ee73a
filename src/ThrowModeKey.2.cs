using UnityEngine;

namespace ShieldGolf;

/// <summary>
/// The throw mode's own button, the secondary attack on mouse and gamepad alike. Arming shows the disc in the hand, every
/// change of mode is announced, and the first arming shows how the throw is played.
/// </summary>
public static class ThrowModeKey
{
    private static bool _hintShown;

    public static void Tick(Player p)
    {
        // Pressing counts only while no chat, console, text input, menu, inventory, map, store or
        // build menu has the input, so typing or browsing never toggles throw mode.
        bool pressed = !((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible()
                || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible())
            && (ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoySecondaryAttack"));
        var cls = PlayerPatches.CurrentClass(p);
        bool canPutt = PlayerPatches.CanPutt(p);
        // OnMiddle sees the button held or not each frame with the frame time; a dead player or
        // one with no class can never arm.
        var act = PlayerPatches.Input.OnMiddle(pressed, Time.deltaTime, cls is not null && !p.IsDead(), canPutt);
        if (act == ShieldGolf.Core.MiddleAction.Armed)
            DiscVisual.Ensure(p); // the disc in the hand as you arm, not after your first draw
        // Every action but None is announced below, including Exited, so the return must come
        // before the message.
        if (act == ShieldGolf.Core.MiddleAction.None) return;
        Notify.Mode(act == ShieldGolf.Core.MiddleAction.Exited ? "Throw mode off"
            : PlayerPatches.Input.Putt ? "Putt" : PlayerPatches.Input.Forehand ? "Forehand" : "Backhand");
        // The hint is shown once per game session, on the first arming only.
        if (act == ShieldGolf.Core.MiddleAction.Armed && !_hintShown)
        {
            _hintShown = true;
            Notify.Hint("Hold block and move the mouse to tilt, hold attack to wind up, click this button for "
                + (canPutt ? "putt and forehand" : "forehand") + ", hold it to leave");
        }
    }
}
