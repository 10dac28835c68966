/*
 * Card panel drawn as a rounded rectangle: solid fill, optional gradient overlay, then a solid or
 * gradient border. The static Rounded helper builds the shape, and the tray menu renderer uses it
 * too. Corners outside the shape are cleared to the nearest opaque ancestor's colour.
 */
using System.Drawing.Drawing2D;

namespace SyleVia.UI;

public class RoundedPanel : Panel
{
    private Color _fillColor = Theme.Surface;

    public int Radius { get; set; } = 16;
    public Color BorderColor { get; set; } = Theme.Border;
    public Color[]? GradientColors { get; set; }
    public Color[]? BorderGradientColors { get; set; }
    public float GradientAngle { get; set; }
    public float BorderWidth { get; set; } = 1f;

    /// <summary>卡片底色；子控件继承 BackColor，因此两者保持一致。</summary>
    public Color FillColor
    {
        get => _fillColor;
        set { _fillColor = value; BackColor = value; Invalidate(); }
    }

    public RoundedPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        DoubleBuffered = true;
        BackColor = _fillColor;
    }

    public static GraphicsPath Rounded(RectangleF bounds, float radius)
    {
        var path = new GraphicsPath();
        // Diameter is twice the radius, clamped to zero and to the shorter side: radius 16 on a
        // 20x10 rectangle gives 10, fully round ends; radius 0 gives a plain rectangle.
        var diameter = Math.Min(Math.Max(0f, radius * 2f), Math.Min(bounds.Width, bounds.Height));
        if (diameter <= 0f)
        {
            path.AddRectangle(bounds);
            return path;
        }
        // Arcs added to one figure are joined to the previous one by straight edges, and
        // CloseFigure adds the final left edge.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // 圆角外侧露出最近一层不透明的父容器底色。
        var outer = Parent;
        while (outer is not null && outer.BackColor.A < 255) outer = outer.Parent;
        e.Graphics.Clear(outer?.BackColor ?? Theme.Background);
        VectorRender.Configure(e.Graphics);
        // The pen is centred on the path, so insetting by half the border plus half a pixel keeps
        // it inside: BorderWidth 1 gives inset 1 and a rectangle Width - 2 wide.
        var inset = BorderWidth / 2f + 0.5f;
        var rect = new RectangleF(inset, inset, Math.Max(1f, Width - inset * 2f), Math.Max(1f, Height - inset * 2f));
        using var path = Rounded(rect, Radius);
        using (var fill = new SolidBrush(FillColor)) e.Graphics.FillPath(fill, path);
        if (GradientColors is { Length: >= 2 })
        {
            using var overlay = Theme.GradientBrush(rect, GradientColors, GradientAngle);
            e.Graphics.FillPath(overlay, path);
        }
        using var border = BorderGradientColors is { Length: >= 2 }
            ? Theme.GradientBrush(rect, BorderGradientColors, GradientAngle + 18f)
            : (Brush)new SolidBrush(BorderColor);
        using var pen = new Pen(border, BorderWidth) { LineJoin = LineJoin.Round };
        e.Graphics.DrawPath(pen, path);
    }
}
