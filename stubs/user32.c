/* Stand-in for Windows' global hotkeys (user32.dll RegisterHotKey / UnregisterHotKey) on Mono:
   it keeps the registrations and refuses a key that another one holds, as Windows does. No key
   press is delivered; WM_HOTKEY reaches the window only when something sends it. */
#define MOD_NOREPEAT 0x4000u

typedef struct { void *hwnd; int id; unsigned mod, vk; } HotKey;
static HotKey keys[256];
static int count;

int RegisterHotKey(void *hwnd, int id, unsigned mod, unsigned vk) {
  mod &= ~MOD_NOREPEAT;
  for (int i = 0; i < count; i++) if (keys[i].mod == mod && keys[i].vk == vk) return 0;
  if (count == 256) return 0;
  keys[count++] = (HotKey){ hwnd, id, mod, vk };
  return 1;
}

int UnregisterHotKey(void *hwnd, int id) {
  for (int i = 0; i < count; i++)
    if (keys[i].hwnd == hwnd && keys[i].id == id) { keys[i] = keys[--count]; return 1; }
  return 0;
}
