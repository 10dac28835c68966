/*
 * Custom-drawn round button: the Connected flag picks ring and icon colour, caption and accessible
 * name, while hover and press flags set by the mouse overrides change only the fill. Every state
 * change calls Invalidate, and OnPaint redraws the whole control from these three flags.
 */
using System.Drawing.Drawing2D;

namespace SyleVia.UI;

/// <summary>首页的圆形连接按钮：未连接为蓝色，已连接为绿色。</summary>
public sealed class CircularConnectButton : Control
{
    private bool _connected;
    private bool _hovered;
    private bool _pressed;

    public bool Connected
    {
        get => _connected;
        // Updating AccessibleName here keeps screen readers in step with the caption OnPaint
        // draws.
        set { _connected = value; AccessibleName = value ? "断开连接" : "立即连接"; Invalidate(); }
    }

    public CircularConnectButton()
    {
        // SupportsTransparentBackColor must be set before the transparent BackColor below, which
        // otherwise throws; ResizeRedraw repaints on every size change.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(140, 140);
        BackColor = Color.Transparent;
        ForeColor = Theme.Text;
        Font = Theme.UiFont(10f, FontStyle.Bold);
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = "立即连接";
    }

    protected override void OnMouseEnter(EventArgs e) { _hovered = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears the pressed flag, so a press dragged off the control is not left drawn
    /// as pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hovered = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        VectorRender.Configure(e.Graphics);
        // The circle uses the shorter side minus an 8-pixel margin: the default 140x140 gives 132,
        // centred at offset 4; under 8 nothing is drawn.
        var size = Math.Min(Width, Height) - 8f;
        if (size < 8f) return;
        var circle = new RectangleF((Width - size) / 2f, (Height - size) / 2f, size, size);
        var accent = Connected ? Theme.Success : Theme.Primary;
        using (var fill = new SolidBrush(_pressed ? Theme.ButtonPressed : _hovered ? Theme.ButtonHover : Theme.ButtonFill))
        {
            e.Graphics.FillEllipse(fill, circle);
        }
        using (var ring = new Pen(accent, Math.Max(2f, size / 36f)))
        {
            e.Graphics.DrawEllipse(ring, circle);
        }

        var centerX = Width / 2f;
        var iconSize = size * 0.3f;
        var iconTop = circle.Top + size * 0.2f;
        using var icon = new Pen(accent, Math.Max(2f, size / 30f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Starting at -60 and sweeping 300 degrees leaves a 60-degree gap centred at the top, and
        // the vertical line below runs through that gap.
        e.Graphics.DrawArc(icon, centerX - iconSize / 2f, iconTop, iconSize, iconSize, -60, 300);
        e.Graphics.DrawLine(icon, centerX, iconTop - iconSize * 0.12f, centerX, iconTop + iconSize * 0.42f);
        // With size 132: icon top is 4 + 26.4 = 30.4, icon 39.6 tall, so the caption band starts
        // at 77.9 and is 26.4 high.
        var textBounds = Rectangle.Round(new RectangleF(circle.Left, iconTop + iconSize + size * 0.06f, size, size * 0.2f));
        TextRenderer.DrawText(e.Graphics, Connected ? "断开连接" : "立即连接", Font, textBounds, ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
