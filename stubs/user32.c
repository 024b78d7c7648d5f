/* Stand-in for Windows' user32.dll keyboard state (GetAsyncKeyState): a plain replacement so the mod can
   run off Windows; the host holds and releases keys with SetAsyncKeyState. Built as user32.dll.so. */
static volatile int held[256];

short GetAsyncKeyState(int vk) { return vk >= 0 && vk < 256 && held[vk] ? (short)0x8000 : 0; }

void SetAsyncKeyState(int vk, int down) { if (vk >= 0 && vk < 256) held[vk] = down != 0; }
