// Stand-in for the game's prefabs: a small table of items and building pieces made in code as plain GameObjects
// (no art: sizes, costs and item data only); written from what the mod names; not the real game's content.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>Builds the prefabs once, under an inactive root (so they never wake up or get a ZDO), and lists them.
/// ZNetScene and ObjectDB take them from here.</summary>
public static class StandInPrefabs
{
    private static GameObject s_root;
    private static readonly List<GameObject> s_all = new List<GameObject>();

    private struct ItemRow
    {
        public string Prefab, Name;
        public ItemDrop.ItemData.ItemType Type;
        public float Weight, Size, Block, Durability;
        public int Stack, Quality;
    }

    // Shields: the ones the class table names. Size is the diameter in metres.
    private static readonly ItemRow[] Items =
    {
        Shield("ShieldWood", "Shield wood", 4f, 0.70f, 10f, 200f),
        Shield("ShieldBanded", "Shield banded", 6f, 0.70f, 20f, 250f),
        Shield("ShieldBronzeBuckler", "Shield bronze buckler", 3f, 0.50f, 16f, 200f),
        Shield("ShieldIronBuckler", "Shield iron buckler", 3.5f, 0.50f, 28f, 200f),
        Shield("ShieldCarapaceBuckler", "Shield carapace buckler", 3f, 0.50f, 56f, 200f),
        Shield("ShieldGoldBuckler", "Shield gold buckler", 3f, 0.50f, 60f, 200f),
        Shield("ShieldSilver", "Shield silver", 7f, 0.75f, 52f, 300f),
        Shield("ShieldBlackmetal", "Shield blackmetal", 8f, 0.75f, 72f, 350f),
        Shield("ShieldFlametal", "Shield flametal", 8f, 0.80f, 90f, 400f),
        Shield("ShieldGold", "Shield gold", 7f, 0.75f, 80f, 300f),
        Shield("ShieldRoots", "Shield roots", 5f, 0.273f, 40f, 250f),
        new ItemRow { Prefab = "Wood", Name = "Wood", Type = ItemDrop.ItemData.ItemType.Material, Weight = 2f, Size = 0.5f, Stack = 50, Quality = 1 },
        new ItemRow { Prefab = "RoundLog", Name = "Round log", Type = ItemDrop.ItemData.ItemType.Material, Weight = 2f, Size = 0.5f, Stack = 50, Quality = 1 },
        new ItemRow { Prefab = "FineWood", Name = "Fine wood", Type = ItemDrop.ItemData.ItemType.Material, Weight = 2f, Size = 0.5f, Stack = 50, Quality = 1 },
        new ItemRow { Prefab = "Iron", Name = "Iron", Type = ItemDrop.ItemData.ItemType.Material, Weight = 1f, Size = 0.3f, Stack = 30, Quality = 1 },
        new ItemRow { Prefab = "Stone", Name = "Stone", Type = ItemDrop.ItemData.ItemType.Material, Weight = 2f, Size = 0.3f, Stack = 50, Quality = 1 },
        new ItemRow { Prefab = "Bow", Name = "Bow", Type = ItemDrop.ItemData.ItemType.Bow, Weight = 1f, Size = 1f, Stack = 1, Quality = 4, Durability = 100f },
        new ItemRow { Prefab = "Hammer", Name = "Hammer", Type = ItemDrop.ItemData.ItemType.Tool, Weight = 2f, Size = 0.5f, Stack = 1, Quality = 1, Durability = 100f },
    };

    private static ItemRow Shield(string prefab, string name, float weight, float size, float block, float durability)
    {
        return new ItemRow { Prefab = prefab, Name = name, Type = ItemDrop.ItemData.ItemType.Shield, Weight = weight, Size = size, Block = block, Durability = durability, Stack = 1, Quality = 4 };
    }

    private struct PieceRow
    {
        public string Prefab, Name;
        public Vector3 Size, Center;
        /// <summary>Degrees the collider leans about X (a slanted log), 0 for an upright box.</summary>
        public float Lean;
        public string Cost;
        public bool Roof, Sign;
        /// <summary>The pivot at the bottom of the box (poles and walls stand on it), else at its centre.</summary>
        public bool Base;
    }

