// Stand-in for the mod loader (BepInEx.Logging): named log sources writing to standard output.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }

    /// <summary>A named log source. Each call writes one line "[Level  :Source] message" to standard output.</summary>
    public class ManualLogSource
    {
        /// <summary>Raised with every line written, by any source (lets a host or test read the log).</summary>
        public static event Action<string> LineWritten;

        static readonly object Gate = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            lock (Gate) Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
