// Stand-in for BepInEx 5 (the mod loader), a small working replacement: log sources writing
// "[Level:Source] message" to the console and to BepInEx/LogOutput.log.
using System;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        private static readonly object gate = new object();
        private static StreamWriter file;
        private static bool fileUnavailable;
        internal static readonly ManualLogSource Core = CreateLogSource("BepInEx");

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        /// <summary>LogOutput.log is started afresh at the first message of the process and flushed per line.</summary>
        internal static void Write(LogLevel level, string source, object message)
        {
            // Level and source are written unpadded, while BepInEx's log lines pad both to fixed
            // widths.
            string line = "[" + level + ":" + source + "] " + message;
            lock (gate)
            {
                Console.WriteLine(line);
                if (file == null && !fileUnavailable && Paths.BepInExRootPath != null)
                {
                    try
                    {
                        Directory.CreateDirectory(Paths.BepInExRootPath);
                        var stream = new FileStream(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                        file = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        fileUnavailable = true;
                        Console.WriteLine("[Warning:BepInEx] LogOutput.log unavailable: " + e.Message);
                    }
                }
                file?.WriteLine(line);
            }
        }
    }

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
}
