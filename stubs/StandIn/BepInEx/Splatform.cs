// Stand-in for the game's platform library (Splatform): plain, written from what the mod calls; not the real library.
using System;

namespace Splatform
{
    /// <summary>A platform user id; equal by value.</summary>
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public string m_userID;

        public PlatformUserID(string userID) { m_userID = userID; }

        public bool Equals(PlatformUserID other) { return (m_userID ?? "") == (other.m_userID ?? ""); }
        public override bool Equals(object obj) { return obj is PlatformUserID other && Equals(other); }
        public override int GetHashCode() { return (m_userID ?? "").GetHashCode(); }
        public static bool operator ==(PlatformUserID a, PlatformUserID b) { return a.Equals(b); }
        public static bool operator !=(PlatformUserID a, PlatformUserID b) { return !a.Equals(b); }
        public override string ToString() { return m_userID ?? ""; }
    }

    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
    }

    public interface IDistributionPlatform
    {
        IUser LocalUser { get; }
    }

    /// <summary>The platform in use. The host may replace it; the default has a local user with the id "local".</summary>
    public static class PlatformManager
    {
        public static IDistributionPlatform DistributionPlatform { get; set; } = new PlainPlatform("local");
    }

    /// <summary>A plain platform whose local user has the given id.</summary>
    public sealed class PlainPlatform : IDistributionPlatform, IUser
    {
        public PlainPlatform(string userID) { PlatformUserID = new PlatformUserID(userID); }

        public PlatformUserID PlatformUserID { get; }
        public IUser LocalUser { get { return this; } }
    }
}
