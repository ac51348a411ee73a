// Stand-in for BepInEx's plug-in base and attribute: plain, written from what the mod calls; not the real library.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// A plug-in's component. Config and Logger come from the static hooks NextConfig / NextLogger when the host set
    /// them before AddComponent (taken, then cleared, in the constructor); otherwise they are made on first use from
    /// the [BepInPlugin] attribute: Paths.ConfigPath/GUID.cfg and a log source named after the plug-in's Name.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public static ConfigFile NextConfig;
        public static ManualLogSource NextLogger;

        private ConfigFile _config;
        private ManualLogSource _logger;

        protected BaseUnityPlugin()
        {
            _config = NextConfig;
            _logger = NextLogger;
            NextConfig = null;
            NextLogger = null;
        }

        private BepInPlugin Attribute
        {
            get { return (BepInPlugin)System.Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)); }
        }

        public ConfigFile Config
        {
            get
            {
                if (_config == null)
                {
                    string guid = Attribute?.GUID ?? GetType().FullName;
                    _config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
                }
                return _config;
            }
        }

        protected ManualLogSource Logger
        {
            get { return _logger ??= new ManualLogSource(Attribute?.Name ?? GetType().Name); }
        }
    }
}
