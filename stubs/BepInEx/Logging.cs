// Stand-in for BepInEx.Logging: log sources print "[Level  :Source] message" lines to standard output.
namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        private static readonly object Gate = new();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object? data)
        {
            lock (Gate) Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }

        public void LogFatal(object? data) => Log(LogLevel.Fatal, data);
        public void LogError(object? data) => Log(LogLevel.Error, data);
        public void LogWarning(object? data) => Log(LogLevel.Warning, data);
        public void LogMessage(object? data) => Log(LogLevel.Message, data);
        public void LogInfo(object? data) => Log(LogLevel.Info, data);
        public void LogDebug(object? data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}
