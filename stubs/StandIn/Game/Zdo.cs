// Stand-in for the game's networked object data (ZDO), its manager and key names: plain, written from what the mod calls; not the real game.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>One networked object's data: typed values by key hash, pose, owner and prefab.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    private long m_owner;
    /// <summary>Raised by every change of owner, so a stale update from a former owner loses to the newer owner.</summary>
    public uint m_ownerRevision;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    /// <summary>Values by key hash; the value's own type is its kind (int, long, float, string, bool kept as int, Vector3, Quaternion, ZDOID, byte[]).</summary>
    internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    /// <summary>Raised on every change, so a link can tell what to send.</summary>
    public uint m_dataRevision;

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { m_prefab = prefab; m_dataRevision++; }

    public long GetOwner() { return m_owner; }
    public bool HasOwner() { return m_owner != 0L; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
    public void SetOwner(long uid) { m_owner = uid; m_ownerRevision++; m_dataRevision++; }

    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 p) { if (p != m_position) { m_position = p; m_dataRevision++; } }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion r) { if (r != m_rotation) { m_rotation = r; m_dataRevision++; } }

    private void Put(int hash, object v) { m_values[hash] = v; m_dataRevision++; }
    private T Get<T>(int hash, T defaultValue) { return m_values.TryGetValue(hash, out object o) && o is T t ? t : defaultValue; }

    public void Set(int hash, int v, bool okForNotOwner = false) { Put(hash, v); }
    public void Set(int hash, long v) { Put(hash, v); }
    public void Set(int hash, float v) { Put(hash, v); }
    public void Set(int hash, bool v) { Put(hash, v ? 1 : 0); }
    public void Set(int hash, string v) { Put(hash, v ?? ""); }
    public void Set(int hash, Vector3 v) { Put(hash, v); }
    public void Set(int hash, Quaternion v) { Put(hash, v); }
    public void Set(int hash, ZDOID v) { Put(hash, v); }
    public void Set(int hash, byte[] v) { Put(hash, v); }

    public void Set(string name, int v, bool okForNotOwner = false) { Set(name.GetStableHashCode(), v, okForNotOwner); }
    public void Set(string name, long v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, float v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, bool v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, string v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, Vector3 v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, Quaternion v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, ZDOID v) { Set(name.GetStableHashCode(), v); }

    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0) { return Get(hash, defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0) { return Get(hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return Get(hash, defaultValue ? 1 : 0) != 0; }
    public string GetString(int hash, string defaultValue = "") { return Get(hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Get(hash, defaultValue); }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { return Get(hash, defaultValue); }
    public ZDOID GetZDOID(int hash) { return Get(hash, ZDOID.None); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return Get(hash, defaultValue); }

    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) { return GetQuaternion(name.GetStableHashCode(), defaultValue); }
    public ZDOID GetZDOID(string name) { return GetZDOID(name.GetStableHashCode()); }

    // --- plumbing for a link: the whole object as a package ---

    private enum Kind : byte { Int, Long, Float, Str, Vec3, Quat, Id, Bytes }

    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_prefab); pkg.Write(m_owner); pkg.Write(m_ownerRevision); pkg.Write(m_position); pkg.Write(m_rotation);
        pkg.Write(m_values.Count);
        foreach (var kv in m_values)
        {
            pkg.Write(kv.Key);
            switch (kv.Value)
            {
                case int v: pkg.Write((int)Kind.Int); pkg.Write(v); break;
                case long v: pkg.Write((int)Kind.Long); pkg.Write(v); break;
                case float v: pkg.Write((int)Kind.Float); pkg.Write(v); break;
                case string v: pkg.Write((int)Kind.Str); pkg.Write(v); break;
                case Vector3 v: pkg.Write((int)Kind.Vec3); pkg.Write(v); break;
                case Quaternion v: pkg.Write((int)Kind.Quat); pkg.Write(v); break;
                case ZDOID v: pkg.Write((int)Kind.Id); pkg.Write(v); break;
                case byte[] v: pkg.Write((int)Kind.Bytes); pkg.Write(v); break;
            }
        }
    }

    /// <summary>The owner and its revision that Deserialize reads next, leaving the package where it was.</summary>
    public static void PeekOwner(ZPackage pkg, out long owner, out uint ownerRevision)
    {
        int at = pkg.GetPos();
        pkg.ReadInt(); owner = pkg.ReadLong(); ownerRevision = pkg.ReadUInt();
        pkg.SetPos(at);
    }

    /// <summary>Reads what Serialize wrote (the id first, as ZDOMan reads it to find the object).</summary>
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt(); m_owner = pkg.ReadLong(); m_ownerRevision = pkg.ReadUInt(); m_position = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion();
        m_values.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            int key = pkg.ReadInt();
            switch ((Kind)pkg.ReadInt())
            {
                case Kind.Int: m_values[key] = pkg.ReadInt(); break;
                case Kind.Long: m_values[key] = pkg.ReadLong(); break;
                case Kind.Float: m_values[key] = pkg.ReadSingle(); break;
                case Kind.Str: m_values[key] = pkg.ReadString(); break;
                case Kind.Vec3: m_values[key] = pkg.ReadVector3(); break;
                case Kind.Quat: m_values[key] = pkg.ReadQuaternion(); break;
                case Kind.Id: m_values[key] = pkg.ReadZDOID(); break;
                case Kind.Bytes: m_values[key] = pkg.ReadByteArray(); break;
            }
        }
        m_dataRevision++;
    }

    public override string ToString() { return "ZDO " + m_uid; }
}

