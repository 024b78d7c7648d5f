/*
 * Registers the controller type with IL2CPP, applies Harmony patches and creates a controller
 * object that persists across scene loads. Unload finds that object by name, destroys it and
 * removes this plugin's patches.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace BeyondTheWall;

[BepInPlugin(ModInfo.GUID, ModInfo.NAME, ModInfo.VERSION)]
public class Plugin : BasePlugin
{
    internal static ManualLogSource LogSource;

    public override void Load()
    {
        LogSource = Log;
        try
        {
            // Registration must happen before AddComponent. If it fails, Load returns before
            // patching or creating anything.
            Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<ArgController>();
        }
        catch (Exception ex)
        {
            Log.LogError("Could not register ArgController with IL2CPP: " + ex.Message);
            return;
        }
        LogSource.LogInfo($"[{ModInfo.NAME}] loaded. A wall without a known door waits between worlds.");
        Harmony harmony = new(ModInfo.GUID);
        harmony.PatchAll();
        GameObject controller = new(ModInfo.NAME + " Controller");
        UnityEngine.Object.DontDestroyOnLoad(controller);
        controller.AddComponent<ArgController>();
    }

    public override bool Unload()
    {
        // The lookup relies on the same name that Load gave the object.
        GameObject controller = GameObject.Find(ModInfo.NAME + " Controller");
        bool hadController = controller != null;
        if (controller != null)
            UnityEngine.Object.Destroy(controller);
        // Unpatching by the plugin's id removes only patches made under that id.
        new Harmony(ModInfo.GUID).UnpatchAll(ModInfo.GUID);
        LogSource.LogInfo($"[{ModInfo.NAME}] unloaded={hadController}.");
        return true;
    }
}

public static class ModInfo
{
    public const string GUID = "callara.bigwalk.beyondthewall";
    public const string NAME = "Beyond The Wall";
    public const string VERSION = "0.7.34";
}
