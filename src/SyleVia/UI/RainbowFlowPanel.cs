/*
 * Flow layout panel whose background is painted as a gradient by SpectrumSurfacePainter, using the
 * colors and angle set on its properties.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SyleVia.UI;

public sealed class RainbowFlowPanel : FlowLayoutPanel
{
    public Color[] GradientColors { get; set; } = Theme.SpectrumColors(0, 24);
    public float GradientAngle { get; set; }

    public RainbowFlowPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        DoubleBuffered = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Replaces the default solid fill; changing GradientColors or GradientAngle does not
        // repaint by itself.
        SpectrumSurfacePainter.Paint(e.Graphics, ClientRectangle, BackColor, GradientColors, GradientAngle);
    }
}
