// Stand-in for BepInEx 5's BepInEx.Logging.Logger and its listeners: every line goes to the console and is
// appended to BepInEx/LogOutput.log (started fresh once per process, like one game launch); a test can add
// its own ILogListener to Listeners to capture lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Logging
{
    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>
        {
            new ConsoleLogListener(),
            new DiskLogListener(),
        };

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            ILogListener[] listeners;
            lock (Listeners) listeners = Listeners.ToArray();
            foreach (var listener in listeners) listener.LogEvent(sender, args);
        }
    }

    internal sealed class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }

    /// <summary>Writes BepInEx/LogOutput.log under the current Paths.BepInExRootPath.</summary>
    internal sealed class DiskLogListener : ILogListener
    {
        private readonly HashSet<string> _started = new HashSet<string>();

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            lock (_started)
            {
                if (_started.Add(path))
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    File.WriteAllText(path, string.Empty);
                }
                File.AppendAllText(path, eventArgs + Environment.NewLine);
            }
        }

        public void Dispose() { }
    }
}
