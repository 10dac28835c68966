/*
 * Shared tray menu resources: two fixed colours, twelve 20x20 circle icons built once in static
 * initializers, and a DWM call that rounds a drop-down's corners. The images are static and shared
 * by all callers, so disposing one would break every later use.
 */
using System.Runtime.InteropServices;

namespace SyleVia.UI;

/// <summary>托盘菜单的配色与图标。图标为绘制的简单占位图形。</summary>
public static class TrayMenuVisuals
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static readonly Color Background = Color.FromArgb(32, 34, 39);
    public static readonly Color Text = Color.FromArgb(243, 245, 248);

    public static Image Connected { get; } = Glyph(Theme.Success, filled: true);
    public static Image Disconnected { get; } = Glyph(Theme.Muted, filled: false);
    public static Image Node { get; } = Glyph(Theme.AccentBlue, filled: false);
    public static Image Home { get; } = Glyph(Theme.Primary, filled: true);
    public static Image Power { get; } = Glyph(Theme.Primary, filled: false);
    public static Image Disconnect { get; } = Glyph(Theme.Danger, filled: false);
    public static Image Mode { get; } = Glyph(Theme.RainbowViolet, filled: true);
    public static Image SelectedNode { get; } = Glyph(Theme.Success, filled: true);
    public static Image NodeMuted { get; } = Glyph(Theme.Border, filled: false);
    public static Image Nodes { get; } = Glyph(Theme.RainbowCyan, filled: false);
    public static Image Sync { get; } = Glyph(Theme.RainbowGold, filled: false);
    public static Image Exit { get; } = Glyph(Theme.Danger, filled: true);

    /// <summary>Windows 11 下让菜单窗口使用系统圆角；其他系统保持直角。</summary>
    public static void EnableRoundedCorners(ToolStripDropDown dropDown)
    {
        // Returns early instead of reading Handle, which on an uncreated control would force its
        // window to be created.
        if (!OperatingSystem.IsWindows() || !dropDown.IsHandleCreated) return;
        var preference = 2;
        try
        {
            // The returned HRESULT is ignored, so a refused request leaves square corners without
            // error; the catch covers the DLL or entry point being unavailable.
            DwmSetWindowAttribute(dropDown.Handle, 33, ref preference, sizeof(int));
        }
        catch
        {
            // 旧版 Windows 没有 DWM 圆角属性。
        }
    }

    private static Image Glyph(Color color, bool filled)
    {
        // Each glyph is a 10-pixel circle with a 5-pixel margin in a 20-pixel bitmap, filled or
        // outlined with a 2-pixel pen; the bitmap is returned undisposed for the static properties
        // to own.
        var bitmap = new Bitmap(20, 20);
        using var graphics = Graphics.FromImage(bitmap);
        VectorRender.Configure(graphics);
        if (filled)
        {
            using var brush = new SolidBrush(color);
            graphics.FillEllipse(brush, 5, 5, 10, 10);
        }
        else
        {
            using var pen = new Pen(color, 2f);
            graphics.DrawEllipse(pen, 5, 5, 10, 10);
        }
        return bitmap;
    }
}
