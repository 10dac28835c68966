/*
 * Replaces the professional renderer's look with a flat dark background, one-pixel border, no
 * image margin strip, rounded row highlights and text colours chosen from the item's string Tag.
 */
namespace SyleVia.UI;

/// <summary>深色圆角风格的托盘菜单；按菜单项 Tag 区分状态、说明、当前节点与危险操作。</summary>
public sealed class Windows11TrayMenuRenderer : ToolStripProfessionalRenderer
{
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using var brush = new SolidBrush(TrayMenuVisuals.Background);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(Theme.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    /// <summary>
    /// Left empty so the base class paints no image margin strip; item images still draw over the
    /// dark background.
    /// </summary>
    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        var tag = e.Item.Tag as string;
        // Status and meta rows never highlight on hover; a selected-node row always gets the
        // raised fill, and the hover colour replaces it while hovered.
        var hovered = e.Item.Selected && e.Item.Enabled && tag is not ("status" or "status-connected" or "meta");
        if (!hovered && tag != "selected-node") return;
        VectorRender.Configure(e.Graphics);
        using var path = RoundedPanel.Rounded(new RectangleF(3, 1, e.Item.Width - 6, e.Item.Height - 2), 6);
        using var brush = new SolidBrush(hovered ? Theme.Hover : Theme.SurfaceRaised);
        e.Graphics.FillPath(brush, path);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // TextColor is set before the base call so the base draws with it; other or missing tags
        // use the light text colour, or Muted when disabled.
        e.TextColor = (e.Item.Tag as string) switch
        {
            "status-connected" => Theme.Success,
            "status" or "meta" => Theme.Muted,
            "selected-node" => Theme.Accent,
            "danger" => Theme.Danger,
            _ => e.Item.Enabled ? TrayMenuVisuals.Text : Theme.Muted
        };
        base.OnRenderItemText(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        var y = e.Item.Height / 2;
        using var pen = new Pen(Theme.Border);
        e.Graphics.DrawLine(pen, 8, y, e.Item.Width - 8, y);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = TrayMenuVisuals.Text;
        base.OnRenderArrow(e);
    }
}
