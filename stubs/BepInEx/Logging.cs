// Stand-in for BepInEx's logging (the real mod loader can't be had here): lines go to the console.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        // Raised after each line is written (level, source, text); hosts and tests may listen.
        public static event Action<LogLevel, string, string> LogWritten;

        internal static void Write(LogLevel level, string source, object data)
        {
            string text = data?.ToString() ?? "null";
            Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + source + "] " + text);
            LogWritten?.Invoke(level, source, text);
        }
    }
}
