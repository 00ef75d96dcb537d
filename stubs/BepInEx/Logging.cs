// Stand-in for the mod loader's logging (BepInEx.Logging): lines go to the console and BepInEx/LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource : IDisposable { string SourceName { get; } event EventHandler<LogEventArgs> LogEvent; }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; } public LogLevel Level { get; } public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            // Every source here writes straight to the console and the log file, even one made
            // with new and never added to Sources. In BepInEx, output is heard only from sources
            // in Logger.Sources, through its log listeners.
            Logger.Write(e);
            LogEvent?.Invoke(this, e);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static class Logger
    {
        static readonly object gate = new();
        static StreamWriter file;
        static string filePath;
        public static List<ILogSource> Sources { get; } = new();
        static readonly ManualLogSource unity = new("Unity Log");
        // The engine's own log lines (already on the console) go into the log file too.
        static Logger() => UnityEngine.Application.logMessageReceived += (text, trace, type) => Write(new LogEventArgs(text, type switch
        {
            UnityEngine.LogType.Log => LogLevel.Info, UnityEngine.LogType.Warning => LogLevel.Warning, _ => LogLevel.Error,
        }, unity), false);
        public static ManualLogSource CreateLogSource(string sourceName) { var s = new ManualLogSource(sourceName); Sources.Add(s); return s; }
        internal static void Write(LogEventArgs e, bool console = true)
        {
            var line = e.ToString();
            lock (gate)
            {
                if (console && e.Level != LogLevel.Debug) Console.WriteLine(line);  // debug lines go to the file only
                try
                {
                    var path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                    if (path != filePath)
                    {
                        file?.Dispose();
                        Directory.CreateDirectory(Paths.BepInExRootPath);
                        file = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
                        filePath = path;
                    }
                    file.WriteLine(line);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
