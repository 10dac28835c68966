/*
 * A rounded, custom-drawn button that does its own painting of fill, border, text and focus cue
 * instead of using the stock Button look. The mouse overrides set two flags and repaint, and
 * OnPaint reads those flags to pick a fill color or to lighten or darken the gradient stops.
 * Gradient fill and gradient border are each used only when at least two colors are given.
 * Otherwise solid colors are drawn.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SyleVia.UI
{
    public class ModernButton : Button
    {
        private bool _hovered;
        private bool _pressed;

        /// <summary>
        /// Needs at least two entries to take effect and is ignored while the button is disabled.
        /// The stops are spaced evenly across the gradient.
        /// </summary>
        public Color[]? GradientColors { get; set; }
        /// <summary>
        /// Also needs at least two entries. It is drawn at GradientAngle plus 18 degrees, so the
        /// border gradient runs at a slightly different slant from the fill.
        /// </summary>
        public Color[]? BorderGradientColors { get; set; }
        public int Radius { get; set; } = 10;
        public Color FillColor { get; set; } = Theme.Secondary;
        public Color HoverColor { get; set; } = Theme.Hover;
        public Color PressedColor { get; set; } = Theme.PrimaryDark;
        public Color BorderColor { get; set; } = Theme.Border;
        public float GradientAngle { get; set; } = 18;
        public ContentAlignment TextPlacement { get; set; } = ContentAlignment.MiddleCenter;

        public ModernButton()
        {
            // UserPaint with double buffering lets OnPaint own all drawing without flicker.
            // ResizeRedraw is needed because the rounded path and the text bounds depend on the
            // current size.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            DoubleBuffered = true;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            UseCompatibleTextRendering = false;
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            ForeColor = Theme.Text;
            Font = Theme.UiFont(9.5f, FontStyle.Bold);
            Height = 40;
            TabStop = true;
        }

        protected override void OnMouseEnter(EventArgs e) { _hovered = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed flag, so dragging out while the button is held shows the
        /// normal or hover fill again.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hovered = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }
        /// <summary>
        /// The focus change repaints so the focus rectangle appears or disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The parent's background is painted first so the corners outside the rounded path
            // show through, given the transparent BackColor.
            OnPaintBackground(e);
            VectorRender.Configure(e.Graphics);
            // Below 3 pixels the inset rectangle would be degenerate. Only the background is drawn
            // in that case.
            if (Width < 3 || Height < 3) return;
            // The inset keeps the 1.4-pixel centered pen inside the control. For example, 100x40
            // gives a path rectangle of (1.35, 1.35, 97.3, 37.3).
            var inset = 1.35f;
            var rect = new RectangleF(inset, inset, Math.Max(1f, Width - inset * 2f), Math.Max(1f, Height - inset * 2f));
            using var path = RoundedPanel.Rounded(rect, Radius);
            // Priority order is disabled, then pressed, then hovered, then normal.
            var fill = !Enabled ? Theme.Disabled
                : _pressed ? PressedColor
                : _hovered ? HoverColor
                : FillColor;
            // When a fill gradient applies, the color chosen above is not used.
            using var fillBrush = CreateFillBrush(rect, fill);
            using var borderBrush = BorderGradientColors is { Length: >= 2 }
                ? Theme.GradientBrush(rect, BorderGradientColors, GradientAngle + 18f)
                : (Brush)new SolidBrush(BorderColor);
            using var pen = new Pen(borderBrush, 1.4f) { Alignment = PenAlignment.Center, LineJoin = LineJoin.Round };
            e.Graphics.FillPath(fillBrush, path);
            e.Graphics.DrawPath(pen, path);
            var bounds = ClientRectangle;
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            // Only MiddleLeft gets left alignment. Every other ContentAlignment is centered
            // horizontally, and text is always vertically centered.
            if (TextPlacement == ContentAlignment.MiddleLeft)
            {
                // This leaves 16 pixels of padding on the left and 6 on the right, which is why 22
                // is subtracted from the width.
                bounds = new Rectangle(16, 0, Math.Max(1, Width - 22), Height);
                flags |= TextFormatFlags.Left;
            }
            else
            {
                flags |= TextFormatFlags.HorizontalCenter;
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, bounds, Enabled ? ForeColor : Theme.Muted, flags);
            // ShowFocusCues restricts the dashed rectangle to cases where keyboard cues are shown.
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -5, -5), ForeColor, Color.Transparent);
        }

        private Brush CreateFillBrush(RectangleF rect, Color fallback)
        {
            if (!Enabled || GradientColors is not { Length: >= 2 })
                return new SolidBrush(fallback);
            // Pressed darkens each stop by 12% and hover lightens it by 8%, which mirrors the
            // solid-color state choice.
            var colors = GradientColors.Select(color =>
                _pressed ? ControlPaint.Dark(color, 0.12f) : _hovered ? ControlPaint.Light(color, 0.08f) : color).ToArray();
            var brush = new LinearGradientBrush(rect, colors[0], colors[^1], GradientAngle);
            // Stop positions are evenly spaced: three colors give 0, 0.5 and 1. The length check
            // above guarantees at least two colors, so the division never divides by zero.
            brush.InterpolationColors = new ColorBlend
            {
                Colors = colors,
                Positions = Enumerable.Range(0, colors.Length).Select(index => index / (float)(colors.Length - 1)).ToArray()
            };
            return brush;
        }
    }
}
