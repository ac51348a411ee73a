/*
 * Repaints sign text after the game's UpdateText. A course sign gets SIGNUP on a glowing material
 * copy. A tee sign gets its hole number on a white copy, with auto-sizing raised. Any other sign
 * gets the game's text back if the mod had changed it. Both copies are cloned once from the first
 * ordinary font material seen, and a widget's earlier sizing is saved by instance id so it can be
 * put back. Tee signs are remembered so Refresh can repaint those at a position outside
 * UpdateText.
 */
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace ShieldGolf
{
    // the course sign reads SIGNUP in an orange glow; a tee sign shows its
    // number in white, sized up; any other sign keeps its own text
    [HarmonyPatch(typeof(Sign), nameof(Sign.UpdateText))]
    public static class SignFace
    {
        private const string Signup = "SIGNUP";
        // the largest size a tee number may grow to
        private const float Big = 16f;
        // the course sign burns hot; the tee sign is plain white
        private static readonly Color Orange = new Color(2.4f, 0.95f, 0.2f, 1f);
        private static Material _plain;
        private static Material _glow;
        private static Material _white;
        private static bool _logged;
        /// <summary>
        /// Tee signs seen while painting; destroyed ones compare equal to null in Unity and are
        /// pruned during each scan.
        /// </summary>
        private static readonly System.Collections.Generic.List<Sign> _tees = new System.Collections.Generic.List<Sign>();

        private struct SavedSize { public bool Auto; public float Max, Size; }
        /// <summary>
        /// Keyed by the widget's instance id. An entry exists only while the widget is grown and
        /// holds its auto-size flag, max and size from before the first Grow.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, SavedSize> _grown =
            new System.Collections.Generic.Dictionary<int, SavedSize>();

        private static void Postfix(Sign __instance)
        {
            Paint(__instance);
        }

        // repaints the remembered tee signs standing at the given position
        public static void Refresh(Vector3 pos)
        {
            // The loop runs backwards, so RemoveAt never skips the next entry.
            for (int i = _tees.Count - 1; i >= 0; i--)
            {
                var s = _tees[i];
                if (s == null) { _tees.RemoveAt(i); continue; }
                // A sign counts as standing at pos when it is within half a unit of it, see Near.
                if (Near(s.transform.position, pos)) Paint(s);
            }
        }

        private static void Paint(Sign sign)
        {
            if (sign == null) return;
            var widget = sign.m_textWidget;
            if (widget == null) return;
            var w = TeeSign.Word(sign);
            if (w == TeeSign.SignWord.Course)
            {
                // A plank switched from tee to course gets its saved sizing back first.
                Ungrow(widget);
                // If no glow copy can be built because no plain material exists yet, the widget is
                // left alone and a later paint tries again.
                if (_glow == null && !MakeGlow(widget)) return;
                Apply(widget, _glow, Orange, Signup, false);
                return;
            }
            if (w == TeeSign.SignWord.Tee)
            {
                Remember(sign);
                string number = RoundMenuGui.TeeNumber(sign.transform.position);
                // No number for this spot: the sign goes back to its own text.
                if (string.IsNullOrEmpty(number)) { Restore(sign, widget); return; }
                if (_white == null && !MakeWhite(widget)) return;
                Apply(widget, _white, Color.white, number, true);
                return;
            }
            Restore(sign, widget);
        }

        private static void Apply(TMP_Text widget, Material material, Color color, string text, bool big)
        {
            bool changed = false;
            if (widget.fontSharedMaterial != material)
            {
                widget.fontSharedMaterial = material;
                changed = true;
            }
            if (widget.color != color) { widget.color = color; changed = true; }
            if (widget.text != text) { widget.text = text; changed = true; }
            if (big && Grow(widget)) changed = true;
            // The mesh is rebuilt only when something changed, so repaints of an unchanged sign
            // cost nothing.
            if (changed) widget.ForceMeshUpdate();
        }

        private static bool Grow(TMP_Text widget)
        {
            int id = widget.GetInstanceID();
            // Only the first grow saves the size, so later grows never overwrite the original with
            // grown values.
            if (!_grown.TryGetValue(id, out _))
                _grown[id] = new SavedSize { Auto = widget.enableAutoSizing, Max = widget.fontSizeMax, Size = widget.fontSize };
            // A widget already auto-sizing up to at least Big is left alone and reports no change;
            // for example, a max of 20 stays 20.
            if (widget.enableAutoSizing && widget.fontSizeMax >= Big) return false;
            widget.enableAutoSizing = true;
            widget.fontSizeMax = Big;
            return true;
        }

        private static void Ungrow(TMP_Text widget)
        {
            if (!_grown.TryGetValue(widget.GetInstanceID(), out var saved)) return;
            widget.enableAutoSizing = saved.Auto;
            widget.fontSizeMax = saved.Max;
            widget.fontSize = saved.Size;
            _grown.Remove(widget.GetInstanceID());
        }

        private static void Restore(Sign sign, TMP_Text widget)
        {
            // Only a widget that wears one of the mod's copies, or is grown, counts as changed; an
            // untouched sign returns without any write.
            bool mine = widget.fontSharedMaterial == _glow || widget.fontSharedMaterial == _white;
            if (mine && _plain != null) widget.fontSharedMaterial = _plain;
            if (_grown.ContainsKey(widget.GetInstanceID())) { Ungrow(widget); mine = true; }
            // the text belongs to vanilla now (toggled off, for another
            // player, a plank set back to Tee): our respelling must go too
            if (!mine) return;
            string t = sign.GetText();
            if (widget.text != t) widget.text = t;
            widget.color = Color.white;
            widget.ForceMeshUpdate();
        }

        private static void Remember(Sign sign)
        {
            for (int i = _tees.Count - 1; i >= 0; i--)
            {
                if (_tees[i] == null) { _tees.RemoveAt(i); continue; }
                if (_tees[i] == sign) return;
            }
            _tees.Add(sign);
        }

        private static bool Near(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            // The squared distance is compared with 0.25, which is 0.5 squared, so "near" means
            // within half a unit in 3D.
            return dx * dx + dy * dy + dz * dz <= 0.25f;
        }

        private static bool MakeGlow(TMP_Text widget)
        {
            var source = Source(widget);
            if (source == null) return false;
            _glow = new Material(source);
            _glow.name = "ShieldGolf signup";
            if (_glow.HasProperty("_FaceColor")) _glow.SetColor("_FaceColor", Color.white);
            var glow = _glow.HasProperty("_GlowColor");
            // Each glow setting is written only if the shader has that property, so a font shader
            // without a glow slot still yields a usable copy.
            if (glow)
            {
                _glow.EnableKeyword("GLOW_ON");
                _glow.SetColor("_GlowColor", new Color(1.5f, 0.4f, 0.05f, 0.85f));
                if (_glow.HasProperty("_GlowOuter")) _glow.SetFloat("_GlowOuter", 0.4f);
                if (_glow.HasProperty("_GlowInner")) _glow.SetFloat("_GlowInner", 0.05f);
                if (_glow.HasProperty("_GlowPower")) _glow.SetFloat("_GlowPower", 0.75f);
            }
            // The info line is written once, on the first glow build.
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("[shieldgolf] course sign face " + Signup
                    + (_glow.HasProperty("_FaceColor") ? ", face lifted" : "")
                    + (glow ? ", glow on" : ", no glow slot"));
            }
            return true;
        }

        // the tee sign: the same face lifted unlit (no glow keyword), its
        // own copy for its own color
        private static bool MakeWhite(TMP_Text widget)
        {
            var source = Source(widget);
            if (source == null) return false;
            _white = new Material(source);
            _white.name = "ShieldGolf tee";
            if (_white.HasProperty("_FaceColor")) _white.SetColor("_FaceColor", Color.white);
            return true;
        }

        // never build a copy of our own copies: the first plain material
        // seen is the source for both
        private static Material Source(TMP_Text widget)
        {
            var m = widget.fontSharedMaterial;
            // A widget already wearing a copy yields the saved plain material, which stays null if
            // none was ever captured; the caller then gives up.
            if (m == null || m == _glow || m == _white) return _plain;
            if (_plain == null) _plain = m;
            return _plain;
        }

    }
}
