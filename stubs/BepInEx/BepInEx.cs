// Stand-in for BepInEx 6's BepInEx namespace: a plain replacement so the mod can run off the game; not BepInEx's code.
using System;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}