    // Building pieces: the ones the basket designs, the test run and the hammer name. Cost is "Item:n,Item:n".
    private static readonly PieceRow[] Pieces =
    {
        new PieceRow { Prefab = "wood_pole_log_4", Name = "Log pole 4m", Size = new Vector3(0.35f, 4f, 0.35f), Base = true, Cost = "RoundLog:2" },
        new PieceRow { Prefab = "wood_pole_log", Name = "Log pole 2m", Size = new Vector3(0.35f, 2f, 0.35f), Base = true, Cost = "RoundLog:1" },
        new PieceRow { Prefab = "wood_pole2", Name = "Wood pole 2m", Size = new Vector3(0.2f, 2f, 0.2f), Base = true, Cost = "Wood:2" },
        new PieceRow { Prefab = "woodiron_pole", Name = "Wood iron pole", Size = new Vector3(0.2f, 2f, 0.2f), Base = true, Cost = "Wood:1,Iron:1" },
        new PieceRow { Prefab = "wood_beam_1", Name = "Wood beam 1m", Size = new Vector3(1f, 0.2f, 0.2f), Cost = "Wood:1" },
        new PieceRow { Prefab = "wood_beam", Name = "Wood beam 2m", Size = new Vector3(2f, 0.2f, 0.2f), Cost = "Wood:2" },
        new PieceRow { Prefab = "woodiron_beam", Name = "Wood iron beam", Size = new Vector3(2f, 0.2f, 0.2f), Cost = "Wood:2,Iron:1" },
        new PieceRow { Prefab = "wood_log_67", Name = "Slanted log", Size = new Vector3(0.3f, 2.2f, 0.3f), Lean = 23f, Cost = "RoundLog:1" },
        new PieceRow { Prefab = "wood_floor_1x1", Name = "Wood floor 1x1", Size = new Vector3(1f, 0.1f, 1f), Cost = "Wood:1" },
        new PieceRow { Prefab = "iron_floor_2x2", Name = "Iron floor 2x2", Size = new Vector3(2f, 0.1f, 2f), Cost = "Iron:4" },
        new PieceRow { Prefab = "wood_wall_half", Name = "Wood wall half", Size = new Vector3(2f, 1f, 0.2f), Base = true, Cost = "Wood:2" },
        new PieceRow { Prefab = "wood_wall_log_4x0.5", Name = "Log wall 4x0.5", Size = new Vector3(4f, 0.5f, 0.3f), Base = true, Cost = "RoundLog:2" },
        new PieceRow { Prefab = "wood_roof_icorner", Name = "Wood roof inner corner", Roof = true, Cost = "Wood:2" },
        new PieceRow { Prefab = "stone_wall_4x2", Name = "Stone wall 4x2", Size = new Vector3(4f, 2f, 1f), Base = true, Cost = "Stone:6" },
        new PieceRow { Prefab = "sign", Name = "Sign", Size = new Vector3(1f, 0.5f, 0.1f), Center = new Vector3(0f, 0.25f, 0f), Sign = true, Cost = "Wood:1" },
    };

    /// <summary>Every prefab, built on first use (and again after the world was reset).</summary>
    public static List<GameObject> All()
    {
        if (s_root != null) return s_all;
        s_all.Clear();
        s_root = new GameObject("_standin_prefabs");
        s_root.SetActive(false);
        Object.DontDestroyOnLoad(s_root);
        bool was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try
        {
            var items = new Dictionary<string, ItemDrop>();
            foreach (ItemRow row in Items) items[row.Prefab] = MakeItem(row);
            var pieces = new List<GameObject>();
            foreach (PieceRow row in Pieces) pieces.Add(MakePiece(row, items));
            PieceTable table = items["Hammer"].gameObject.AddComponent<PieceTable>();
            table.m_pieces.AddRange(pieces);
            items["Hammer"].m_itemData.m_shared.m_buildPieces = table;
        }
        finally { ZNetView.m_forceDisableInit = was; }
        return s_all;
    }

    private static GameObject New(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        s_all.Add(go);
        return go;
    }

