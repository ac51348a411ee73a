// Stand-in for the game's world: environment, terrain, zones, building pieces, signs, trees: plain, written from what the mod calls; not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;

/// <summary>Wind. Create on a GameObject (AddComponent&lt;EnvMan&gt;); Awake sets instance. Calm unless set.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    /// <summary>The world's wind: the angle (degrees from +z toward +x) and intensity 0-1.</summary>
    public float m_windAngle;
    public float m_windIntensity;
    private bool m_debugWind;
    private float m_debugAngle, m_debugIntensity;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Direction times intensity in xyz, intensity in w.</summary>
    public Vector4 GetWindForce()
    {
        float angle = m_debugWind ? m_debugAngle : m_windAngle;
        float intensity = m_debugWind ? m_debugIntensity : m_windIntensity;
        Vector3 dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
        return new Vector4(dir.x * intensity, dir.y * intensity, dir.z * intensity, intensity);
    }

    public Vector3 GetWindDir() { return Quaternion.Euler(0f, m_debugWind ? m_debugAngle : m_windAngle, 0f) * Vector3.forward; }
    public float GetWindIntensity() { return m_debugWind ? m_debugIntensity : m_windIntensity; }

    public void SetDebugWind(float angle, float intensity)
    {
        m_debugWind = true;
        m_debugAngle = angle;
        m_debugIntensity = Mathf.Clamp01(intensity);
    }

    public void ResetDebugWind() { m_debugWind = false; }
}

/// <summary>Terrain height from StandIn.World. Made by ZoneSystem.Awake (or `new WorldGenerator()`).</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public WorldGenerator() { instance = this; }
    public float GetHeight(float wx, float wy) { return StandIn.World.GroundHeight(wx, wy); }
}

public enum GlobalKeys { NoBuildCost }

/// <summary>Zones (all loaded), ground and solid heights, water level and the world's global keys.
/// Create on a GameObject (AddComponent&lt;ZoneSystem&gt;); Awake sets instance and makes WorldGenerator.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
        m_waterLevel = StandIn.World.WaterLevel;
        new WorldGenerator();
    }

    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() { m_waterLevel = StandIn.World.WaterLevel; }

    public bool GetGlobalKey(GlobalKeys key) { return m_globalKeys.Contains(key.ToString().ToLowerInvariant()); }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLowerInvariant()); }
    public void SetGlobalKey(GlobalKeys key) { m_globalKeys.Add(key.ToString().ToLowerInvariant()); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name.ToLowerInvariant()); }
    public void RemoveGlobalKey(GlobalKeys key) { m_globalKeys.Remove(key.ToString().ToLowerInvariant()); }
    public List<string> GetGlobalKeys() { return new List<string>(m_globalKeys); }

    public float GetGroundHeight(Vector3 p) { return StandIn.World.GroundHeight(p.x, p.z); }
    public bool GetGroundHeight(Vector3 p, out float height) { height = StandIn.World.GroundHeight(p.x, p.z); return true; }

    /// <summary>The top of whatever is solid at (x, z): ground or a collider on it, seen from heightMargin above p.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = StandIn.World.GroundHeight(p.x, p.z);
        Vector3 from = new Vector3(p.x, Mathf.Max(p.y, height) + heightMargin, p.z);
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, heightMargin * 2f + 1000f, mask) && hit.point.y > height)
            height = hit.point.y;
        return true;
    }

    /// <summary>
    /// Every position counts as loaded in this stub, unlike the game, which reports a zone as
    /// loaded only while its terrain is loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector3 p) { return true; }
}

public enum LiquidType { Water, Tar, All }

public class Floating : MonoBehaviour
{
    /// <summary>
    /// Ignores the position and waveFactor in this stub: water is one flat level everywhere and tar
    /// never occurs (a Tar query gets -10000). In the game, the level comes from the liquid volume
    /// at the point and moves with the waves.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1, LiquidType type = LiquidType.All)
    {
        return type == LiquidType.Tar ? -10000f : StandIn.World.WaterLevel;
    }
}

