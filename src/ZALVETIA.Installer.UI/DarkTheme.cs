using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZALVETIA.Installer.UI;

/// <summary>Central dark palette - no light-mode defaults on inputs or lists.</summary>
public static class DarkTheme
{
    /// <summary>Spacing ladder.</summary>
    public const int SpaceXs = 6;
    public const int SpaceSm = 10;
    public const int SpaceMd = 14;
    public const int SpaceLg = 22;
    public const int SpaceXl = 32;

    /// <summary>
    /// Layout constants are 96 DPI design px. Pass them through Scale before applying them to
    /// controls.
    /// </summary>
    public const int NavWidth = 238;
    /// <summary>Installer page 2/3: canonical tool list and detail both start here (client width).</summary>
    public const int ListDetailLeft = 300;
    public const int ToolbarHeight = 48;
    public const int LogHeight = 168;
    public const int LogHeaderHeight = 40;
    /// <summary>Sidebar nav row height (Copilot / ms-settings density).</summary>
    public const int NavItemHeight = 40;
    public const int NavHeaderHeight = 40;
    /// <summary>Action button height — ms-settings compact / JetBrains toolbar.</summary>
    public const int ButtonHeight = 36;
    /// <summary>Secondary Install/Back action width (page footer).</summary>
    public const int ButtonMinWidth = 108;
    /// <summary>Primary page action width (Refresh catalog).</summary>
    public const int PrimaryButtonMinWidth = 132;
    public const int BrowseButtonWidth = 44;

    /// <summary>Controls.labelMinWidth — OfferHome/Tools fixed key column.</summary>
    public const int LabelMinWidth = 150;

    /// <summary>Controls.fieldHeight (32px card).</summary>
    public const int FieldHeight = 32;

    /// <summary>Controls.formRowHeight (8px grid).</summary>
    public const int FormRowHeight = 48;

    /// <summary>Controls.formRowHeightTall — Installer mode row.</summary>
    public const int FormRowHeightTall = 96;

    /// <summary>Panels.padding — drag bar, log, OfferHome content.</summary>
    public const int PanelPadding = 32;
    public const int WindowDefaultW = 1500;
    public const int WindowDefaultH = 960;

    /// <summary>Installer minimum at 100% DPI (resizable; default opens at <see cref="WindowDefaultH"/>).</summary>
    public const int WindowMinW = 1200;
    public const int WindowMinH = 780;

    public static Color Back { get; } = Color.FromArgb(0x2E, 0x2E, 0x32);
    public static Color Control { get; } = Color.FromArgb(0x40, 0x40, 0x46);
    public static Color Fore { get; } = Color.FromArgb(0xF4, 0xF4, 0xF6);
    public static Color Border { get; } = Color.FromArgb(0x5A, 0x5A, 0x60);

    /// <summary>Primary action — IntelliJ Install button red (#F4161E).</summary>
    public static Color Accent { get; } = Color.FromArgb(0xF4, 0x16, 0x1E);

    public static Color AccentHover { get; } = Color.FromArgb(0xFF, 0x40, 0x46);

    /// <summary>Selected list row — #6E2428 deep crimson.</summary>
    public static Color Selection { get; } = Color.FromArgb(0x6E, 0x24, 0x28);

    public static Color Muted { get; } = Color.FromArgb(0xBC, 0xBC, 0xC4);
    public static Color Error { get; } = Color.FromArgb(0xE8, 0x58, 0x58);
    public static Color Success { get; } = Color.FromArgb(0x4E, 0xC9, 0xB0);
    public static Color Warning { get; } = Color.FromArgb(0xDC, 0xB4, 0x3C);
    public static Color MenuBack { get; } = Color.FromArgb(0x26, 0x26, 0x2A);
    /// <summary>Sidebar nav column — IntelliJ Welcome dark left rail.</summary>
    public static Color NavBack { get; } = Color.Black;
    public static Color NavHover { get; } = Color.FromArgb(0x1C, 0x1C, 0x20);
    public static Color NavCurrent { get; } = Color.FromArgb(0x22, 0x22, 0x26);
    public static Color LogBg { get; } = Color.FromArgb(0x1C, 0x1C, 0x20);
    public static Color RowAlt { get; } = Color.FromArgb(0x38, 0x38, 0x3E);
    public static Color BtnHover { get; } = Color.FromArgb(0x46, 0x46, 0x4B);

