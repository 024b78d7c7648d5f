// Stand-in for Unity's UnityEngine.SceneManagement: a plain replacement so the mod can run off the game; not Unity's code.
// One loaded gameplay scene plus the DontDestroyOnLoad scene.
namespace UnityEngine.SceneManagement;

public struct Scene
{
    internal int handle;
    public bool IsValid() => handle != 0;
    public bool isLoaded => handle != 0;
}

public static class SceneManager
{
    internal static readonly Scene active = new() { handle = 1 };
    internal static readonly Scene dontDestroyOnLoad = new() { handle = -1 };
}
