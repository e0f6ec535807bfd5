// Stand-in for BepInEx 5's logging (BepInEx.Logging): log sources that print and feed listeners.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    Warning = 4,
    Info = 16,
}

public interface ILogListener
{
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ManualLogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }

    public object Data { get; }
    public LogLevel Level { get; }
    public ManualLogSource Source { get; }

    /// <summary>The console line, e.g. <c>[Info   :SBGArsenal] text</c>.</summary>
    public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
}

public class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    private void Log(LogLevel level, object data)
    {
        var args = new LogEventArgs(data, level, this);
        Console.WriteLine(args.ToString());
        // A copy, so a listener may add or remove listeners while being told.
        foreach (var listener in Logger.Listeners.ToArray())
        {
            listener.LogEvent(this, args);
        }
    }

    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
}

public static class Logger
{
    /// <summary>Every listener here receives each message of every source.</summary>
    public static List<ILogListener> Listeners { get; } = new();
}
