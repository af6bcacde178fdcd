// Stand-in for BepInEx.Logging: a log source that writes each line to the console.
using System;

namespace BepInEx.Logging;

public class ManualLogSource
{
    public string SourceName { get; }

    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public void LogInfo(object data) => Log("Info", data);

    public void LogWarning(object data) => Log("Warning", data);

    public void LogError(object data) => Log("Error", data);

    void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
}

public static class Logger
{
    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
}
