// Stand-in for BepInEx's logging (BepInEx.Logging): a named source whose lines go to standard output, as BepInEx's
// console shows them.
using System;

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Raised for every line (level, source, text), so the host and tests can read the log.</summary>
        public static event Action<string, string, string> LogWritten;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
            LogWritten?.Invoke(level, SourceName, data?.ToString());
        }
    }
}
