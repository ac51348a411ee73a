// Stand-in for the game's small helpers (hits, effects, version, talk types, localization): plain, written from what the mod calls; not the real game.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>One hit: damage, where, and who.</summary>
public class HitData
{
    /// <summary>
    /// Damage is one float in this stub, so GetTotalDamage returns it as is; in the game it is
    /// split by damage type and summed.
    /// </summary>
    public float m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() { return m_damage; }

    public void SetAttacker(Character attacker)
    {
        ZNetView v = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = v != null && v.IsValid() ? v.GetZDO().m_uid : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}

/// <summary>Effects made at a point: each enabled prefab is instantiated there.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        foreach (var e in m_effectPrefabs) if (e != null && e.m_enabled && e.m_prefab != null) return true;
        return false;
    }

    /// <summary>
    /// This stub ignores scale and variant, which the game's Create uses to size what it makes and
    /// to pick effect entries by variant.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class Version
{
    /// <summary>The game version this stand-in reports; the host may change it.</summary>
    public static string s_versionString = "1.0.21";

    /// <summary>
    /// The flag is ignored in this stub, so the string never carries the hash that the game adds
    /// when the flag is true.
    /// </summary>
    public static string GetVersionString(bool includeMercurialHash = false) { return s_versionString; }
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout }
}

/// <summary>Text lookup: $keys are replaced from a small table, others are left as they are.</summary>
public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E",
        ["KEY_AltPlace"] = "Shift",
        ["piece_use"] = "Use",
        ["piece_sign_input"] = "Write",
        ["msg_invalidplacement"] = "Invalid placement",
        ["msg_nobuildzone"] = "No building here",
        ["msg_privatezone"] = "Private area",
        ["msg_missingrequirement"] = "Missing requirement",
        ["msg_noroom"] = "No room",
        ["msg_added"] = "Added",
    };

    public static Localization instance { get { return s_instance ?? (s_instance = new Localization()); } }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '$')
            {
                int j = i + 1;
                while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
                string key = text.Substring(i + 1, j - i - 1);
                sb.Append(m_words.TryGetValue(key, out string w) ? w : key);
                i = j;
            }
            else sb.Append(text[i++]);
        }
        return sb.ToString();
    }

    public void AddWord(string key, string value) { m_words[key] = value; }
}
