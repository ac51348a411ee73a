/*
 * Reads a sign's synced text, or its default text, and classifies it as the course word, the tee
 * word or neither; the hover, click and face patches all branch on this.
 */
using System;
using UnityEngine;

namespace ShieldGolf
{
    // the word written on a sign decides what it is: "course" or "tee",
    // in any case and with surrounding spaces ignored
    public static class TeeSign
    {
        public enum SignWord
        {
            None = 0,
            Course = 1,
            Tee = 2,
        }

        public static SignWord Word(Sign sign)
        {
            if (sign == null) return SignWord.None;
            var view = sign.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            // With no view or synced object, the default text alone decides.
            string text = zdo != null ? zdo.GetString(ZDOVars.s_text, sign.m_defaultText) : sign.m_defaultText;
            if (text == null) return SignWord.None;
            // Trimming lets " Tee " still count as Tee.
            text = text.Trim();
            if (string.Equals(text, "course", StringComparison.OrdinalIgnoreCase)) return SignWord.Course;
            if (string.Equals(text, "tee", StringComparison.OrdinalIgnoreCase)) return SignWord.Tee;
            return SignWord.None;
        }
    }
}
