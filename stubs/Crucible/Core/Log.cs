// Stand-in for Crucible's log wrapper over a BepInEx log source.
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class CyribexLog
    {
        private readonly ManualLogSource source;
        private readonly string prefix;

        private CyribexLog(ManualLogSource source, string name)
        {
            this.source = source;
            // The source already carries the plug-in's name; another name is put before each line.
            prefix = string.IsNullOrEmpty(name) || name == source.SourceName ? "" : name + ": ";
        }

        public static CyribexLog For(ManualLogSource source, string name) =>
            new CyribexLog(source ?? new ManualLogSource(name ?? "Crucible"), name);

        public void Info(string message) => source.LogInfo(prefix + message);
        public void Warning(string message) => source.LogWarning(prefix + message);
        public void Error(string message) => source.LogError(prefix + message);
        public void Verbose(string message) => source.LogDebug(prefix + message);
    }
}
