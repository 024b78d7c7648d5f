// Stand-in for Il2CppInterop's Il2CppInterop.Runtime.Injection: a plain replacement so the mod can run off the game; not Il2CppInterop's code.
// Records the managed types registered with IL2CPP; UnityEngine's AddComponent refuses unregistered injected types.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection;

public static class ClassInjector
{
    static readonly HashSet<Type> registered = new();
    public static void RegisterTypeInIl2Cpp<T>() where T : class
    {
        // Only UnityEngine.Object types pass in this stub. Il2CppInterop also injects other
        // Il2CppSystem.Object types.
        if (!typeof(UnityEngine.Object).IsAssignableFrom(typeof(T))) throw new ArgumentException($"{typeof(T)} does not derive from an IL2CPP type");
        registered.Add(typeof(T));
    }
    internal static bool IsRegistered(Type t) => registered.Contains(t);
}
