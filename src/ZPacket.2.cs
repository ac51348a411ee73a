using ShieldGolf.Core;

namespace ShieldGolf;

/// <summary>
/// Valheim's own ZPackage behind the Core packet writer and reader interfaces, so the Core messages read and write it.
/// </summary>
public sealed class ZPacket : IPacketWriter, IPacketReader
{
    public readonly ZPackage Pkg;
    public ZPacket() => Pkg = new ZPackage();
    public ZPacket(ZPackage pkg) => Pkg = pkg;

    public void Int(int v) => Pkg.Write(v);
    public void Long(long v) => Pkg.Write(v);
    public void Float(float v) => Pkg.Write(v);
    public void Bool(bool v) => Pkg.Write(v);
    /// <summary>
    /// A null string is written as empty, so a reader always gets a string.
    /// </summary>
    public void String(string s) => Pkg.Write(s ?? "");

    int IPacketReader.Int() => Pkg.ReadInt();
    long IPacketReader.Long() => Pkg.ReadLong();
    float IPacketReader.Float() => Pkg.ReadSingle();
    bool IPacketReader.Bool() => Pkg.ReadBool();
    string IPacketReader.String() => Pkg.ReadString();
}
