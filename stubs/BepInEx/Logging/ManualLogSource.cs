// Stand-in for BepInEx 5's log sources (BepInEx.Logging: LogLevel, ILogSource, ManualLogSource, LogEventArgs):
// each line logged goes to every listener in Logger.Listeners.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        /// <summary>The line as written to the console and the log file, e.g. "[Info   :My Plugin] Hello".</summary>
        public override string ToString() => "[" + Level.ToString().PadRight(7) + ":" + Source.SourceName + "] " + Data;
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            Logger.Dispatch(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void Dispose() { }
    }
}
