// Stand-in for BepInEx's logging (BepInEx.Logging): a named log source that writes
// "[Level:Source] text" lines to the console and raises ManualLogSource.Logged for the host and tests.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        // (level, source name, text) for every line logged by any source.
        public static event Action<LogLevel, string, string> Logged;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? string.Empty;
            System.Console.Out.WriteLine($"[{level}:{SourceName}] {text}");
            Logged?.Invoke(level, SourceName, text);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