/// <summary>Holds every ZDO of this session by id. Created by ZNet.Awake (or `new ZDOMan()`), which sets instance.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID = NewSessionID();

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    /// <summary>The ids of the ZDOs this session destroyed while it owned them, for a link to pass on.</summary>
    internal readonly List<ZDOID> m_destroyed = new List<ZDOID>();
    /// <summary>Every id destroyed here, so a late update from a peer does not bring it back.</summary>
    internal readonly HashSet<ZDOID> m_dead = new HashSet<ZDOID>();
    private uint m_nextUid = 1;

    public ZDOMan() { instance = this; }

    private static long NewSessionID()
    {
        var r = new System.Random();
        long id = 0;
        while (id == 0) id = ((long)r.Next(1, int.MaxValue) << 20) ^ r.Next();
        return id;
    }

    /// <summary>This process's peer id: owner of what it creates and sender of its routed RPCs.</summary>
    public static long GetSessionID() { return s_sessionID; }

    public ZDO GetZDO(ZDOID id) { return id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO z) ? z : null; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var z = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position) { m_prefab = prefabHash };
        z.SetOwner(s_sessionID);
        m_objectsByID[z.m_uid] = z;
        return z;
    }

    /// <summary>Adds (or returns) a ZDO with a given id, as a link does for objects that arrive from a peer.</summary>
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position)
    {
        if (m_objectsByID.TryGetValue(uid, out ZDO z)) return z;
        z = new ZDO(uid, position);
        m_objectsByID[uid] = z;
        return z;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        if (zdo.IsOwner()) m_destroyed.Add(zdo.m_uid);
        m_dead.Add(zdo.m_uid);
        m_objectsByID.Remove(zdo.m_uid);
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    public List<ZDO> GetAllZDOs() { return new List<ZDO>(m_objectsByID.Values); }
}

/// <summary>Key hashes of the values the game keeps on objects.</summary>
public static class ZDOVars
{
    public static readonly int s_bodyVelHash = "body_vel".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_author = "author".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_crafterID = "crafterID".GetStableHashCode();
}

/// <summary>Marks objects built with cheats (looked up by reflection by the mod).</summary>
public static class CheatUtils
{
    public const int CheatedRevision = 2;

    private static void SetCheated(ZDO zdo, bool cheated)
    {
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_cheated, cheated ? CheatedRevision : 0);
    }
}
