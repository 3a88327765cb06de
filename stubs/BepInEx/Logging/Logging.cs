// Stand-in for the BepInEx mod loader: log sources and the listeners that receive every line.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three BepInEx levels exist here, with BepInEx's bit values; Fatal, Error, Message, None
    /// and All have no members in this stub.
    /// </summary>
    [Flags]
    public enum LogLevel { Warning = 4, Info = 16, Debug = 32 }

    public interface ILogSource { string SourceName { get; } }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }

        public override string ToString() => $"[{Level}:{Source?.SourceName}] {Data}";
    }

    public static class Logger
    {
        // Every line of every source goes to each of these; the host adds (and clears) them.
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        internal static void Send(ILogSource source, LogLevel level, object data)
        {
            ILogListener[] listeners;
            lock (Listeners) listeners = Listeners.ToArray();
            var args = new LogEventArgs(data, level, source);
            foreach (var listener in listeners) listener.LogEvent(source, args);
        }
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Send(this, level, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
