/*
 * A usage card drawn on top of the RoundedPanel base. It paints a caption, a value, a progress
 * track and a detail line, all laid out from a 286 x 118 design size and scaled with the control.
 * When UsageRatio has no value, the track is drawn empty; ProgressColor only selects which
 * gradient fills the bar.
 */
using System.Drawing.Drawing2D;

namespace SyleVia.UI;

public sealed class TrafficUsageCard : RoundedPanel
{
    public string Caption { get; set; } = "剩余流量";
    public string ValueText { get; set; } = "—";
    public string DetailText { get; set; } = "登录后同步";
    public double? UsageRatio { get; set; }
    public Color ProgressColor { get; set; } = Color.FromArgb(66, 133, 244);

    public TrafficUsageCard()
    {
        Size = new Size(286, 118);
        Radius = 18;
        FillColor = Theme.Surface;
        BorderColor = Theme.Border;
        // Seeded from Caption as it is when the constructor runs; assigning Caption later does not
        // re-seed these gradients.
        GradientColors = Theme.SpectrumColors(Theme.StableSpectrumIndex(Caption), 48);
        BorderGradientColors = Theme.SpectrumColors(Theme.StableSpectrumIndex(Caption) + 1, 225);
        Margin = new Padding(0, 4, 14, 5);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        VectorRender.Configure(e.Graphics);
        // The smaller axis ratio keeps the layout proportional: at 572 x 236 the scale is 2, so
        // S(18) is 36.
        var scale = Math.Min(Width / 286f, Height / 118f);
        int S(int value) => Math.Max(1, (int)Math.Round(value * scale));
        // These fonts are created and disposed on every paint; UiFont rounds each size to half
        // points, with a floor of 7.5.
        using var caption = Theme.UiFont(Math.Max(6.5f, 8.5f * scale), FontStyle.Bold);
        using var value = Theme.UiFont(Math.Max(9f, 15f * scale), FontStyle.Bold);
        using var detail = Theme.UiFont(Math.Max(6.5f, 8.1f * scale), FontStyle.Bold);
        TextRenderer.DrawText(e.Graphics, Caption, caption, new Rectangle(S(18), S(14), Width - S(36), S(20)),
            Theme.SpectrumText(Caption, true),
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, ValueText, value, new Rectangle(S(18), S(35), Width - S(36), S(31)),
            Theme.SpectrumText(ValueText),
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        var track = new Rectangle(S(18), S(73), Width - S(36), S(7));
        using (var trackPath = Rounded(track, 4))
        using (var background = Theme.GradientBrush(track, Theme.SpectrumColors(Theme.StableSpectrumIndex(DetailText), 64)))
        {
            e.Graphics.FillPath(background, trackPath);
            if (UsageRatio.HasValue)
            {
                var ratio = Math.Clamp(UsageRatio.Value, 0d, 1d);
                // Any positive ratio draws at least 5 pixels so that small usage stays visible: a
                // 250-pixel track at 0.01 would round to 2 pixels and is raised to 5.
                var fillWidth = ratio <= 0 ? 0 : Math.Max(5, (int)Math.Round(track.Width * ratio));
                if (fillWidth > 0)
                {
                    var fillRect = new Rectangle(track.Left, track.Top, fillWidth, track.Height);
                    using var fillPath = Rounded(fillRect, 4);
                    // Danger and Warning get warm fixed gradients, and any other color gets the
                    // spectrum starting at RainbowGreen.
                    var colors = ProgressColor == Theme.Danger
                        ? new[] { Theme.RainbowRed, Theme.RainbowOrange, Theme.RainbowPink }
                        : ProgressColor == Theme.Warning
                            ? new[] { Theme.RainbowGold, Theme.RainbowOrange, Theme.RainbowRed }
                            : Theme.SpectrumColors(3);
                    using var foreground = Theme.GradientBrush(fillRect, colors);
                    e.Graphics.FillPath(foreground, fillPath);
                }
            }
        }

        TextRenderer.DrawText(e.Graphics, DetailText, detail, new Rectangle(S(18), S(87), Width - S(36), S(20)),
            Theme.SpectrumText(DetailText, true), TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
