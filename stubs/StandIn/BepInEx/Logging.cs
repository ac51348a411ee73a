// Stand-in for BepInEx's logging (ManualLogSource): plain, written from what the mod calls; not the real library.
namespace BepInEx.Logging
{
    /// <summary>A named log source; every line goes to StandIn.Out as "[log] [Level  :Source] text".</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogDebug(object data) { Write("Debug", data); }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogMessage(object data) { Write("Message", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        public void LogFatal(object data) { Write("Fatal", data); }

        private void Write(string level, object data)
        {
            StandIn.Out.Line("log", "[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
