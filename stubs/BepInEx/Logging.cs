// Stand-in for BepInEx's logging: a named log source that writes each line to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogInfo(object data) => Log("Info", data);

        // Console.Out is read on every line, so a host that redirects it sees the log.
        void Log(string level, object data) => Console.Out.WriteLine("[" + level.PadRight(7) + ":" + sourceName + "] " + data);
    }
}
