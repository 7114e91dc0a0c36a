/*
 * Paints WinForms menu strips, tool strips and context menus in the dark theme. The constructor
 * passes a DarkColorTable to the professional renderer, so its borders, separators, grips and
 * gradients take DarkTheme colors. The overrides fill strip, button and menu-item backgrounds and
 * choose text colors directly. A button whose BackColor has the same ARGB value as
 * DarkTheme.Accent counts as an accent button, which changes its hover fill and its text color.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZALVETIA.Installer.UI;

/// <summary>
/// Mørk WinForms-renderer med markering i <see cref="DarkTheme.Accent"/>-farver —
/// bruges til <see cref="MenuStrip"/> og <see cref="ContextMenuStrip"/>, så de følger installationsprogrammets mørke tema.
/// </summary>
internal sealed class DarkToolStripRenderer : ToolStripProfessionalRenderer
{
    public DarkToolStripRenderer() : base(new DarkColorTable())
    {
        // Square corners, so the strip background fill is not cut by rounded edges.
        RoundedEdges = false;
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        var bg = e.ToolStrip.BackColor;
        // A transparent color or the default system Control color counts as unset and becomes
        // MenuBack. Any other color set explicitly on the strip is kept.
        if (bg.A == 0 || bg.ToArgb() == SystemColors.Control.ToArgb())
            bg = DarkTheme.MenuBack;
        using var b = new SolidBrush(bg);
        e.Graphics.FillRectangle(b, e.AffectedBounds);
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        // Comparing ToArgb values lets a named color match an unnamed color with the same ARGB
        // value. A disabled item never counts as accent.
        bool isAccent = e.Item.Enabled && e.Item.BackColor.ToArgb() == DarkTheme.Accent.ToArgb();
        // States are checked in order: disabled, then pressed, then hovered, then the item's own
        // color. For example, a hovered accent button gets AccentHover, but once pressed it gets
        // Selection.
        Color bg =
            !e.Item.Enabled ? DarkTheme.MenuBack :
            e.Item.Pressed ? DarkTheme.Selection :
            e.Item.Selected ? (isAccent ? DarkTheme.AccentHover : DarkTheme.BtnHover) :
            (e.Item.BackColor.A == 0 ? DarkTheme.MenuBack : e.Item.BackColor);
        // The fill is inset one pixel on each side and clamped to at least 1. A 2-pixel-wide item
        // becomes 0 wide before the clamp, so it still gets a 1-pixel fill.
        var bounds = new Rectangle(1, 1, Math.Max(1, e.Item.Width - 2), Math.Max(1, e.Item.Height - 2));
        using var b = new SolidBrush(bg);
        e.Graphics.FillRectangle(b, bounds);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = !e.Item.Enabled ? DarkTheme.DisabledFore
            : e.Item.BackColor.ToArgb() == DarkTheme.Accent.ToArgb() ? DarkTheme.TextOnAccent
            : DarkTheme.Fore;
        // The base renderer draws the text using the TextColor chosen above.
        base.OnRenderItemText(e);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        var bounds = new Rectangle(Point.Empty, e.Item.Size);
        // Unlike buttons, menu items fill their full size with no inset.
        bool highlight = e.Item.Selected || e.Item.Pressed;
        using var b = new SolidBrush(highlight ? DarkTheme.Selection : DarkTheme.MenuBack);
        e.Graphics.FillRectangle(b, bounds);
    }
}

internal sealed class DarkColorTable : ProfessionalColorTable
{
    public override Color MenuBorder => DarkTheme.Border;
    public override Color MenuItemBorder => DarkTheme.Border;
    public override Color MenuItemSelected => DarkTheme.Selection;
    public override Color MenuItemSelectedGradientBegin => DarkTheme.Selection;
    public override Color MenuItemSelectedGradientEnd => DarkTheme.Selection;
    public override Color MenuItemPressedGradientBegin => DarkTheme.Accent;
    public override Color MenuItemPressedGradientEnd => DarkTheme.Accent;
    public override Color MenuStripGradientBegin => DarkTheme.MenuBack;
    public override Color MenuStripGradientEnd => DarkTheme.MenuBack;
    public override Color ToolStripDropDownBackground => DarkTheme.MenuBack;
    public override Color ImageMarginGradientBegin => DarkTheme.MenuBack;
    public override Color ImageMarginGradientMiddle => DarkTheme.MenuBack;
    public override Color ImageMarginGradientEnd => DarkTheme.MenuBack;
    public override Color SeparatorDark => DarkTheme.Border;
    public override Color SeparatorLight => DarkTheme.Border;
    public override Color StatusStripGradientBegin => DarkTheme.MenuBack;
    public override Color StatusStripGradientEnd => DarkTheme.MenuBack;
    public override Color GripDark => DarkTheme.Border;
    public override Color GripLight => DarkTheme.Border;
}
