/*
 * Used by RainbowPanel; a fully transparent back colour is swapped for Theme.Background so the
 * surface is never left unpainted, and empty bounds skip the overlay.
 */
namespace SyleVia.UI;

public static class SpectrumSurfacePainter
{
    /// <summary>先铺底色，再叠加一层半透明光谱渐变（colors 为 null 时只有底色）。</summary>
    public static void Paint(Graphics graphics, Rectangle bounds, Color backColor, IReadOnlyList<Color>? colors, float angle)
    {
        using (var fill = new SolidBrush(backColor.A == 0 ? Theme.Background : backColor))
        {
            graphics.FillRectangle(fill, bounds);
        }
        if (colors is not { Count: >= 2 } || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }
        using var overlay = Theme.GradientBrush(bounds, colors, angle);
        graphics.FillRectangle(overlay, bounds);
    }
}