    private static ItemDrop MakeItem(ItemRow row)
    {
        GameObject go = New(row.Prefab);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        model.layer = go.layer;
        bool flat = row.Type == ItemDrop.ItemData.ItemType.Shield;
        Vector3 size = flat ? new Vector3(row.Size, 0.04f, row.Size) : Vector3.one * row.Size;
        // The model is an empty mesh that carries only bounds, with a box collider of the same
        // size, where the game's prefabs have real meshes and colliders.
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = row.Prefab, bounds = new Bounds(Vector3.zero, size) };
        model.AddComponent<MeshRenderer>();
        BoxCollider col = model.AddComponent<BoxCollider>();
        col.size = size;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = row.Name;
        s.m_itemType = row.Type;
        s.m_weight = row.Weight;
        s.m_maxStackSize = row.Stack;
        s.m_maxQuality = row.Quality;
        s.m_useDurability = row.Durability > 0f;
        s.m_maxDurability = row.Durability > 0f ? row.Durability : 100f;
        s.m_durabilityPerLevel = row.Durability * 0.25f;
        s.m_blockPower = row.Block;
        s.m_blockPowerPerLevel = row.Block * 0.2f;
        s.m_skillType = flat ? Skills.SkillType.Blocking : row.Type == ItemDrop.ItemData.ItemType.Bow ? Skills.SkillType.Bows : Skills.SkillType.None;
        drop.m_itemData.m_durability = s.m_maxDurability;
        drop.m_itemData.m_dropPrefab = go;
        return drop;
    }

    private static GameObject MakePiece(PieceRow row, Dictionary<string, ItemDrop> items)
    {
        GameObject go = New(row.Prefab);
        int layer = LayerMask.NameToLayer("piece");
        go.layer = layer;
        go.AddComponent<ZNetView>();
        if (row.Roof) MakeRoof(go, layer);
        else
        {
            GameObject holder = go;
            if (row.Lean != 0f)
            {
                holder = new GameObject("collider");
                holder.layer = layer;
                holder.transform.SetParent(go.transform, false);
                holder.transform.localRotation = Quaternion.Euler(row.Lean, 0f, 0f);
            }
            BoxCollider col = holder.AddComponent<BoxCollider>();
            col.size = row.Size;
            col.center = row.Base ? new Vector3(0f, row.Size.y / 2f, 0f) : row.Center;
        }
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = row.Name;
        // Every piece gets the same category and usage in this stub, while the game gives its
        // pieces categories by kind.
        piece.m_category = Piece.PieceCategory.BuildingWorkbench;
        piece.m_usage = Piece.UsageTagFlags.Building;
        var reqs = new List<Piece.Requirement>();
        foreach (string part in row.Cost.Split(','))
        {
            string[] kv = part.Split(':');
            reqs.Add(new Piece.Requirement { m_resItem = items[kv[0]], m_amount = int.Parse(kv[1]), m_recover = true });
        }
        piece.m_resources = reqs.ToArray();
        // WearNTear keeps its default fields here, so stone and iron pieces lack the material and
        // health the game gives them.
        go.AddComponent<WearNTear>();
        if (row.Sign)
        {
            var face = new GameObject("text");
            face.transform.SetParent(go.transform, false);
            face.transform.localPosition = new Vector3(0f, 0.25f, -0.06f);
            // The face is a world-space canvas, so the program prints what it reads.
            face.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            Sign sign = go.AddComponent<Sign>();
            sign.m_textWidget = face.AddComponent<TextMeshProUGUI>();
            sign.m_textWidget.fontSharedMaterial = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "sign font" };
            sign.m_defaultText = "";
        }
        return go;
    }

    /// <summary>A sloped roof, 2 m square, rising 1 m from its low edge (-z) to its high edge (+z), with a snap point at each corner.</summary>
    private static void MakeRoof(GameObject go, int layer)
    {
        var slab = new GameObject("collider");
        slab.layer = layer;
        slab.transform.SetParent(go.transform, false);
        slab.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        slab.transform.localRotation = Quaternion.Euler(-Mathf.Atan2(1f, 2f) * Mathf.Rad2Deg, 0f, 0f);
        BoxCollider col = slab.AddComponent<BoxCollider>();
        col.size = new Vector3(2f, 0.1f, Mathf.Sqrt(5f));
        Vector3[] corners = { new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(-1f, 1f, 1f), new Vector3(1f, 1f, 1f) };
        for (int i = 0; i < corners.Length; i++)
        {
            var snap = new GameObject("$hud_snappoint_" + i);
            snap.tag = "snappoint";
            snap.transform.SetParent(go.transform, false);
            snap.transform.localPosition = corners[i];
        }
    }
}
