/*
 * A three-choice segmented control for the proxy modes "rule", "global" and "direct", drawn from a
 * 350x88 design layout scaled to the actual size. Clicks and arrow, Home, End, Enter or Space keys
 * report a mode through ModeSelected but do not change SelectedMode themselves. The highlight
 * moves only when the owner assigns SelectedMode. The first option takes about 44% of the usable
 * width and the other two split the rest. OptionBounds is shared by painting and hit testing so
 * the drawn and clickable areas match.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SyleVia.UI
{
    public sealed class ProxyModeSelector : Control
    {
        /// <summary>
        /// Index of the option under the mouse, or -1 when there is none.
        /// </summary>
        private int _hovered = -1;
        /// <summary>
        /// Compared by exact string. An unknown value paints no option as selected, and keyboard
        /// navigation then starts from the first option.
        /// </summary>
        private string _selectedMode = "rule";

        public string SelectedMode
        {
            get => _selectedMode;
            // The setter only repaints and does not raise ModeSelected.
            set { _selectedMode = value; Invalidate(); }
        }

        public Action<string>? ModeSelected { get; set; }

        public ProxyModeSelector()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            DoubleBuffered = true;
            Size = new Size(350, 88);
            BackColor = Color.Transparent;
            ForeColor = Theme.Text;
            Font = Theme.UiFont(9.4f, FontStyle.Bold);
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleName = "代理模式";
            AccessibleDescription = "使用方向键切换规则、全局或直连模式，按回车确认。";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            OnPaintBackground(e);
            VectorRender.Configure(e.Graphics);
            // These three arrays are index-aligned and must keep the same order as the mode
            // strings in OnMouseUp and OnKeyDown.
            var options = new[] { "规则（推荐）", "全局", "直连" };
            var details = new[] { "智能分流", "全部代理", "不走代理" };
            var values = new[] { "rule", "global", "direct" };
            for (var index = 0; index < options.Length; index++)
            {
                var bounds = OptionBounds(index);
                var selected = values[index] == _selectedMode;
                var accentColor = index == 0 ? Theme.RainbowCyan : Theme.RainbowGreen;
                var background = selected ? Theme.ButtonHover : index == _hovered ? Color.FromArgb(63, 67, 76) : Theme.ButtonFill;
                using var path = RoundedPanel.Rounded(bounds, 12);
                using var fill = new SolidBrush(background);
                e.Graphics.FillPath(fill, path);
                // Spectrum indices 1, 3 and 5 give each option its own border colors. Alpha is 255
                // when selected and 220 otherwise.
                using var borderBrush = Theme.GradientBrush(bounds, Theme.SpectrumColors(index * 2 + 1, selected ? 255 : 220), 12);
                // Inset alignment keeps the thicker selected border inside the option bounds.
                using var pen = new Pen(borderBrush, selected ? 2.1f : 1.35f) { Alignment = PenAlignment.Inset, LineJoin = LineJoin.Round };
                e.Graphics.DrawPath(pen, path);
                var scale = Math.Min(Width / 350f, Height / 88f);
                var titleBounds = new Rectangle(bounds.Left + S(5), bounds.Top + S(11), bounds.Width - S(10), S(23));
                var detailBounds = new Rectangle(bounds.Left + S(5), bounds.Top + S(38), bounds.Width - S(10), S(19));
                TextRenderer.DrawText(e.Graphics, options[index], Font, titleBounds, selected ? Theme.Text : Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                // The detail font follows the control's scale but never drops below 6.4 points. At
                // scale 0.5, for example, 7.4 becomes 3.7 and is raised to 6.4. A new font is
                // created and disposed for each option.
                using var detailFont = Theme.UiFont(Math.Max(6.4f, (index == 0 ? 7.4f : 7.2f) * scale), FontStyle.Bold);
                TextRenderer.DrawText(e.Graphics, details[index], detailFont, detailBounds, selected ? Theme.Text : Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                if (selected)
                {
                    using var dot = new SolidBrush(accentColor);
                    e.Graphics.FillEllipse(dot, bounds.Left + S(10), bounds.Top + S(10), S(6), S(6));
                }
            }
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -2, -2), ForeColor, BackColor);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var next = HitTest(e.Location);
            // The control repaints only when the hovered option actually changes.
            if (next != _hovered) { _hovered = next; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e) { _hovered = -1; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                var index = HitTest(e.Location);
                // Index order maps to rule, global and direct. Clicks in the gaps return -1 and
                // are ignored.
                if (index >= 0) ModeSelected?.Invoke(index == 0 ? "rule" : index == 1 ? "global" : "direct");
            }
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Arrow keys normally move focus between controls. Marking them as input keys sends them
        /// to OnKeyDown instead.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

        protected override void OnKeyDown(KeyEventArgs e)
        {
            var modes = new[] { "rule", "global", "direct" };
            var current = Array.IndexOf(modes, _selectedMode);
            if (current < 0) current = 0;
            // Movement wraps around. Left from rule (0) gives (0+3-1)%3 = 2, which is direct, and
            // Right from direct gives 0.
            var requested = e.KeyCode switch
            {
                Keys.Left or Keys.Up => (current + modes.Length - 1) % modes.Length,
                Keys.Right or Keys.Down => (current + 1) % modes.Length,
                Keys.Home => 0,
                Keys.End => modes.Length - 1,
                _ => current
            };
            // Enter or Space re-reports the current mode only when the key did not ask to move.
            if (requested != current)
            {
                ModeSelected?.Invoke(modes[requested]);
                e.Handled = true;
            }
            else if (e.KeyCode is Keys.Enter or Keys.Space)
            {
                ModeSelected?.Invoke(modes[current]);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        /// <summary>
        /// At 350x88 the scale is 1, giving gap 10, inset 5, height 78 and usable width 330. The
        /// first option is round(145.2) = 145 wide and the rest split 185 into 92 and 93. The
        /// options start at x 0, 155 and 257, and the last ends exactly at 350.
        /// </summary>
        private Rectangle OptionBounds(int index)
        {
            var gap = S(10);
            var inset = S(5);
            var h = Math.Max(1, Height - inset * 2);
            var w = Math.Max(3, Width - gap * 2);
            var primaryW = Math.Max(1, (int)Math.Round(w * 0.44));
            var compactW = Math.Max(2, w - primaryW);
            var leftW = compactW / 2;
            var rightW = compactW - leftW;
            return index switch
            {
                0 => new Rectangle(0, inset, primaryW, h),
                1 => new Rectangle(primaryW + gap, inset, leftW, h),
                _ => new Rectangle(primaryW + gap + leftW + gap, inset, rightW, h)
            };
        }

        private int HitTest(Point point)
        {
            // The first rectangle that contains the point wins. Points in the gaps or margins
            // return -1.
            for (var index = 0; index < 3; index++)
                if (OptionBounds(index).Contains(point)) return index;
            return -1;
        }

        /// <summary>
        /// Scales a design-pixel value by the smaller of width/350 and height/88, rounded, with a
        /// floor of 1 so no spacing collapses. At 175x88 the scale is 0.5, so S(10) = 5.
        /// </summary>
        private int S(int value) => Math.Max(1, (int)Math.Round(value * Math.Min(Width / 350f, Height / 88f)));
    }
}
