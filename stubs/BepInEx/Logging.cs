// Stand-in for BepInEx 6's BepInEx.Logging: a plain replacement so the mod can run off the game; not BepInEx's code.
// Writes one line per message to the console, as BepInEx's console log does: "[Info   :Source] text".
using System;

namespace BepInEx.Logging;

public class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public string SourceName { get; }
    void Log(string level, object data) { lock (Console.Out) Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}"); }
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
}
