/*
 * Rasterizes a QR code SVG into a square bitmap by reading the markup with regular expressions
 * instead of a full SVG parser. Render takes the source extent from the viewBox, an optional
 * translate offset, and the position and size of each black rect, then scales every module into a
 * padded square and fills it with whole-pixel edges. Attr, TryAttr and Parse read attribute values
 * and numbers with the invariant culture, so decimal points parse the same under any user locale.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

namespace SyleVia.UI
{
    public static class QrSvgRenderer
    {
        public static Bitmap Render(byte[] svgBytes, int size = 320)
        {
            var svg = System.Text.Encoding.UTF8.GetString(svgBytes);
            // The min groups allow '-' but the width and height groups do not, so a negative size
            // fails the match and throws below.
            var viewBox = Regex.Match(svg, "viewBox\\s*=\\s*[\"']\\s*([\\d.-]+)\\s+([\\d.-]+)\\s+([\\d.]+)\\s+([\\d.]+)\\s*[\"']", RegexOptions.IgnoreCase);
            if (!viewBox.Success) throw new InvalidDataException("二维码 SVG 缺少有效的 viewBox");
            var minX = Parse(viewBox.Groups[1].Value);
            var minY = Parse(viewBox.Groups[2].Value);
            var sourceWidth = Parse(viewBox.Groups[3].Value);
            var sourceHeight = Parse(viewBox.Groups[4].Value);
            if (sourceWidth <= 0 || sourceHeight <= 0) throw new InvalidDataException("二维码 SVG 尺寸无效");

            var offsetX = 0f;
            var offsetY = 0f;
            // Only the first translate found is used, and it shifts every rect alike; any other
            // transform, such as scale, is ignored.
            var transform = Regex.Match(svg, "transform\\s*=\\s*[\"'][^\"']*translate\\s*\\(\\s*([\\d.-]+)[,\\s]+([\\d.-]+)\\s*\\)", RegexOptions.IgnoreCase);
            if (transform.Success)
            {
                offsetX = Parse(transform.Groups[1].Value);
                offsetY = Parse(transform.Groups[2].Value);
            }

            var modules = new List<(float X, float Y, float Width, float Height)>();
            foreach (Match match in Regex.Matches(svg, "<rect\\b[^>]*>", RegexOptions.IgnoreCase))
            {
                var tag = match.Value;
                var fill = Attr(tag, "fill") ?? string.Empty;
                var style = Attr(tag, "style") ?? string.Empty;
                // A rect counts as a module only when its fill is one of these spellings of black
                // or its style contains "fill:#000"; background and other colored rects are
                // skipped.
                var black = fill.Equals("#000000", StringComparison.OrdinalIgnoreCase) ||
                    fill.Equals("#000", StringComparison.OrdinalIgnoreCase) ||
                    fill.Equals("black", StringComparison.OrdinalIgnoreCase) ||
                    style.Contains("fill:#000", StringComparison.OrdinalIgnoreCase);
                if (!black) continue;
                // A rect missing any of the four numeric attributes is dropped rather than failing
                // the whole render.
                if (!TryAttr(tag, "x", out var x) || !TryAttr(tag, "y", out var y) ||
                    !TryAttr(tag, "width", out var width) || !TryAttr(tag, "height", out var height))
                    continue;
                modules.Add((x + offsetX, y + offsetY, width, height));
            }
            if (modules.Count == 0) throw new InvalidDataException("二维码 SVG 中没有可识别的模块");

            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.White);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            // The border is at least 10 pixels; with the default 320 it is 320/28 = 11 by integer
            // division, leaving a 298-pixel drawing area.
            var padding = Math.Max(10, size / 28);
            var scaleX = (size - padding * 2f) / sourceWidth;
            var scaleY = (size - padding * 2f) / sourceHeight;
            foreach (var module in modules)
            {
                var left = padding + (module.X - minX) * scaleX;
                var top = padding + (module.Y - minY) * scaleY;
                var right = padding + (module.X + module.Width - minX) * scaleX;
                var bottom = padding + (module.Y + module.Height - minY) * scaleY;
                // Flooring the start and taking the ceiling of the end lets adjacent modules touch
                // without gaps; e.g. scale 298/29 ≈ 10.28 puts x=1 at 21.28 to 31.55, drawn from
                // 21 with width 11.
                var x = (int)Math.Floor(left);
                var y = (int)Math.Floor(top);
                graphics.FillRectangle(Brushes.Black, x, y,
                    Math.Max(1, (int)Math.Ceiling(right) - x),
                    Math.Max(1, (int)Math.Ceiling(bottom) - y));
            }
            return bitmap;
        }

        private static string? Attr(string tag, string name)
        {
            // The value must be quoted and non-empty, so an empty attribute returns null, the same
            // as a missing one.
            var match = Regex.Match(tag, "\\b" + Regex.Escape(name) + "\\s*=\\s*[\"']([^\"']+)[\"']",
                RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// A null from Attr makes TryParse return false, so a missing attribute reads as failure.
        /// </summary>
        private static bool TryAttr(string tag, string name, out float value) =>
            float.TryParse(Attr(tag, name), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Throws FormatException for text the regex character classes accept but that is not a
        /// number, such as "1.2.3".
        /// </summary>
        private static float Parse(string value) => float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
