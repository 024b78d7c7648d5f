// Stand-in for BepInEx 6's BepInEx.Unity.IL2CPP: a plain replacement so the mod can run off the game; not BepInEx's code.
// The host constructs the plug-in, calls Load, and Unload when it is unloaded.
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    protected BasePlugin() => Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    public ManualLogSource Log { get; }
    public abstract void Load();
    public virtual bool Unload() => false;
}
