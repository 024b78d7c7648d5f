using System;
using System.IO;
using System.Linq;
using BeyondTheWall;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeyondTheWall.Tests;

// The host's part for a test: the game's level, the plug-in loaded as BepInEx loads it, and frames.
public sealed class Host : IDisposable
{
    /// <summary>
    /// The file sits beside the test assembly. Each Host deletes it or writes the given text, so
    /// every test starts from a known progress.
    /// </summary>
    public static readonly string ProgressPath =
        Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "BeyondTheWall.progress.txt");
    readonly StringWriter log = new();
    readonly TextWriter console = Console.Out;
    public readonly Plugin Plugin = new();
    public float Seconds;

    // Its own Steam ports, apart from an example that may be running beside the tests.
    static Host() => Environment.SetEnvironmentVariable("BTW_STEAM_PORT_BASE", "29000");

    public Host(LobbyRole role = LobbyRole.Alone, string progress = null)
    {
        // The console is redirected before the level and plug-in start, so all their lines land in
        // Log. Dispose puts the old writer back.
        Console.SetOut(log);
        GameLevel.Build(role);
        if (progress == null) File.Delete(ProgressPath);
        else File.WriteAllText(ProgressPath, progress);
        Plugin.Load();
    }

    public string Log => log.ToString();
    public bool Logged(string text) => Log.Contains(text);
    public PlayerCharacter Player => GameLevel.LocalPlayer;

    public void Frames(int count, Action each = null)
    {
        for (int i = 0; i < count; i++)
        {
            EngineHost.RunFrame(1f / 60f);
            Seconds += 1f / 60f;
            each?.Invoke();
        }
    }

    /// <summary>
    /// The time is rounded to whole 60 Hz frames; 2.4 s gives 144 frames.
    /// </summary>
    public void Run(float seconds, Action each = null) => Frames((int)Math.Round(seconds * 60), each);

    // Runs frames until the condition holds; returns the seconds it took, or fails past the limit.
    public float RunUntil(Func<bool> condition, float limit, Action each = null)
    {
        float start = Seconds;
        while (!condition())
        {
            // The limit is checked before each frame, so the result can pass the limit by up to
            // one frame (1/60 s). This is why tests allow limits like 100.02.
            Assert.True(Seconds - start < limit, "timed out; log:\n" + Log);
            Frames(1, each);
        }
        return Seconds - start;
    }

    /// <summary>
    /// The key is held down for one frame, then released for one frame, so code watching for a
    /// press sees both the down and the up.
    /// </summary>
    public void Press(int vk)
    {
        Keyboard.Set(vk, true);
        Frames(1);
        Keyboard.Set(vk, false);
        Frames(1);
    }

    /// <summary>
    /// Each drawn item becomes "Kind:Text", for example "Label:Third bell: locked", one per line.
    /// </summary>
    public string Screen => string.Join("\n", GUI.Drawn.Select(d => d.Kind + ":" + d.Text));

    public void Click(string text)
    {
        var button = GUI.Drawn.First(d => d.Kind == "Button" && d.Text == text);
        GUI.PendingClick = button.ScreenRect.center;
        Frames(1);
    }

    /// <summary>
    /// This also finds inactive objects, unlike GameObject.Find, which only returns active ones.
    /// </summary>
    public static GameObject Find(string name) =>
        Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(o => o != null && o.name == name);

    public void Dispose()
    {
        Plugin.Unload();
        Console.SetOut(console);
    }
}
