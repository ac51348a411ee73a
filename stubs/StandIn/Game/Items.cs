// Stand-in for the game's items (ItemDrop, its item data, Inventory): plain, written from what the mod calls; not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>An item lying in the world, and the item data it carries.</summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, TwoHandedWeapon, Torch, Misc, Utility, Tool }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public PieceTable m_buildPieces;
            public EffectList m_holdStartEffect = new EffectList();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        /// <summary>A copy sharing the same shared data.</summary>
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }

        public float GetMaxDurability() { return GetMaxDurability(m_quality); }
        public float GetMaxDurability(int quality) { return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel; }
        public float GetWeight() { return m_shared.m_weight * m_stack; }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.Bow: case ItemType.Shield:
                case ItemType.Tool: case ItemType.Torch: case ItemType.Helmet: case ItemType.Chest: case ItemType.Legs: case ItemType.Utility:
                    return true;
                default:
                    return false;
            }
        }

        public override string ToString() { return m_shared.m_name + (m_stack > 1 ? " x" + m_stack : ""); }
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    private ZNetView m_nview;
    private float m_spawnTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        if (m_itemData == null) return;
        // Items of one prefab share one SharedData, as in the game, and drop as that prefab (not as this copy).
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null)
        {
            m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            m_itemData.m_dropPrefab = prefab;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Load();
    }

    /// <summary>The drop is not taken by walking past it in its first second, nor for two seconds after a player drop.</summary>
    public bool CanAutoPickup() { return Time.time - m_spawnTime > 1f; }

    public void OnPlayerDrop() { m_spawnTime = Time.time + 1f; }

    /// <summary>Writes the item's state onto the drop's ZDO.</summary>
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_itemData == null) return;
        ZDO z = m_nview.GetZDO();
        z.Set(ZDOVars.s_durability, m_itemData.m_durability);
        z.Set(ZDOVars.s_stack, m_itemData.m_stack);
        z.Set(ZDOVars.s_quality, m_itemData.m_quality);
        z.Set(ZDOVars.s_crafterID, m_itemData.m_crafterID);
    }

    /// <summary>Reads the item's state from the drop's ZDO where it was saved.</summary>
    internal void Load()
    {
        if (m_nview == null || !m_nview.IsValid() || m_itemData == null) return;
        ZDO z = m_nview.GetZDO();
        m_itemData.m_durability = z.GetFloat(ZDOVars.s_durability, m_itemData.m_durability);
        m_itemData.m_stack = z.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = z.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_crafterID = z.GetLong(ZDOVars.s_crafterID, m_itemData.m_crafterID);
    }

    /// <summary>Puts a copy of the item into the world as a drop of its prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemByName(item.m_shared.m_name);
        if (prefab == null) throw new InvalidOperationException("no drop prefab for " + item.m_shared.m_name);
        GameObject go = Instantiate(prefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = prefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    /// <summary>A bare model of an item prefab (its "model" child, or an empty object) under a parent.</summary>
    public static GameObject MakeModel(GameObject prefab, Transform parent)
    {
        Transform model = prefab.transform.Find("model");
        GameObject go = model != null ? Instantiate(model.gameObject, parent) : new GameObject(prefab.name);
        if (model == null) go.transform.SetParent(parent, false);
        go.name = prefab.name;
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        return go;
    }
}

/// <summary>A grid position.</summary>
[Serializable]
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

/// <summary>A grid of item stacks.</summary>
public class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int NrOfItems() { return m_inventory.Count; }
    public bool ContainsItem(ItemDrop.ItemData item) { return item != null && m_inventory.Contains(item); }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var it in m_inventory) if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    private bool FindEmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = default;
        return false;
    }

    /// <summary>Adds this very item: onto stacks of the same name first, the rest into a free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (var it in m_inventory)
            {
                if (item.m_stack <= 0) break;
                if (it.m_shared.m_name != item.m_shared.m_name || it.m_quality != item.m_quality) continue;
                int room = it.m_shared.m_maxStackSize - it.m_stack;
                int move = Mathf.Min(room, item.m_stack);
                if (move <= 0) continue;
                it.m_stack += move;
                item.m_stack -= move;
            }
            if (item.m_stack <= 0) return true;
        }
        if (!FindEmptySlot(out Vector2i pos)) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    /// <summary>A new item of the named prefab: stack, quality, crafter; full durability.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool inCreative = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
        item.m_stack = Mathf.Clamp(stack, 1, item.m_shared.m_maxStackSize);
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_durability = item.GetMaxDurability();
        item.m_equipped = false;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        item.m_equipped = false;
        return true;
    }

    /// <summary>
    /// The worldLevelBased flag is ignored in this stub, so stacks of any world level are taken;
    /// the game's Inventory, with the flag set, also skips items whose world level is below the
    /// current one.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var it in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (it.m_shared.m_name != name || (itemQuality >= 0 && it.m_quality != itemQuality)) continue;
            int take = Mathf.Min(it.m_stack, amount);
            it.m_stack -= take;
            amount -= take;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
    }

    /// <summary>
    /// Likewise matchWorldLevel is ignored, so every stack of the name and quality counts; the
    /// game's version can leave out items below the current world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name && (quality < 0 || it.m_quality == quality)) n += it.m_stack;
        return n;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) { return CountItems(name) > 0; }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var it in m_inventory)
            if ((isPrefabName ? it.m_dropPrefab != null && it.m_dropPrefab.name == name : it.m_shared.m_name == name) && (quality < 0 || it.m_quality == quality)) return it;
        return null;
    }
}
