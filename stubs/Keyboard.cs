// Stand-in for the player's keyboard (Windows' key state behind user32's GetAsyncKeyState): the host holds and
// releases keys here; the native stand-in user32.dll.so keeps the state the mod reads. Not Windows' code.
using System.Runtime.InteropServices;

public static class Keyboard
{
    [DllImport("user32.dll", EntryPoint = "SetAsyncKeyState")]
    static extern void SetAsyncKeyState(int vk, int down);

    public static void Set(int vk, bool down) => SetAsyncKeyState(vk, down ? 1 : 0);
}
