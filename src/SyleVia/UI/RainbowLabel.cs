/*
 * Label that paints its text with a gradient brush when two or more colours are set; empty text or
 * a control under 2 pixels falls back to normal Label painting.
 */
namespace SyleVia.UI;

public sealed class RainbowLabel : Label
{
    public Color[]? GradientColors { get; set; }
    public float GradientAngle { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (GradientColors is not { Length: >= 2 } || string.IsNullOrEmpty(Text) || Width < 2 || Height < 2)
        {
            base.OnPaint(e);
            return;
        }

        VectorRender.Configure(e.Graphics);
        var align = (int)TextAlign;
        using var brush = Theme.GradientBrush(ClientRectangle, GradientColors, GradientAngle);
        // Masks the ContentAlignment bits: 0x222 and 0x444 are centre and right columns, 0x070 and
        // 0x700 middle and bottom rows; MiddleRight (0x40) gives Far horizontally, Center
        // vertically.
        using var format = new StringFormat(StringFormatFlags.NoWrap)
        {
            Alignment = (align & 0x222) != 0 ? StringAlignment.Center : (align & 0x444) != 0 ? StringAlignment.Far : StringAlignment.Near,
            LineAlignment = (align & 0x070) != 0 ? StringAlignment.Center : (align & 0x700) != 0 ? StringAlignment.Far : StringAlignment.Near,
            Trimming = StringTrimming.EllipsisCharacter
        };
        e.Graphics.DrawString(Text, Font, brush, ClientRectangle, format);
    }
}