public class Location : MonoBehaviour
{
    /// <summary>
    /// Never reports a no-build location in this stub, whereas the game refuses building within the
    /// no-build radius of certain locations.
    /// </summary>
    public static bool IsInsideNoBuildLocation(Vector3 p) { return false; }
}

public class PrivateArea : MonoBehaviour
{
    /// <summary>
    /// Grants access everywhere and ignores every argument in this stub. The game denies access
    /// inside an active ward's radius when the player is not permitted there, and flashes that ward
    /// when flash is set.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0, bool flash = true, bool wardCheck = false) { return true; }
}

/// <summary>A building piece: its name, cost and creator.</summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, BuildingWorkbench }

    [Flags]
    public enum UsageTagFlags { None = 0, Building = 1 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public bool m_canBeRemoved = true;
    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    private void OnDestroy() { s_allPieces.Remove(this); }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius)
                pieces.Add(piece);
    }

    public void SetCreator(long uid, PlatformUserID platformUserId)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
            m_nview.GetZDO().Set(ZDOVars.s_author, platformUserId.m_userID ?? "");
        }
    }

    public long GetCreator() { return m_creator; }
    public bool IsPlacedByPlayer() { return m_creator != 0L; }

    /// <summary>Drops what building the piece cost (the recoverable part) as items where it stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources(HitData hitData = null)
    {
        Vector3 at = transform.position + Vector3.up * 0.5f;
        foreach (Requirement r in m_resources ?? new Requirement[0])
        {
            if (r.m_resItem == null || !r.m_recover || r.m_amount <= 0) continue;
            ItemDrop.ItemData item = r.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = r.m_resItem.gameObject;
            int left = r.m_amount;
            while (left > 0)
            {
                int n = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
                ItemDrop.DropItem(item, n, at, Quaternion.identity);
                left -= n;
            }
        }
    }
}

/// <summary>The pieces a building tool offers.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>A piece's structure: placed, damaged, broken.</summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 400f;
    private ZNetView m_nview;
    private bool m_placed;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void OnPlaced() { m_placed = true; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health); }
    public bool IsPlaced() { return m_placed; }
}

/// <summary>Something that asks the player for a line of text.</summary>
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>Something the player can use with the Use key.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

/// <summary>Something that shows a text under the crosshair.</summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

/// <summary>A sign: its text is kept on the ZDO and shown on its text widget; Use edits it.</summary>
public class Sign : MonoBehaviour, TextReceiver, Interactable, Hoverable
{
    public TextMeshProUGUI m_textWidget;
    public string m_name = "Sign";
    public string m_defaultText = "Sign";
    public int m_characterLimit = 50;
    private ZNetView m_nview;
    private string m_currentText;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        UpdateText();
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && GetText() != m_currentText) UpdateText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return "\"" + GetText() + "\"" + (Localization.instance != null ? Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use") : "");
    }

    public string GetHoverName() { return m_name; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (TextInput.instance == null) return false;
        TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;
    }

    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_text, text ?? "");
        UpdateText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateText()
    {
        m_currentText = GetText();
        if (m_textWidget != null) m_textWidget.text = m_currentText;
    }
}

public enum DestructibleType { None, Default, Tree }

/// <summary>Something that breaks when its health is spent.</summary>
public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 10f;

    public DestructibleType GetDestructibleType() { return m_destructibleType; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { Hurt(this, ref m_health, hit); }

    internal static void Hurt(MonoBehaviour target, ref float health, HitData hit)
    {
        if (hit == null) return;
        health -= hit.GetTotalDamage();
        if (health > 0f) return;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(target.gameObject);
        else UnityEngine.Object.Destroy(target.gameObject);
    }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { Destructible.Hurt(this, ref m_health, hit); }
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { Destructible.Hurt(this, ref m_health, hit); }
}
