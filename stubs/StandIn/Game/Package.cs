// Stand-in for the game's network package, object id and string hash: plain, written from what the mod calls; not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>A byte buffer written and read in order: numbers little-endian, strings length-prefixed UTF-8.</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        if (data != null) m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int v) { m_writer.Write(v); }
    public void Write(uint v) { m_writer.Write(v); }
    public void Write(long v) { m_writer.Write(v); }
    public void Write(float v) { m_writer.Write(v); }
    public void Write(double v) { m_writer.Write(v); }
    public void Write(bool v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v ?? ""); }
    public void Write(byte[] v) { v = v ?? new byte[0]; m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage pkg) { Write(pkg == null ? new byte[0] : pkg.GetArray()); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { int n = m_reader.ReadInt32(); return m_reader.ReadBytes(n); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public Vector3 ReadVector3() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(); return new Vector3(x, y, z); }
    public Quaternion ReadQuaternion() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(), w = ReadSingle(); return new Quaternion(x, y, z, w); }
    public ZDOID ReadZDOID() { long u = ReadLong(); uint i = ReadUInt(); return new ZDOID(u, i); }

    public int GetPos() { return (int)m_stream.Position; }
    public void SetPos(int pos) { m_stream.Position = pos; }
    public int Size() { return (int)m_stream.Length; }
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }

    // --- plumbing: RPC parameters by their declared types, as a transport carries them ---

    /// <summary>Writes one RPC argument by its runtime type.</summary>
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            case UserInfo v: v.Serialize(this); break;
            case null: throw new ArgumentNullException("o", "an RPC argument is null");
            default: throw new NotSupportedException("RPC argument of type " + o.GetType().Name);
        }
    }

    /// <summary>Reads one RPC argument of the given declared type.</summary>
    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(UserInfo)) { var u = new UserInfo(); u.Deserialize(this); return u; }
        throw new NotSupportedException("RPC parameter of type " + t.Name);
    }
}

/// <summary>An object's network id: the creating session and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; set; }
    public uint ID { get; set; }

    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ((int)ID * 397); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class StringExtensionMethods
{
    /// <summary>A deterministic 32-bit hash of the text (FNV-1a over its UTF-16 code units): the same on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        // The game's GetStableHashCode uses a different algorithm, so hashes from this stub differ
        // from the game's for the same text and cannot be compared with its values.
        unchecked
        {
            uint h = 2166136261u;
            foreach (char c in str ?? "")
            {
                h = (h ^ (byte)c) * 16777619u;
                h = (h ^ (byte)(c >> 8)) * 16777619u;
            }
            return (int)h;
        }
    }
}
