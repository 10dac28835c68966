/*
 * Wraps user32 RegisterHotKey and UnregisterHotKey under one fixed id, so a window can later
 * remove exactly the registration it made; off Windows, or when the native call throws, both do
 * nothing.
 */
using System.Runtime.InteropServices;

namespace SyleVia.UI;

/// <summary>全局快捷键 Ctrl+Shift+C（热键编号 0xC601），由 MainForm.WndProc 切换连接。</summary>
public static class GlobalHotKey
{
    public const int HotKeyId = 0xC601;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModNoRepeat = 0x4000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint window, int id);

    public static bool Register(nint handle)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // ModNoRepeat keeps a held key from sending repeated hot key messages; false also
            // comes back when another program already owns Ctrl+Shift+C.
            return RegisterHotKey(handle, HotKeyId, ModControl | ModShift | ModNoRepeat, (uint)Keys.C);
        }
        catch
        {
            return false;
        }
    }

    public static void Unregister(nint handle)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            UnregisterHotKey(handle, HotKeyId);
        }
        catch
        {
            // 窗口已销毁时无需注销。
        }
    }
}
