using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace BeyondTheWall;

[BepInPlugin("callara.bigwalk.beyondthewall", "Beyond The Wall", "0.7.34")]
public class Plugin : BasePlugin
{
    internal static ManualLogSource LogSource;

    public override void Load()
    {
        LogSource = Log;

        try
        {
            Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<ArgController>();
        }
        catch (Exception ex)
        {
            Log.LogError("Could not register ArgController with IL2CPP: " + ex.Message);
            return;
        }

        try
        {
            GameObject go = new GameObject("BeyondTheWall_ARG");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<ArgController>();

            Log.LogInfo("Beyond The Wall is listening.");
        }
        catch (Exception ex)
        {
            Log.LogError("Could not create ARG controller: " + ex);
        }
    }
}
