/*
 * Panel painted by SpectrumSurfacePainter with a fill colour and optional gradient overlay at
 * angle 0, plus an optional one-pixel gradient border at 90 degrees.
 */
namespace SyleVia.UI;

public sealed class RainbowPanel : Panel
{
    public Color FillColor { get; set; } = Theme.Surface;
    public Color[]? GradientColors { get; set; }
    public Color[]? BorderGradientColors { get; set; }

    public RainbowPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        DoubleBuffered = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        SpectrumSurfacePainter.Paint(e.Graphics, ClientRectangle, FillColor, GradientColors, 0f);
        if (BorderGradientColors is { Length: >= 2 } && Width > 1 && Height > 1)
        {
            using var brush = Theme.GradientBrush(ClientRectangle, BorderGradientColors, 90f);
            using var pen = new Pen(brush);
            // Width - 1 and Height - 1 keep the pen's right and bottom edges inside the client
            // area.
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
