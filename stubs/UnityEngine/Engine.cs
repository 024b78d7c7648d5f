// Stand-in for Unity's UnityEngine (engine loop and application state): a plain replacement so the mod can run off the game;
// not Unity's code. EngineHost is the host's handle on the player loop: Reset gives a fresh world, RunFrame runs one frame.
using System.Linq;

namespace UnityEngine;

public enum CursorLockMode { None, Locked, Confined }

public static class Time
{
    public static float time { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    internal static void Advance(float dt) { deltaTime = unscaledDeltaTime = dt; time += dt; unscaledTime += dt; }
    internal static void Reset() { time = unscaledTime = deltaTime = unscaledDeltaTime = 0; }
}

public static class Application
{
    public static bool isFocused { get; set; } = true;
}

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
}

public static class Screen
{
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public static class EngineHost
{
    public static void Reset()
    {
        foreach (var o in Object.all) o.destroyed = true;
        Object.all.Clear();
        Time.Reset(); Shader.Reset(); Material.Reset(); Texture2D.Reset(); Resources.Reset(); GUI.Reset();
        RenderSettings.sun = null;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        Screen.width = 1920; Screen.height = 1080;
        Application.isFocused = true;
    }

    public static void RunFrame(float dt = 1f / 60f)
    {
        Object.all.RemoveAll(o => o.destroyed);
        Time.Advance(dt);
        var behaviours = Object.Live<MonoBehaviour>();
        foreach (var b in behaviours)
            if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Call("Start"); }
        void Phase(string message) { foreach (var b in behaviours) if (b.started && b.isActiveAndEnabled) b.Call(message); }
        // FixedUpdate runs exactly once per frame here, with the frame's step, unlike Unity, which
        // runs it on its own fixed timestep zero or more times per frame.
        Phase("FixedUpdate"); Phase("Update"); Phase("LateUpdate");
        GUI.BeginFrame();
        Phase("OnGUI");
        GUI.PendingClick = null;
        foreach (var s in Object.Live<AudioSource>()) s.Advance(dt);
    }
}
