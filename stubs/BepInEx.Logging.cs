// Stand-in for BepInEx's logging (BepInEx.Logging), which can't be had here: every source's
// lines go to one event, where BepInEx would hand them to its console and file listeners.
namespace BepInEx.Logging;

using System;

public enum LogLevel { Warning = 4, Info = 16 }

public class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    // Every line logged by any source, as "[Info   : Source] text".
    public static event Action<LogLevel, string> Logged;

    public string SourceName { get; }

    public void LogInfo(object data) => Log(LogLevel.Info, data);

    public void LogWarning(object data) => Log(LogLevel.Warning, data);

    private void Log(LogLevel level, object data) => Logged?.Invoke(level, $"[{level,-7}: {SourceName}] {data}");
}
