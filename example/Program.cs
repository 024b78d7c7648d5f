// The host's part: builds the game's level, loads the plug-in as BepInEx does and runs the
// engine's frames on commands read from standard input (see DESIGN.md, "The example").
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Every frame advances engine time by exactly this step, 1/60 s, whether or not the frame is
    /// paced to the wall clock.
    /// </summary>
    const float FrameTime = 1f / 60f;
    /// <summary>
    /// Numbers on the command line are parsed and printed in the invariant culture, so "1.5" is
    /// read with a dot whatever the machine's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Set once in Main from the arguments; when true, Frame sleeps so frames run no faster than 60
    /// a second.
    /// </summary>
    static bool lobby;
    static readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Time on clock, in seconds, at which the next paced frame may run; it only moves in a lobby.
    /// </summary>
    static double nextFrameDue;

    static int Main(string[] args)
    {
        LobbyRole role = LobbyRole.Alone;
        // The accepted arguments are none, to play alone, or exactly "--lobby host" or "--lobby
        // guest"; anything else prints the usage line and exits with code 2.
        if (args.Length == 2 && args[0] == "--lobby" && (args[1] == "host" || args[1] == "guest"))
            role = args[1] == "host" ? LobbyRole.Host : LobbyRole.Guest;
        else if (args.Length != 0)
        {
            Console.Error.WriteLine("usage: Example [--lobby host|guest] < commands");
            return 2;
        }
        lobby = role != LobbyRole.Alone;

        // The level is built before the plug-in is loaded, and the program exits with code 1 when
        // no plug-in class is found.
        GameLevel.Build(role);
        BasePlugin plugin = LoadPlugin();
        if (plugin == null) return 1;

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Text after '#' is dropped and blank lines are skipped; each remaining line is echoed
            // with "> " before it runs, so output can be read against the command that caused it.
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            line = line.Trim();
            if (line.Length == 0) continue;
            Console.WriteLine("> " + line);
            // "quit" stops reading before any later lines; a failing command only prints an error
            // line, and reading goes on.
            if (line == "quit") break;
            try { Run(line); }
            catch (Exception e) { Console.WriteLine("error: " + line + ": " + e.Message); }
        }
        // Reached at end of input or on quit; the plug-in is unloaded before exiting with 0.
        plugin.Unload();
        return 0;
    }

    // As BepInEx: the public BasePlugin subclass carrying [BepInPlugin], created and loaded.
    static BasePlugin LoadPlugin()
    {
        // Assembly.Load throws if the assembly cannot be found, which ends the program; if several
        // types match, the first that GetTypes returns is used.
        Assembly mod = Assembly.Load("BeyondTheWall");
        Type type = mod.GetTypes().FirstOrDefault(t => t.IsPublic && t.IsClass && !t.IsAbstract
            && typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        if (type == null)
        {
            Console.Error.WriteLine("no BepInPlugin in " + mod.FullName);
            return null;
        }
        // Activator.CreateInstance needs a public parameterless constructor on the plug-in class.
        var plugin = (BasePlugin)Activator.CreateInstance(type);
        plugin.Load();
        return plugin;
    }

    static void Run(string line)
    {
        // The command is the text before the first space, and the rest is split on spaces with
        // empty pieces dropped, so "click  10 20" gives "click" with arguments "10" and "20".
        int space = line.IndexOf(' ');
        string cmd = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        string[] a = rest.Length == 0 ? new string[0] : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (cmd)
        {
            case "frames":
                // A count of zero or less runs no frames.
                for (int n = int.Parse(One(a), Inv), i = 0; i < n; i++) Frame();
                break;
            case "press":
                // The key is held for one frame and released for the next, so each press costs two
                // frames.
                int vk = int.Parse(One(a), Inv);
                Keyboard.Set(vk, true);
                Frame();
                Keyboard.Set(vk, false);
                Frame();
                break;
            case "click":
                if (a.Length != 2) throw new FormatException("expected X Y");
                // The click waits for the next frame's OnGUI; a button containing it consumes it,
                // and RunFrame clears it after OnGUI, so an unused click does not carry into later
                // frames.
                GUI.PendingClick = new Vector2(float.Parse(a[0], Inv), float.Parse(a[1], Inv));
                Frame();
                break;
            case "move":
                // move, look, other, dream and xray change state without running a frame; the
                // effect shows in the next frames, press or click.
                GameLevel.Move(GameLevel.LocalPlayer, Point(a));
                break;
            case "look":
                GameLevel.Look(Point(a));
                break;
            case "other":
                if (GameLevel.OtherPlayer == null) Console.WriteLine("other: there is no other player (not in a lobby)");
                else GameLevel.Move(GameLevel.OtherPlayer, Point(a));
                break;
            case "find":
                // The whole rest of the line is the name, with surrounding quotes trimmed, so find
                // "Main Camera" looks for a name containing a space.
                Find(rest.Trim('"'));
                break;
            case "screen":
                PrintScreen();
                break;
            case "dream":
                GameLevel.SetDreaming(OnOff(a));
                break;
            case "xray":
                GameLevel.SetXRay(OnOff(a));
                break;
            default:
                Console.WriteLine("unknown command: " + cmd);
                break;
        }
    }

    // One frame; in a lobby at wall-clock pace so both processes' clocks agree.
    static void Frame()
    {
        if (lobby)
        {
            // The due time is taken from whichever is later, the last due time or now, plus one
            // step: at 5.000 s with an older due time the frame waits until about 5.017 s, and
            // time spent reading commands is not made up with a burst of unpaced frames.
            nextFrameDue = Math.Max(nextFrameDue, clock.Elapsed.TotalSeconds) + FrameTime;
            double wait = nextFrameDue - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        // The step passed is always FrameTime, never the time actually slept.
        EngineHost.RunFrame(FrameTime);
    }

    static void Find(string name)
    {
        if (name.Length == 0) throw new FormatException("expected a name");
        Vector3 player = GameLevel.LocalPlayer.transform.position;
        bool any = false;
        // Each object whose name matches exactly is listed with whether it is active in the
        // hierarchy and its distance from the local player, for example "find Door: inactive at
        // (1.0, 0.0, 2.5), 3.2 m from the player".
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
        {
            if (go == null || go.name != name) continue;
            any = true;
            Vector3 p = go.transform.position;
            Console.WriteLine(string.Format(Inv, "find {0}: {1} at {2}, {3:0.0} m from the player",
                name, go.activeInHierarchy ? "active" : "inactive", Show(p), Vector3.Distance(p, player)));
        }
        if (!any) Console.WriteLine("find " + name + ": none");
    }

    static void PrintScreen()
    {
        // Lists what the last frame drew, since GUI.BeginFrame clears the list each frame before
        // OnGUI; carriage returns are dropped, line breaks show as " / ", and position and size
        // are rounded to whole pixels.
        if (GUI.Drawn.Count == 0) Console.WriteLine("(nothing drawn)");
        foreach (GUI.DrawnItem item in GUI.Drawn)
        {
            Rect r = item.ScreenRect;
            string text = string.IsNullOrEmpty(item.Text) ? "" : " \"" + item.Text.Replace("\r", "").Replace("\n", " / ") + "\"";
            Console.WriteLine(string.Format(Inv, "{0}{1} at ({2:0}, {3:0}) size {4:0} x {5:0}{6}",
                item.Kind, text, r.x, r.y, r.width, r.height, item.Enabled ? "" : " (disabled)"));
        }
    }

    /// <summary>
    /// Exactly one argument is required; the caller parses it as an integer.
    /// </summary>
    static string One(string[] a) => a.Length == 1 ? a[0] : throw new FormatException("expected one number");

    static Vector3 Point(string[] a)
    {
        // Exactly three invariant-culture numbers are required, in the order X Y Z.
        if (a.Length != 3) throw new FormatException("expected X Y Z");
        return new Vector3(float.Parse(a[0], Inv), float.Parse(a[1], Inv), float.Parse(a[2], Inv));
    }

    /// <summary>
    /// Only a single argument, "on" or "off", is accepted.
    /// </summary>
    static bool OnOff(string[] a) => a.Length == 1 && (a[0] == "on" || a[0] == "off")
        ? a[0] == "on" : throw new FormatException("expected on or off");

    static string Show(Vector3 v) => string.Format(Inv, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);
}
