/*
 * Adapts the game's ZPackage to the core's packet writer and reader, so core messages serialize
 * straight into the package a routed RPC carries; reads must follow the order the writes used.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
    public sealed class ZPacket : IPacketWriter, IPacketReader
    {
        public readonly ZPackage Pkg;
        public ZPacket() { Pkg = new ZPackage(); }
        public ZPacket(ZPackage pkg) { Pkg = pkg; }

        public void Int(int v) { Pkg.Write(v); }
        public void Long(long v) { Pkg.Write(v); }
        public void Float(float v) { Pkg.Write(v); }
        public void Bool(bool v) { Pkg.Write(v); }
        /// <summary>
        /// A null string goes out as empty text.
        /// </summary>
        public void String(string s) { Pkg.Write(s ?? ""); }

        int IPacketReader.Int() { return Pkg.ReadInt(); }
        long IPacketReader.Long() { return Pkg.ReadLong(); }
        float IPacketReader.Float() { return Pkg.ReadSingle(); }
        bool IPacketReader.Bool() { return Pkg.ReadBool(); }
        string IPacketReader.String() { return Pkg.ReadString(); }
    }
}
