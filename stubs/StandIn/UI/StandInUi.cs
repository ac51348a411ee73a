// Stand-in plumbing (not a Unity type): reads and presses the uGUI stand-in so a program can show an open
// panel's text and press its buttons by label.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StandIn
{
    public static class Ui
    {
        /// <summary>Texts of the active, enabled Text and TMP_Text components under root (root included), in hierarchy order.</summary>
        public static List<string> Texts(GameObject root)
        {
            var texts = new List<string>();
            if (root == null) return texts;
            foreach (Graphic g in root.GetComponentsInChildren<Graphic>(false))
            {
                string text = TextOf(g);
                if (text != null) texts.Add(text);
            }
            return texts;
        }

        /// <summary>Invokes onClick of the first active Button under root whose child text equals label (case-insensitive, trimmed).</summary>
        public static bool Click(GameObject root, string label)
        {
            if (root == null || label == null) return false;
            label = label.Trim();
            foreach (Button button in root.GetComponentsInChildren<Button>(false))
            {
                if (!button.isActiveAndEnabled || !button.interactable) continue;
                foreach (Graphic g in button.GetComponentsInChildren<Graphic>(false))
                {
                    string text = TextOf(g);
                    if (text != null && string.Equals(text.Trim(), label, StringComparison.OrdinalIgnoreCase))
                    {
                        button.onClick?.Invoke();
                        return true;
                    }
                }
            }
            return false;
        }

        private static string TextOf(Graphic g)
        {
            if (!g.isActiveAndEnabled) return null;
            if (g is Text t) return t.text ?? "";
            if (g is TMP_Text tmp) return tmp.text ?? "";
            return null;
        }
    }
}
