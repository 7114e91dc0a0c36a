/*
 * Draws each row of a sidebar list box itself. A row is filled in the selected, hovered or plain
 * nav colour. The selected row also gets a thin accent bar at its left edge, and the row text is
 * drawn inset and cut short with an ellipsis. Mouse movement tracks which row is under the pointer
 * and repaints only when that row changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZALVETIA.Installer.UI;

/// <summary>Sidebar navigation list: owner-drawn rows in the DarkTheme Nav* colours.</summary>
public class DarkNavList : ListBox
{
    /// <summary>
    /// Index of the row under the mouse, or -1 when there is none; IndexFromPoint also gives -1
    /// below the last row.
    /// </summary>
    private int _hover = -1;

    public DarkNavList()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = DarkTheme.NavItemHeight;
        IntegralHeight = false;
        BorderStyle = BorderStyle.None;
        BackColor = DarkTheme.NavBack;
        ForeColor = DarkTheme.Fore;
        Font = DarkTheme.NavFont;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= Items.Count)
        {
            return;
        }

        bool selected = (e.State & DrawItemState.Selected) != 0;
        // Selection wins over hover, so a selected row that is hovered keeps the current colour.
        Color back = selected ? DarkTheme.NavCurrent : e.Index == _hover ? DarkTheme.NavHover : DarkTheme.NavBack;
        using (var brush = new SolidBrush(back))
        {
            e.Graphics.FillRectangle(brush, e.Bounds);
        }

        if (selected)
        {
            using var accent = new SolidBrush(DarkTheme.Accent);
            // The bar is 3 pixels wide and inset 8 pixels at top and bottom, so a 40-pixel row
            // gets a 24-pixel bar; Math.Max keeps the bar at least 1 pixel tall on very short
            // rows.
            e.Graphics.FillRectangle(accent, e.Bounds.X, e.Bounds.Y + 8, 3, Math.Max(1, e.Bounds.Height - 16));
        }

        var text = new Rectangle(e.Bounds.X + DarkTheme.SpaceMd, e.Bounds.Y, Math.Max(1, e.Bounds.Width - DarkTheme.SpaceMd * 2), e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, text, selected ? DarkTheme.Fore : DarkTheme.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        SetHover(IndexFromPoint(e.Location));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        SetHover(-1);
    }

    private void SetHover(int index)
    {
        if (index == _hover)
        {
            return;
        }

        _hover = index;
        // Repaints the whole list so that both the previous hover row and the new one are redrawn.
        Invalidate();
    }
}