    /// <summary>Text on primary accent buttons — pure white.</summary>
    public static Color TextOnAccent { get; } = Color.White;

    /// <summary>Keyboard focus rings — accent, not blue (IntelliJ style).</summary>
    public static Color FocusRing { get; } = Color.FromArgb(0xF4, 0x16, 0x1E);

    /// <summary>Disabled button/control content.</summary>
    public static Color DisabledFore { get; } = Color.FromArgb(0xB0, 0xB0, 0xB8);
    public static Color DisabledBack { get; } = Color.FromArgb(0x20, 0x20, 0x24);

    /// <summary>
    /// Fonts are shared static instances used by every control that reads them.
    /// </summary>
    public static Font DefaultFont { get; } = new("Segoe UI", 9.75f, FontStyle.Regular, GraphicsUnit.Point);

    /// <summary>Nav brand — wiki/DESIGN.md Nav.navTitleFont, not document H1.</summary>
    public static Font HeaderFont { get; } = new("Segoe UI Semibold", 12f, FontStyle.Bold, GraphicsUnit.Point);
    public static Font RailTitleFont { get; } = new("Segoe UI Semibold", 12f, FontStyle.Bold, GraphicsUnit.Point);
    public static Font RailVersionFont { get; } = new("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
    /// <summary>Title-bar chrome glyphs (minimize / maximize / close).</summary>
    public static Font ChromeFont { get; } = new("Segoe MDL2 Assets", 10f, FontStyle.Regular, GraphicsUnit.Point);
    /// <summary>Sidebar nav item label.</summary>
    public static Font NavFont { get; } = new("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point);
    /// <summary>OfferHome / Page section title leading label.</summary>
    public static Font SectionFont { get; } = new("Segoe UI Semibold", 10f, FontStyle.Bold, GraphicsUnit.Point);
    public static Font LogFont { get; } = new("Consolas", 9.5f, FontStyle.Regular, GraphicsUnit.Point);

    /// <summary>Scale design-grid px for the monitor that owns the control (WinForms DPI, never below 100%).</summary>
    public static int Scale(Control? c, int px)
    {
        // 96 DPI is the 100% baseline that every design-grid px value is written against.
        int dpi = 96;
        // A null or disposed control falls back to 96, so scaling still works before a handle
        // exists or after teardown.
        if (c != null && !c.IsDisposed)
        {
            int deviceDpi = c.DeviceDpi;
            // Reports below 96 are ignored and keep the 100% baseline.
            if (deviceDpi >= 96) dpi = deviceDpi;
        }
        return ScaleDpi(dpi, px);
    }

    public static int ScaleDpi(int dpi, int px)
    {
        // Clamps here as well, so callers that pass a raw DPI can never shrink a design value
        // below its 100% size.
        if (dpi < 96) dpi = 96;
        // Rounds half away from zero, so 7 px at 144 DPI (10.5) becomes 11, not the 10 that
        // banker's rounding would give. 14 px at 144 DPI gives exactly 21.
        return (int)Math.Round(px * (dpi / 96.0), MidpointRounding.AwayFromZero);
    }

    /// <summary>Comfortable control height that fits a line of text (prevents overlap at high DPI).</summary>
    public static int ControlHeight(Control c)
    {
        // "Ag" covers both an ascender and a descender, so the measured height spans a full text
        // line in the shared default font.
        int text = TextRenderer.MeasureText("Ag", DefaultFont).Height;
        // The larger of the scaled button height and the text plus 12 scaled px wins. At 96 DPI
        // this is at least 36, and it grows when the measured text line is taller than 24.
        return Math.Max(Scale(c, ButtonHeight), text + Scale(c, 12));
    }

    /// <summary>Canon window width / property column.</summary>
    public const int ContentMaxDip = 1100;
}
