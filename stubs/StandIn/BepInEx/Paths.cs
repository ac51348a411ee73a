// Stand-in for BepInEx's Paths: plain, written from what the mod calls; not the real library.
using System.IO;

namespace BepInEx
{
    /// <summary>Folders of the loader. The host picks the root with SetRoot; the default root is the current folder.</summary>
    public static class Paths
    {
        static Paths() { SetRoot(Directory.GetCurrentDirectory()); }

        /// <summary>Lays out root/BepInEx, root/BepInEx/config and root/BepInEx/plugins.</summary>
        public static void SetRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }

        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; set; }
        public static string PluginPath { get; private set; }
    }
}
