// Stand-in for the game's network views, scene and object database: plain, written from what the mod calls; not the real game.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Gives a GameObject its ZDO: made on Awake (unless prefabs are being built), owned by this session.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>Set while prefabs are built, so they get no ZDO.</summary>
    public static bool m_forceDisableInit;
    /// <summary>Set by a link before it instantiates an object that already has a ZDO (from a peer).</summary>
    public static ZDO m_initZDO;

    public bool m_persistent = true;
    private ZDO m_zdo;
    /// <summary>Set while this view holds its body still (kinematic) because another peer moves it.</summary>
    private bool m_held;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public bool HasOwner() { return m_zdo != null && m_zdo.HasOwner(); }
    public void ClaimOwnership() { if (m_zdo != null && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public string GetPrefabName() { return Utils.GetPrefabName(gameObject); }

    /// <summary>Drops the ZDO (the scene's Destroy calls it before destroying the object).</summary>
    internal void ResetZDO() { m_zdo = null; }

    /// <summary>Keeps pose and ZDO together: the owner writes the pose, others follow it, their body held still.</summary>
    internal void Sync()
    {
        if (m_zdo == null) return;
        Rigidbody body = GetComponent<Rigidbody>();
        bool follow = !m_zdo.IsOwner();
        if (body != null && follow != m_held && (m_held || !body.isKinematic))
        {
            m_held = follow;
            body.isKinematic = follow;
        }
        if (m_zdo.IsOwner())
        {
            m_zdo.SetPosition(transform.position);
            m_zdo.SetRotation(transform.rotation);
        }
        else
        {
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
    }
}

/// <summary>The networked scene: prefabs by name and the live object of each ZDO. Create on a GameObject
/// (AddComponent&lt;ZNetScene&gt;) after ZNet; Awake sets instance and builds the prefabs.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject go in StandInPrefabs.All())
        {
            m_prefabs.Add(go);
            m_namedPrefabs[go.name.GetStableHashCode()] = go;
        }
        // Views made before the scene (the player, for one) are taken in.
        foreach (ZNetView v in StandIn.Engine.Live<ZNetView>())
            if (v.GetZDO() != null) m_instances[v.GetZDO()] = v;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null; }

    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out ZNetView v) && v == view) m_instances.Remove(zdo); }

    public ZNetView FindInstance(ZDO zdo) { return zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) ? v : null; }
    public GameObject FindInstance(ZDOID id)
    {
        ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView v = FindInstance(z);
        return v != null ? v.gameObject : null;
    }

    /// <summary>Destroys a networked object and, when this session owns it, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>For the link: the live object of a ZDO that arrived from a peer, made from its prefab.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        // Another peer's character comes in as a Player.
        if (prefab == null) return zdo.GetPrefab() == "Player".GetStableHashCode() ? Player.SpawnRemote(zdo).gameObject : null;
        ZNetView.m_initZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }

    /// <summary>Called when a ZDO goes away (destroyed here or by its owner elsewhere): its object goes too.</summary>
    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView v)) return;
        m_instances.Remove(zdo);
        if (v != null) { v.ResetZDO(); UnityEngine.Object.Destroy(v.gameObject); }
    }

    public bool IsAreaReady(Vector3 point) { return true; }

    private void LateUpdate()
    {
        foreach (var kv in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
            if (kv.Value != null) kv.Value.Sync();
    }
}

/// <summary>The item prefabs by name. Create on a GameObject (AddComponent&lt;ObjectDB&gt;); Awake sets instance.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject go in StandInPrefabs.All())
            if (go.GetComponent<ItemDrop>() != null)
            {
                m_items.Add(go);
                m_itemByHash[go.name.GetStableHashCode()] = go;
            }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) { return name == null ? null : GetItemPrefab(name.GetStableHashCode()); }
    public GameObject GetItemPrefab(int hash) { return m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null; }

    /// <summary>The item prefab whose shown name is this.</summary>
    public GameObject GetItemByName(string name)
    {
        foreach (GameObject go in m_items)
            if (go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == name) return go;
        return null;
    }
}

public static class Utils
{
    /// <summary>The prefab name of an object: its name without the "(Clone)" Instantiate adds.</summary>
    public static string GetPrefabName(GameObject go) { return go == null ? "" : GetPrefabName(go.name); }

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
}
