// Stand-in for BepInEx.Logging: log sources that write to the console as "[Level: Source] text".
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        private void Log(string level, object data) => Console.Out.WriteLine("[" + level + ": " + SourceName + "] " + data);

        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}
