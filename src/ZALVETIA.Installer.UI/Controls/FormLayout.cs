/*
 * Builds a single-column form inside a scrollable panel. Each Add* builder wraps its content in a
 * row control, registers a fitter closure for that row and pushes the row onto the host. Reflow
 * walks the host's rows in the order they were added, calls each row's fitter with the computed
 * form width so the row sets its own height and inner layout, then stacks the rows top to bottom
 * and assigns tab order. Fitters and per-host re-entry gates are kept in ConditionalWeakTables
 * keyed by control, so they do not keep a control alive. Reflow runs after every push, on host
 * resize, on handle creation, on DPI change and whenever a row's visibility changes.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZALVETIA.Installer.UI;

/// <summary>
/// Single-column, fully DPI-scaled layout for the installer wizard:
/// <code>
/// [ ——— content (vertical scroll) ———————————]
/// [ Label ] [ … field … ]                [ trailing button? ]
/// [ Label ] [ … field … ]                …
/// [ ——— action bar ——— ]
/// </code>
/// </summary>
public static class FormLayout
{
    /// <summary>
    /// Initial width of the label column; check rows, hints and action rows start
    /// their content after it.
    /// </summary>
    public const int LabelColumnWidth = 200;

    public const int FieldGap = 12;
    public const int BottomMargin = 8;
    public const int RowGap = 8;

    public const int ContentMinWidth = 640;
    /// <summary>
    /// Fallback width in DIPs that Reflow uses when the host's client area is too narrow to lay out
    /// against.
    /// </summary>
    public const int ContentPreferredWidth = 980;
    public const int ContentWidth = 980;

    /// <summary>
    /// Row to fitter: the closure receives the form width in pixels and must leave the row's Height
    /// final, because Reflow reads it straight afterwards.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Action<int>> Fitters = new();
    /// <summary>
    /// Host to re-entry flag; an entry also marks a host that Reflow has run on, which is how
    /// ReflowTree recognises hosts.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, ReflowGate> Gates = new();

    /// <summary>
    /// A class rather than a bool so the flag can be flipped in place on the instance stored in the
    /// table.
    /// </summary>
    private sealed class ReflowGate
    {
        public bool Busy;
    }

    /// <summary>
    /// Scrollable host that the row builders fill. Its padding is rescaled and the rows
    /// are reflowed when the handle is created, the DPI changes or the host is resized.
    /// </summary>
    public static Panel CreateHost()
    {
        var host = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = DarkTheme.Back
        };

        // Padding depends on the host's DPI, so it is rescaled and the rows reflowed whenever that
        // DPI may have changed.
        void SetPadding()
        {
            host.Padding = new Padding(DarkTheme.Scale(host, DarkTheme.PanelPadding));
            Reflow(host);
        }

        host.HandleCreated += (_, _) => SetPadding();
        host.DpiChangedAfterParent += (_, _) => SetPadding();
        host.Resize += (_, _) => Reflow(host);
        // Run once now so the host has padding and a gate before any row is pushed; the handlers
        // repeat it after handle creation or a DPI change.
        SetPadding();
        return host;
    }

    /// <summary>
    /// Reflows every host under <paramref name="root"/> that has already been laid out
    /// once, including nested hosts.
    /// </summary>
    public static void ReflowTree(Control root)
    {
        if (root.IsDisposed)
        {
            return;
        }

        // TryGetValue only tests for an entry without creating one, so ordinary controls are not
        // reflowed but are still descended into, which reaches nested hosts.
        if (Gates.TryGetValue(root, out _))
        {
            Reflow(root);
        }

        foreach (Control child in root.Controls)
        {
            ReflowTree(child);
        }
    }

    /// <summary>
    /// Lays out the host as a form. Row widths mirror the host's current client size, so a
    /// resize reflows the content.
    /// </summary>
    public static void Reflow(Control host)
    {
        // The layout is computed against the host's CURRENT scroll position. Re-entry is
        // blocked with a Busy flag, and AutoScrollMinSize is written LAST, after every
        // child's position is final, so the scroll recalculation does not see mid-layout state.
        if (host.IsDisposed || host is not ScrollableControl scrollHost)
        {
            return;
        }

        var gate = Gates.GetValue(host, _ => new ReflowGate());
        if (gate.Busy)
        {
            return;
        }

        gate.Busy = true;
        try
        {
            // Usable width inside the padding, e.g. a 1000 px client with 24 px padding on each
            // side gives 952.
            int width = host.ClientSize.Width - host.Padding.Horizontal;

            // Below 80 scaled pixels the host is treated as not yet sized and the rows are laid
            // out at the preferred width instead.
            if (width < DarkTheme.Scale(host, 80))
            {
                width = DarkTheme.Scale(host, ContentPreferredWidth);
            }

            int formWidth = Math.Min(width, DarkTheme.Scale(host, DarkTheme.ContentMaxDip));
            // Raises the width back to at least 360 scaled pixels, but never past the available
            // width, for the case where the scaled cap is smaller than that.
            formWidth = Math.Max(formWidth, Math.Min(width, DarkTheme.Scale(host, 360)));
            int left = host.Padding.Left;
            int top = host.Padding.Top;
            // AutoScrollPosition is negative once scrolled, and SetBounds takes client
            // coordinates; adding it keeps rows at their logical offsets, e.g. scrolled down 150
            // px with top 24 puts the first row at -126.
            Point scroll = scrollHost.AutoScrollPosition;

            int tabIndex = 0;
            // PushRow moves each new row to index 0, so walking from the highest index down visits
            // rows in the order they were added.
            for (int i = host.Controls.Count - 1; i >= 0; i--)
            {
                Control row = host.Controls[i];

                // Hidden rows take no space and no tab index; PushRow's VisibleChanged handler
                // reflows when one is shown again.
                if (!row.Visible)
                {
                    continue;
                }

                // The fitter runs before SetBounds so the row's Height already matches the new
                // width.
                if (Fitters.TryGetValue(row, out Action<int>? fit))
                {
                    fit(formWidth);
                }

                row.SetBounds(left + scroll.X, top + scroll.Y, formWidth, Math.Max(1, row.Height));
                row.TabIndex = tabIndex++;
                top += row.Height;
            }

            // Width 0 keeps horizontal scrolling off; top is in logical coordinates, so the height
            // is the full content bottom plus bottom padding.
            scrollHost.AutoScrollMinSize = new Size(0, top + host.Padding.Bottom);
        }
        finally
        {
            // Cleared in finally so a throwing fitter does not leave the host locked out of every
            // later reflow.
            gate.Busy = false;
        }
    }

    private static void SetFitter(Control row, Action<int> fit)
    {
        // ConditionalWeakTable.Add throws on a key that is already present, so a row control can
        // pass through one builder only once.
        Fitters.Add(row, fit);
    }

    private static void PushRow(Control host, Control row)
    {
        // Docking and anchoring are turned off so that Reflow's SetBounds is the only thing
        // positioning the row.
        row.Dock = DockStyle.None;
        row.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        host.Controls.Add(row);
        // Newest row goes to index 0; Reflow reads the collection backwards, so display order
        // equals call order.
        host.Controls.SetChildIndex(row, 0);
        row.VisibleChanged += (_, _) => Reflow(host);
        // Reflowing right away runs the new row's fitter, so the row has a real height before the
        // next builder call.
        Reflow(host);
    }

    public static void AddPageHeader(Control host, string title, string subtitle)
    {
        Label titleLabel = new() { Text = title, AutoSize = true, Location = new Point(0, 0), BackColor = Color.Transparent };
        ThemeHelpers.UseFont(titleLabel, DarkTheme.HeaderFont);
        ThemeHelpers.UseFore(titleLabel, DarkTheme.Fore);

        Label? subLabel = null;

        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            subLabel = new() { Text = subtitle, AutoSize = true, BackColor = Color.Transparent };
            ThemeHelpers.UseFont(subLabel, DarkTheme.DefaultFont);
            ThemeHelpers.UseFore(subLabel, DarkTheme.Muted);
        }

        Panel box = new() { Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Color.Transparent };
        box.Controls.Add(titleLabel);

        if (subLabel != null)
        {
            box.Controls.Add(subLabel);
        }

        SetFitter(box, width =>
        {
            int titleHeight = TextRenderer.MeasureText(title, titleLabel.Font).Height;
            // A zero height in MaximumSize leaves height free, so the AutoSize label wraps at the
            // row width rather than overflowing it.
            titleLabel.MaximumSize = new Size(Math.Max(40, width), 0);
            int subHeight = 0;

            if (subLabel != null)
            {
                int subWidth = Math.Max(40, width);
                subLabel.MaximumSize = new Size(subWidth, 0);
                subHeight = TextRenderer.MeasureText(subtitle, subLabel.Font, new Size(subWidth, int.MaxValue), TextFormatFlags.WordBreak).Height;
                subLabel.Location = new Point(0, titleHeight + DarkTheme.Scale(box, 8));
            }

            box.Height = titleHeight + (subHeight > 0 ? DarkTheme.Scale(box, 8) + subHeight : 0) + DarkTheme.Scale(box, FieldGap);
        });
        PushRow(host, box);
    }

    public static void AddSection(Control host, string text)
    {
        Label label = new() { Text = text, AutoSize = true, BackColor = Color.Transparent };
        ThemeHelpers.UseFont(label, DarkTheme.SectionFont);
        ThemeHelpers.UseFore(label, DarkTheme.Muted);

        Panel box = new() { Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Color.Transparent };
        box.Controls.Add(label);

        // The width is ignored; the row is a fixed 10 scaled pixels above the text and 6 below.
        SetFitter(box, _ =>
        {
            int textHeight = TextRenderer.MeasureText(text, label.Font).Height;
            label.Location = new Point(0, DarkTheme.Scale(box, 10));
            box.Height = DarkTheme.Scale(box, 10) + textHeight + DarkTheme.Scale(box, 6);
        });
        PushRow(host, box);
    }

    public static void AddRow(Control host, string labelText, Control field, Control? trailing = null)
    {
        // A multiline TextBox gets a taller row, at least 84 scaled pixels, in the fitter.
        bool multiline = field is TextBox fieldBox && fieldBox.Multiline;
        Label label = new()
        {
            Text = labelText,
            AutoSize = false,
            AutoEllipsis = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent
        };
        ThemeHelpers.UseFont(label, DarkTheme.DefaultFont);
        ThemeHelpers.UseFore(label, DarkTheme.Fore);

        TableLayoutPanel table = new TableLayoutPanel
        {
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Color.Transparent,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            ColumnCount = trailing == null ? 2 : 3,
            RowCount = 1
        };
        // Unscaled starting width; the fitter replaces it with the measured label column width.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LabelColumnWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        if (trailing != null)
        {
            // Initial width only; the fitter sets the real width from the button's measured size.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
        }

        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        table.Controls.Add(label, 0, 0);
        field.Margin = Padding.Empty;
        field.Dock = DockStyle.None;
        field.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        if (field is ComboBox combo)
        {
            // The combo sits in its own panel so it can be centred vertically at its painted
            // height, with a small inset on the right.
            Panel comboHost = new()
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Margin = Padding.Empty
            };
            combo.Dock = DockStyle.None;
            combo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            comboHost.Controls.Add(combo);
            comboHost.Resize += (_, _) =>
            {
                // Centres the combo at the larger of its own and the theme's painted height, e.g.
                // a 40 px cell and a 30 px field give y = 5, and narrows it by 8 scaled pixels.
                int painted = DarkTheme.ControlHeight(combo);
                ThemeHelpers.FitComboBox(combo, painted);
                int fieldHeight = Math.Max(combo.Height, painted);
                // Width never drops below 40 px even in a very narrow cell.
                combo.SetBounds(0, Math.Max(0, (comboHost.Height - fieldHeight) / 2), Math.Max(40, comboHost.Width - DarkTheme.Scale(combo, 8)), fieldHeight);
            };
            table.Controls.Add(comboHost, 1, 0);
        }
        else
        {
            table.Controls.Add(field, 1, 0);
        }

        if (trailing != null)
        {
            trailing.Dock = DockStyle.None;
            trailing.Anchor = AnchorStyles.Top | AnchorStyles.Left; // floats at top-left, never DockStyle.Fill
            Panel trailHost = new()
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Margin = Padding.Empty
            };
            trailHost.Controls.Add(trailing);
            trailHost.Resize += (_, _) =>
            {
                int buttonHeight = trailing.Height;
                int trailY = Math.Max(0, (trailHost.Height - buttonHeight) / 2);
                // Centred vertically in its cell and inset 8 scaled pixels from the cell's left
                // edge.
                trailing.Location = new Point(DarkTheme.Scale(trailHost, 8), trailY);
            };
            table.Controls.Add(trailHost, 2, 0);
        }

        SetFitter(table, width =>
        {
            int controlHeight = DarkTheme.ControlHeight(table);
            int verticalPad = DarkTheme.Scale(table, 8);
            int trailingWidth = 0;

            // Only a Button trailing is sized here; any other trailing control keeps the starting
            // 120 px column and trailingWidth stays 0.
            if (trailing is Button trailButton)
            {
                Size trailText = TextRenderer.MeasureText(trailButton.Text, trailButton.Font);
                int fitWidth = trailText.Width + DarkTheme.Scale(table, 28);
                // A button whose text is an ellipsis gets the browse-button minimum; other buttons
                // get the general button minimum.
                int minWidth = trailButton.Text is "…" or "..." ? DarkTheme.Scale(table, DarkTheme.BrowseButtonWidth) : DarkTheme.Scale(table, DarkTheme.ButtonMinWidth);
                trailButton.Height = controlHeight;
                trailButton.Width = Math.Max(minWidth, fitWidth);
                trailButton.Padding = new Padding(DarkTheme.Scale(table, FieldGap), 0, DarkTheme.Scale(table, FieldGap), 0);
                trailingWidth = trailButton.Width + DarkTheme.Scale(table, 16);
                // Column 2 exists only when a trailing control was given, which this branch
                // guarantees.
                table.ColumnStyles[2].Width = trailingWidth;
            }

            int rowMinimum = DarkTheme.Scale(table, 180);
            Size labelSize = TextRenderer.MeasureText(labelText, label.Font);
            int labelMinimum = labelSize.Width + DarkTheme.Scale(table, 20);
            // maxLeft leaves 180 scaled pixels for the field plus the trailing width, but never
            // drops below 120.
            int maxLeft = Math.Max(DarkTheme.Scale(table, 120), width - trailingWidth - rowMinimum);
            // At 100% with width 900, trailingWidth 100 and a 150 px label: labelMinimum 170,
            // maxLeft 620, so leftWidth is 170 and the label wraps within 158 px.
            int leftWidth = Math.Min(Math.Max(DarkTheme.Scale(table, 96), labelMinimum), maxLeft);
            int controlMaxWidth = Math.Max(40, leftWidth - DarkTheme.Scale(table, FieldGap));
            label.AutoSize = false;
            label.MaximumSize = new Size(controlMaxWidth, 0);
            label.MinimumSize = new Size(0, 0);

            Size wrapped = TextRenderer.MeasureText(labelText, label.Font, new Size(controlMaxWidth, int.MaxValue), TextFormatFlags.WordBreak);
            int labelHeight = wrapped.Height;

            int height = multiline
                ? Math.Max(DarkTheme.Scale(table, 84), controlHeight)
                : controlHeight;
            // A label that wraps to several lines makes the whole row taller than one control
            // height.
            height = Math.Max(height, labelHeight);
            table.ColumnStyles[0].Width = leftWidth;

            // TextBoxes get a height cap so a single-line box stretches to the row height; combos
            // are skipped because their host panel's Resize handler sizes them.
            if (field is TextBox box)
            {
                box.MinimumSize = new Size(DarkTheme.Scale(table, 80), 0);
                box.MaximumSize = new Size(16000, height);
                box.Height = height;
            }
            else if (field is not ComboBox)
            {
                field.Height = height;
            }

            // The extra 8 scaled pixels separate this row from the next.
            table.Height = height + verticalPad;
            label.Margin = new Padding(0, 0, DarkTheme.Scale(table, FieldGap), 0);
        });
        PushRow(host, table);
    }

    public static void AddCheckRow(Control host, CheckBox check)
    {
        ThemeHelpers.UseFont(check, DarkTheme.DefaultFont);
        ThemeHelpers.UseFore(check, DarkTheme.Fore);
        check.AutoSize = true;
        check.BackColor = Color.Transparent;

        Panel row = new() { Margin = Padding.Empty, BackColor = Color.Transparent };
        row.Controls.Add(check);

        SetFitter(row, _ =>
        {
            // Lines the checkbox up with the field column of AddRow rows, at LabelColumnWidth +
            // FieldGap scaled.
            int left = DarkTheme.Scale(row, LabelColumnWidth + FieldGap);
            int top = DarkTheme.Scale(row, 6);
            check.Location = new Point(left, top);
            row.Height = top + Math.Max(check.Height, DarkTheme.ControlHeight(row)) + DarkTheme.Scale(row, 8);
        });
        PushRow(host, row);
    }

    public static void AddHint(Control host, string text)
    {
        Label label = new() { Text = text, AutoSize = true, BackColor = Color.Transparent };
        ThemeHelpers.UseFont(label, DarkTheme.DefaultFont);
        ThemeHelpers.UseFore(label, DarkTheme.Muted);

        Panel row = new() { Margin = Padding.Empty, BackColor = Color.Transparent };
        row.Controls.Add(label);

        SetFitter(row, width =>
        {
            int left = DarkTheme.Scale(row, LabelColumnWidth + FieldGap);
            // The hint starts in the field column and wraps in the remaining width, at least 80
            // px.
            int controlWidth = Math.Max(80, width - left);
            label.AutoSize = false;
            label.Location = new Point(left, DarkTheme.Scale(row, 2));
            int labelHeight = TextRenderer.MeasureText(text, label.Font, new Size(controlWidth, int.MaxValue), TextFormatFlags.WordBreak).Height;
            label.Size = new Size(controlWidth, Math.Max(1, labelHeight));
            // The row height comes from the wrapped measurement, plus 16 scaled pixels, so long
            // hints push later rows down.
            row.Height = labelHeight + DarkTheme.Scale(row, 16);
        });
        PushRow(host, row);
    }

    public static void AddActions(Control host, params Control[] buttons)
    {
        // Buttons are placed left to right after the label column with a FieldGap
        // gap between them, wrapping to a new line when the next one would pass the row width.
        Panel row = new() { BackColor = Color.Transparent, Margin = Padding.Empty };

        foreach (Control button in buttons)
        {
            button.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            button.Margin = Padding.Empty;
            row.Controls.Add(button);
        }

        SetFitter(row, width =>
        {
            int left = DarkTheme.Scale(row, LabelColumnWidth);
            int gap = DarkTheme.Scale(row, FieldGap);
            // At least 80 scaled pixels past the label column, so a tiny width still leaves room
            // on each line.
            int maxRight = Math.Max(left + DarkTheme.Scale(row, 80), width);
            int x = left;
            int y = DarkTheme.Scale(row, 8);
            int rowHeight = 0;

            foreach (Control button in buttons)
            {
                if (button is Button native)
                {
                    Size textSize = TextRenderer.MeasureText(native.Text, native.Font);
                    int padding = DarkTheme.Scale(native, 14);
                    native.Height = Math.Max(DarkTheme.ControlHeight(native), textSize.Height + DarkTheme.Scale(native, FieldGap));
                    native.Padding = new Padding(padding, 0, padding, 0);
                    // Width is text + 2 × padding + FieldGap, never below the theme's button
                    // minimum.
                    native.Width = Math.Max(DarkTheme.Scale(native, DarkTheme.ButtonMinWidth), textSize.Width + padding * 2 + DarkTheme.Scale(native, FieldGap));
                }

                // The x > left test always places the first button of a line, even one wider than
                // the row, so wrapping cannot loop on blank lines. With left 200, width 600, 150
                // px buttons and 12 px gaps, the third button (x 524) would end at 674 and wraps.
                if (x > left && x + button.Width > maxRight)
                {
                    y += rowHeight + gap;
                    x = left;
                    rowHeight = 0;
                }

                button.SetBounds(x, y, button.Width, Math.Max(1, button.Height));
                x += button.Width + gap;
                rowHeight = Math.Max(rowHeight, button.Height);
            }

            // Bottom of the last line plus 8 scaled pixels; a call with no buttons gives a row of
            // two 8 px margins.
            row.Height = y + rowHeight + DarkTheme.Scale(row, 8);
        });
        PushRow(host, row);
    }

    public static void AddSpacer(Control host, int height = 24)
    {
        Panel spacer = new() { BackColor = Color.Transparent, Margin = Padding.Empty };
        // The DIP height is rescaled on every reflow, so a DPI change keeps the spacer
        // proportional.
        SetFitter(spacer, _ => spacer.Height = DarkTheme.Scale(spacer, height));
        PushRow(host, spacer);
    }


    /// <summary>
    /// Adds an arbitrary control as a content row inside a wrapper panel. A button is sized
    /// from its text; any other control takes the full row width and at least the scaled
    /// <paramref name="height"/>. Use it for chooser buttons or any free content.
    /// </summary>
    public static void AddCustomRow(Control host, Control row, int height = 44)
    {
        Panel wrap = new() { BackColor = Color.Transparent, Margin = Padding.Empty };
        row.Dock = DockStyle.None;
        row.Anchor = AnchorStyles.Left | AnchorStyles.Top;
        wrap.Controls.Add(row);

        SetFitter(wrap, width =>
        {
            if (row is Button buttonRow)
            {
                Size textSize = TextRenderer.MeasureText(buttonRow.Text, buttonRow.Font);
                int padding = DarkTheme.Scale(buttonRow, 14);
                buttonRow.Height = Math.Max(DarkTheme.ControlHeight(buttonRow), textSize.Height + DarkTheme.Scale(buttonRow, FieldGap));
                buttonRow.Padding = new Padding(padding, 0, padding, 0);
                // Sized from its text like action buttons, but with the primary-button minimum
                // width.
                buttonRow.Width = Math.Max(DarkTheme.Scale(buttonRow, DarkTheme.PrimaryButtonMinWidth), textSize.Width + padding * 2 + DarkTheme.Scale(buttonRow, FieldGap));
            }
            else
            {
                // Non-button content is stretched to the full form width.
                row.Width = Math.Max(1, width);
            }

            row.Location = Point.Empty;
            // Buttons are at least one control height tall; other content is at least the scaled
            // height argument. The wrapper adds 8 scaled pixels below either.
            int target = row is Button ? Math.Max(row.Height, DarkTheme.ControlHeight(row)) : Math.Max(row.Height, DarkTheme.Scale(wrap, height));
            wrap.Height = target + DarkTheme.Scale(wrap, 8);
        });
        PushRow(host, wrap);
    }
    // Overloads for TableLayoutPanel hosts; they forward to the Control versions.
    public static void AddPageHeader(TableLayoutPanel t, string title, string subtitle) => AddPageHeader(t as Control, title, subtitle);
    /// <summary>
    /// The `as Control` casts make each call bind to the Control overload; without them each
    /// overload would resolve to itself.
    /// </summary>
    public static void AddSection(TableLayoutPanel t, string text) => AddSection(t as Control, text);
    public static void AddRow(TableLayoutPanel t, string labelText, Control field, Control? trailing = null) => AddRow(t as Control, labelText, field, trailing);
    public static void AddCheckRow(TableLayoutPanel t, CheckBox check) => AddCheckRow(t as Control, check);
    public static void AddHint(TableLayoutPanel t, string text) => AddHint(t as Control, text);
    public static void AddActions(TableLayoutPanel t, params Control[] buttons) => AddActions(t as Control, buttons);
    public static void AddSpacer(TableLayoutPanel t, int height = 24) => AddSpacer(t as Control, height);
}
