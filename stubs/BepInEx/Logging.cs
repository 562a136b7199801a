// Stand-in for the BepInEx plugin loader's log sources: each line goes to the console.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>
        /// Prints to the console; BepInEx instead raises LogEvent for its listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogMessage(object data) => Log(LogLevel.Message, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
