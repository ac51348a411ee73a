/*
 * Polls the secondary attack button each frame and passes it to DiscInput.OnMiddle, along with the
 * frame time, whether a disc shield is held by a living player, and whether it can putt. The
 * returned action drives the on-screen mode message and ensures the disc visual on arming. The
 * control hint appears only on the first arming of the session.
 */
using ShieldGolf.Core;

namespace ShieldGolf
{
    // The secondary attack key drives throw mode; DiscInput decides what a press means.
    public static class ThrowModeKey
    {
        // Any open text box, menu or panel, our round menu included.
        private static bool UiOpen() => (Chat.instance != null && Chat.instance.HasFocus()) ||
            Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() ||
            Minimap.IsOpen() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible() || RoundMenuGui.IsOpen;

        private static bool _hintShown;

        public static void Tick(Player p)
        {
            // The key reads as up while any UI is open, so typing or clicking in a menu never arms
            // or leaves throw mode.
            bool key = !UiOpen() && (ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoySecondaryAttack"));
            var cls = PlayerPatches.CurrentClass(p);
            bool shield = cls != null && !p.IsDead(), putt = PlayerPatches.CanPutt(p);

            var action = PlayerPatches.Input.OnMiddle(key, UnityEngine.Time.deltaTime, shield, putt);

            if (action == MiddleAction.Armed) DiscVisual.Ensure(p);
            if (action == MiddleAction.None) return;

            // Any action other than None and Exited names the current shot, read from DiscInput
            // after OnMiddle has updated it.
            Notify.Mode(action == MiddleAction.Exited ? "Throw mode off"
                : PlayerPatches.Input.Putt ? "Putt"
                : PlayerPatches.Input.Forehand ? "Forehand" : "Backhand");

            if (action == MiddleAction.Armed && !_hintShown)
            {
                _hintShown = true;
                Notify.Hint("Hold block and move the mouse to tilt, hold attack to wind up, click this button for "
                    + (putt ? "putt and forehand" : "forehand") + ", hold it to leave");
            }
        }
    }
}
