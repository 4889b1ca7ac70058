// Stand-in for the mod loader (BepInEx.Logging): named log sources writing to standard output.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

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

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
