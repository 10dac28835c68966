/*
 * Applies one high-quality profile to a Graphics: anti-aliased shapes, half-pixel offset,
 * high-quality compositing, bicubic scaling and grid-fitted ClearType text; custom paint routines
 * here call it before drawing.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace SyleVia.UI;

public static class VectorRender
{
    public static void Configure(Graphics graphics)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.CompositingQuality = CompositingQuality.HighQuality;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
    }
}
