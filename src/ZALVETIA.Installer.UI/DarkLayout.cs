/*
 * Builds the dark-themed WinForms pieces of the installer UI: split panes, banners, labels,
 * fields, buttons, toolbars, empty states and a stacked editor column. Each factory creates its
 * controls, applies DarkTheme colours and fonts, and attaches handlers for handle creation, resize
 * and DPI change that redo the layout from unscaled design values through DarkTheme.Scale. Two
 * weak tables hold state that lives as long as each control. RequestedWidths holds each button's
 * requested width for FitButton. StackFit holds each field row's re-layout callback for
 * FitStacked. EditorColumn calls FitStacked on each visible child and then stacks the children one
 * below another.
 */
using System.Runtime.CompilerServices;

namespace ZALVETIA.Installer.UI;

public static class DarkLayout
{
    // RequestedWidths remembers each button's requested width so every DPI fit recomputes from it;
    // StackFit holds the per-control fit callback used by FitStacked.
    private static readonly ConditionalWeakTable<Button, StrongBox<int>> RequestedWidths = new();
    /// <summary>
    /// ConditionalWeakTable entries do not keep their key alive, and Add throws if the key is
    /// already present, so each control must be registered exactly once.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Action<int>> StackFit = new();

    public static Panel CreateLeftRight(Control left, Control right, int leftWidth = 0)
    {
        // A zero or negative width falls back to the theme's list/detail left width; the value
        // kept here is unscaled and is rescaled on every DPI event below.
        if (leftWidth <= 0) leftWidth = DarkTheme.ListDetailLeft;
        left.Dock = DockStyle.Fill;
        right.Dock = DockStyle.Fill;

        // The 1px right padding here and the 1px left padding on the right host let the shell's
        // border colour show through as a divider between the two panes.
        var leftHost = new Panel
        {
            Dock = DockStyle.Left,
            Width = leftWidth,
            BackColor = DarkTheme.Back,
            Padding = new Padding(0, 0, 1, 0),
            TabIndex = 0,
        };
        leftHost.Controls.Add(left);

        var rightHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = DarkTheme.Back,
            Padding = new Padding(1, 0, 0, 0),
            TabIndex = 1,
        };
        rightHost.Controls.Add(right);

        var shell = new Panel { Dock = DockStyle.Fill, BackColor = DarkTheme.Border };
        // The Fill host is added before the Left host so the Left host docks first and the Fill
        // host takes only the remaining space.
        shell.Controls.Add(rightHost);
        shell.Controls.Add(leftHost);
        // Scaling always starts from the original leftWidth, never from the current Width, so
        // repeated DPI changes do not compound.
        shell.HandleCreated += (_, _) => leftHost.Width = DarkTheme.Scale(shell, leftWidth);
        shell.DpiChangedAfterParent += (_, _) => leftHost.Width = DarkTheme.Scale(shell, leftWidth);
        leftHost.Width = DarkTheme.Scale(shell, leftWidth);
        return shell;
    }

    public static Label CreateHeader(string text)
    {
        var lbl = new Label { Text = text, AutoSize = true, Margin = new Padding(0, 0, 0, 14) };
        lbl.UseFont(DarkTheme.HeaderFont);
        lbl.UseFore(DarkTheme.Fore);
        return lbl;
    }

    public static Control CreatePageBanner(string title, string subtitle)
    {
        var titleLabel = new Label { Text = title, AutoSize = true, BackColor = Color.Transparent };
        titleLabel.UseFont(DarkTheme.HeaderFont);
        titleLabel.UseFore(DarkTheme.Fore);

        var subLabel = new Label { Text = subtitle, AutoSize = true, BackColor = Color.Transparent };
        subLabel.UseFont(DarkTheme.DefaultFont);
        subLabel.UseFore(DarkTheme.Muted);

        var banner = new Panel { Dock = DockStyle.Top, BackColor = DarkTheme.Back };
        banner.Controls.Add(titleLabel);
        banner.Controls.Add(subLabel);
        // Layout reruns on handle creation, resize and DPI change because wrapping width and font
        // metrics all depend on them.
        banner.HandleCreated += (_, _) => LayoutBannerText();
        banner.Resize += (_, _) => LayoutBannerText();
        banner.DpiChangedAfterParent += (_, _) => LayoutBannerText();
        return banner;

        void LayoutBannerText()
        {
            var pad = DarkTheme.Scale(banner, 22);
            // The text width is the client width less padding on both sides, never below 120, so a
            // collapsed banner still measures sensible wrapped heights.
            var w = Math.Max(120, banner.ClientSize.Width - pad * 2);

            // A MaximumSize with zero height lets the AutoSize label wrap at w, and MeasureText
            // with WordBreak at the same width gives the wrapped height used for stacking.
            titleLabel.MaximumSize = new Size(w, 0);
            titleLabel.Location = new Point(pad, pad);
            var titleH = TextRenderer.MeasureText(title, titleLabel.Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak).Height;

            subLabel.MaximumSize = new Size(w, 0);
            subLabel.Location = new Point(pad, pad + titleH + DarkTheme.Scale(banner, 6));
            var subH = TextRenderer.MeasureText(subtitle, subLabel.Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak).Height;

            // Height is pad + title + gap + subtitle + pad; with a scaled pad of 22, a scaled gap
            // of 6, a 30-high title and an 18-high subtitle the banner is 98 tall.
            banner.Height = pad + titleH + DarkTheme.Scale(banner, 6) + subH + pad;
        }
    }

    public static Control CreatePageHeader(string title, string subtitle)
    {
        var host = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 22), BackColor = Color.Transparent };
        host.Controls.Add(new Label { Text = title, Font = DarkTheme.HeaderFont, ForeColor = DarkTheme.Fore, AutoSize = true, Margin = new Padding(0, 0, 0, 8) });
        // A blank or null subtitle adds no second label, so the header then holds only the title.
        if (!string.IsNullOrWhiteSpace(subtitle)) host.Controls.Add(new Label { Text = subtitle, Font = DarkTheme.DefaultFont, ForeColor = DarkTheme.Muted, AutoSize = true, MaximumSize = new Size(1000, 0), Margin = new Padding(0, 0, 0, 4) });
        return host;
    }

    public static Label CreateSectionLabel(string text) => new()
    {
        Text = text,
        Font = DarkTheme.SectionFont,
        ForeColor = DarkTheme.Muted,
        AutoSize = true,
        Margin = new Padding(0, 22, 0, 10),
    };

    /// <summary>
    /// Hint-only variant: no button is passed on, so ctaHint, when not blank, is shown as
    /// accent-coloured text.
    /// </summary>
    public static Control CreateEmptyState(string title, string body, string? ctaHint = null)
        => CreateEmptyState(title, body, ctaHint, null, null);

    /// <summary>
    /// Action variant: no hint is passed on, so the panel shows a primary button wired to onAction.
    /// </summary>
    public static Control CreateEmptyState(string title, string body, string actionText, EventHandler onAction)
        => CreateEmptyState(title, body, null, actionText, onAction);

    private static Control CreateEmptyState(string title, string body, string? ctaHint, string? actionText, EventHandler? onAction)
    {
        var host = new Panel { Dock = DockStyle.Fill, BackColor = DarkTheme.Back, Name = "EmptyState" };

        var titleLabel = new Label { Text = title, AutoSize = true, BackColor = Color.Transparent };
        titleLabel.UseFont(DarkTheme.HeaderFont);
        titleLabel.UseFore(DarkTheme.Fore);

        var bodyLabel = new Label { Text = body, AutoSize = true, BackColor = Color.Transparent };
        bodyLabel.UseFont(DarkTheme.DefaultFont);
        bodyLabel.UseFore(DarkTheme.Muted);

        host.Controls.Add(titleLabel);
        host.Controls.Add(bodyLabel);
        Label? hint = null;
        Button? action = null;

        // When onAction is set a call-to-action button is rendered instead of the hint label.
        if (onAction == null && !string.IsNullOrWhiteSpace(ctaHint))
        {
            hint = new Label { Text = ctaHint, AutoSize = true, BackColor = Color.Transparent };
            hint.UseFont(DarkTheme.DefaultFont);
            hint.UseFore(DarkTheme.Accent);
            host.Controls.Add(hint);
        }

        // If onAction is set but actionText is blank, neither a hint nor a button is added,
        // because the hint branch above requires onAction to be null.
        if (onAction != null && !string.IsNullOrWhiteSpace(actionText))
        {
            action = CreateButton(actionText!, primary: true);
            action.Click += onAction;
            host.Controls.Add(action);
        }

        host.HandleCreated += (_, _) => LayoutText();
        host.Resize += (_, _) => LayoutText();
        host.DpiChangedAfterParent += (_, _) => LayoutText();
        return host;

        // The title, the body and then the hint or the button are stacked from the top, each
        // wrapping at the padded client width (at least 160). The y position advances by each
        // measured wrapped height plus a scaled gap. The hint and the button share the last y
        // because only one of them can exist.
        void LayoutText()
        {
            var pad = DarkTheme.Scale(host, DarkTheme.PanelPadding);
            var w = Math.Max(160, host.ClientSize.Width - pad * 2);
            var y = pad;

            titleLabel.MaximumSize = new Size(w, 0);
            titleLabel.Location = new Point(pad, y);
            y += TextRenderer.MeasureText(title, titleLabel.Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak).Height + DarkTheme.Scale(host, 8);

            bodyLabel.MaximumSize = new Size(w, 0);
            bodyLabel.Location = new Point(pad, y);
            y += TextRenderer.MeasureText(body, bodyLabel.Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak).Height + DarkTheme.Scale(host, 16);

            if (hint != null)
            {
                hint.MaximumSize = new Size(w, 0);
                hint.Location = new Point(pad, y);
            }

            if (action != null)
            {
                action.Location = new Point(pad, y);
            }
        }
    }

    public static Label CreateLabel(string text, int width = 0)
    {
        var label = new Label { Text = text, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        label.UseFont(DarkTheme.DefaultFont);
        label.UseFore(DarkTheme.Fore);

        // Sizes are recomputed when the handle is created and after DPI changes because font
        // metrics and Scale depend on the control's DPI; the text measured is the original
        // argument.
        label.HandleCreated += (_, _) => ResizeLabel();
        label.DpiChangedAfterParent += (_, _) => ResizeLabel();
        ResizeLabel();
        return label;

        void ResizeLabel()
        {
            // The height is the larger of a scaled 32 and the text's own height, which keeps
            // single-line labels aligned with field height.
            var lineHeight = Math.Max(DarkTheme.Scale(label, 32), TextRenderer.MeasureText(text, label.Font).Height);
            // The minimum width is the scaled requested width, or the theme's label minimum when
            // none is given, but never narrower than the text plus 8 scaled pixels.
            var minW = width > 0 ? Math.Max(DarkTheme.Scale(label, width), TextRenderer.MeasureText(text, label.Font).Width + DarkTheme.Scale(label, 8)) : Math.Max(DarkTheme.Scale(label, DarkTheme.LabelMinWidth), TextRenderer.MeasureText(text, label.Font).Width + DarkTheme.Scale(label, 8));
            label.MinimumSize = new Size(minW, lineHeight);
            label.Margin = new Padding(0, DarkTheme.Scale(label, 6), DarkTheme.Scale(label, 14), DarkTheme.Scale(label, 6));
        }
    }

    public static TextBox CreateTextBox(int width = 0)
    {
        var tb = new TextBox
        {
            Width = width > 0 ? width : 400,
            Height = DarkTheme.FieldHeight,
            BackColor = DarkTheme.Control,
            ForeColor = DarkTheme.Fore,
        };
        tb.BorderStyle = BorderStyle.FixedSingle;
        tb.Font = DarkTheme.DefaultFont;
        tb.Margin = new Padding(0, 6, 10, 6);
        return tb;
    }

    /// <summary>
    /// Sizes a themed button for its current DPI: height at least 36px, width at least 108px
    /// (or the requested width) and wide enough for the text. AutoSize stays off and the size is set explicitly.
    /// </summary>
    public static void FitButton(Button btn)
    {
        // A button not created through CreateButton has no entry, so box stays null and only the
        // theme minimum and the text width govern.
        RequestedWidths.TryGetValue(btn, out var box);

        var text = btn.Text ?? "";
        var content = TextRenderer.MeasureText(text, btn.Font);
        var px = DarkTheme.Scale(btn, 14);
        // The height is the larger of the scaled theme button height and the text height plus 12
        // scaled pixels, so large fonts still fit vertically.
        var height = Math.Max(DarkTheme.Scale(btn, DarkTheme.ButtonHeight), content.Height + DarkTheme.Scale(btn, 12));
        btn.Padding = new Padding(px, 0, px, 0);
        btn.Height = height;

        int width;
        // Ellipsis (browse) buttons are sized from the theme browse width and the text height
        // rather than the text width, keeping them compact.
        if (text == "…" || text == "...")
        {
            width = Math.Max(DarkTheme.Scale(btn, DarkTheme.BrowseButtonWidth), content.Height + DarkTheme.Scale(btn, 16));
        }
        else
        {
            // For example, text 60 wide with px 14 and an extra 12 gives 60+28+12 = 100; a scaled
            // minimum of 108 lifts that to 108, and a requested 150 gives 150.
            var contentWidth = content.Width + px * 2 + DarkTheme.Scale(btn, 12);
            var minCap = DarkTheme.Scale(btn, DarkTheme.ButtonMinWidth);
            var baseReq = box != null ? box.Value : 0;
            // The requested width is stored unscaled and is scaled on every call, so DPI changes
            // never compound previous results.
            width = baseReq <= 0
                ? Math.Max(minCap, contentWidth)
                : Math.Max(Math.Max(minCap, DarkTheme.Scale(btn, baseReq)), contentWidth);
        }
        btn.Width = width;
        // Margin is cleared because the hosting rows and toolbars position buttons with their own
        // gaps.
        btn.Margin = Padding.Empty;
    }

    public static Button CreateButton(string text, int width = 0, bool primary = false)
    {
        var btn = new Button
        {
            Text = text,
            AutoSize = false, // design-time width; DPI fit recomputes via FitButton
            TextAlign = ContentAlignment.MiddleCenter,
            AccessibleRole = AccessibleRole.PushButton,
        };
        btn.UseFont(DarkTheme.DefaultFont);
        var reqW = width;
        // Primary buttons are raised to at least the primary minimum width, even when a smaller
        // width or none is requested.
        if (primary && reqW < DarkTheme.PrimaryButtonMinWidth) reqW = DarkTheme.PrimaryButtonMinWidth;

        // Keep the requested width per button; FitButton reads it back on every fit.
        RequestedWidths.Add(btn, new StrongBox<int>(reqW));

        if (text == "…" || text == "...")
        {
            // Ellipsis buttons have no readable caption, so they get a fixed accessible name and a
            // tooltip; the tooltip is disposed together with the button.
            btn.AccessibleName = "Procurar";
            var tip = new ToolTip();
            tip.SetToolTip(btn, "Procurar…");
            btn.Disposed += (_, _) => tip.Dispose();
        }
        else
        {
            btn.AccessibleName = text;
        }

        // Fit now, and again when the handle is created and when the DPI changes.
        btn.HandleCreated += (_, _) => FitButton(btn);
        btn.DpiChangedAfterParent += (_, _) => FitButton(btn);
        // The first fit runs before the handle exists so the button already has a usable size when
        // it is added to a layout.
        FitButton(btn);
        // Styling is applied after sizing, once Text and Font are final.
        ThemeHelpers.StyleButton(btn, primary);
        return btn;
    }

    /// <summary>
    /// The width is used as given and is not DPI-scaled here.
    /// </summary>
    public static ComboBox CreateCombo(int width = 280) => new()
    {
        Width = width,
        Height = DarkTheme.FieldHeight,
        DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat,
        BackColor = DarkTheme.Control,
        ForeColor = DarkTheme.Fore,
        Font = DarkTheme.DefaultFont,
        Margin = new Padding(0, 6, 10, 6),
    };

    /// <summary>
    /// The row primitive: label · field (Fill) · optional trailing button(s).
    /// </summary>
    public static Control CreateFieldRow(Control label, params Control[] fields)
    {
        var labelText = (label as Label)?.Text ?? "";
        // Buttons go to a trailing column; of the other controls only the first becomes the filled
        // middle field.
        var trailing = fields.OfType<Button>().ToList();
        var others = fields.Where(f => f is not Button).ToList();
        var field = others.FirstOrDefault();
        var multiline = field is TextBox { Multiline: true };
        // A multiline TextBox gets a taller fixed field (84 scaled); other fields use the theme's
        // control height.
        var fieldH = multiline ? DarkTheme.Scale(label, 84) : DarkTheme.ControlHeight(label);
        var rowH = fieldH + DarkTheme.Scale(label, 8);
        // The first label column is wide enough for the label text plus 16 scaled pixels, never
        // below the scaled theme label minimum.
        var rowMinLabelW = Math.Max(DarkTheme.Scale(label, DarkTheme.LabelMinWidth), TextRenderer.MeasureText(labelText, DarkTheme.DefaultFont).Width + DarkTheme.Scale(label, 16));

        var row = new TableLayoutPanel
        {
            Height = rowH + DarkTheme.Scale(label, 8),
            MinimumSize = new Size(0, rowH),
            Margin = new Padding(0, 0, 0, DarkTheme.Scale(label, 8)),
            Padding = Padding.Empty,
            BackColor = Color.Transparent,
            ColumnCount = trailing.Count > 0 ? 3 : 2,
            RowCount = 1,
            Dock = DockStyle.None,
        };

        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, rowMinLabelW));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        if (trailing.Count > 0)
        {
            // This starting button-column width is replaced by ApplyFieldRow with scaled, fitted
            // widths once the row is laid out.
            var totalBtn = trailing.Sum(b => b.Width) + 8 * trailing.Count;
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Math.Max(totalBtn, DarkTheme.ButtonMinWidth)));
        }
        row.RowStyles.Add(new RowStyle(SizeType.Absolute, rowH));

        label.Dock = DockStyle.Fill;
        label.Margin = new Padding(0, 0, 12, 0);
        if (label is Label lab)
        {
            lab.TextAlign = ContentAlignment.MiddleLeft;
            lab.ForeColor = DarkTheme.Fore;
            lab.Font = DarkTheme.DefaultFont;
            lab.AutoSize = false;
        }
        row.Controls.Add(label, 0, 0);

        if (field != null)
        {
            field.Dock = DockStyle.Fill;
            field.Margin = new Padding(0, 0, 8, 0);
            field.MinimumSize = new Size(80, fieldH);
            row.Controls.Add(field, 1, 0);
        }

        if (trailing.Count > 0)
        {
            var btnFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Color.Transparent };
            foreach (var b in trailing)
            {
                b.Height = fieldH;
                b.Padding = new Padding(DarkTheme.Scale(b, 12), 0, DarkTheme.Scale(b, 12), 0);
                b.Margin = new Padding(0, 0, DarkTheme.Scale(b, 8), 0);
                btnFlow.Controls.Add(b);
            }
            row.Controls.Add(btnFlow, 2, 0);
        }

        // Register the fit callback so FitStacked can re-lay the row out for a given width.
        StackFit.Add(row, ApplyFieldRow);

        row.DpiChangedAfterParent += (_, _) =>
        {
            if (row.Parent != null)
            {
                // After a DPI change the row re-fits to its parent's client width minus padding,
                // but not below 240 scaled; an unparented row waits for a later FitStacked.
                ApplyFieldRow(Math.Max(DarkTheme.Scale(row, 240), row.Parent.ClientSize.Width - row.Parent.Padding.Horizontal));
            }
        };

        // Re-lays out the row for a target width, in order: fit the buttons, work out the label
        // width, wrap the label, then set the column, row and control heights.
        void ApplyFieldRow(int width)
        {
            // The width passed in is already DPI-scaled.
            width = Math.Max(DarkTheme.Scale(row, 240), width);
            var fieldH = multiline ? Math.Max(DarkTheme.Scale(row, 84), DarkTheme.ControlHeight(row)) : DarkTheme.ControlHeight(row);
            var labelH = fieldH;
            var labelW = TextRenderer.MeasureText(labelText, label.Font).Width + DarkTheme.Scale(row, 16);
            var actionW = 0;
            foreach (var b in trailing)
            {
                FitButton(b);
                actionW += b.Width + DarkTheme.Scale(row, 8);
            }
            var minField = DarkTheme.Scale(row, 180);
            // The label may take what remains after the buttons and a 180-scaled minimum field,
            // but never less than 96 scaled. For example, width 600 with buttons 120 gives a cap
            // of 300, so a 400-wide label is held to 300 and wraps.
            var maxLabel = Math.Max(DarkTheme.Scale(row, 96), width - actionW - minField);
            var effectiveLabelW = Math.Min(Math.Max(DarkTheme.Scale(row, 96), labelW), maxLabel);

            if (label is Label labCtl)
            {
                labCtl.AutoSize = false;
                labCtl.AutoEllipsis = false; // never truncate field context
                labCtl.MinimumSize = new Size(0, 0);
                // The wrap width leaves 8 scaled pixels for the label's right margin, with a floor
                // of 40 so very narrow rows still measure.
                var uncappedLabelW = Math.Max(40, effectiveLabelW - DarkTheme.Scale(row, 8));
                labCtl.MaximumSize = new Size(uncappedLabelW, 0);
                var labTextH = TextRenderer.MeasureText(labelText, labCtl.Font, new Size(uncappedLabelW, int.MaxValue), TextFormatFlags.WordBreak).Height;
                // The row grows to fit the wrapped label text.
                labelH = Math.Max(labelH, labTextH + DarkTheme.Scale(row, 8));
            }
            if (row.ColumnStyles.Count > 0) row.ColumnStyles[0].Width = effectiveLabelW;
            if (row.RowStyles.Count > 0) row.RowStyles[0].Height = labelH;

            // A combo box is sized to the final row height so it lines up vertically with the
            // label and the buttons.
            if (field is ComboBox fieldCb)
                ThemeHelpers.FitComboBox(fieldCb, labelH);

            // Trailing buttons take the final row height.
            foreach (var b in trailing)
            {
                b.Height = labelH;
                b.Padding = new Padding(DarkTheme.Scale(b, 12), 0, DarkTheme.Scale(b, 12), 0);
            }
            // The button column is at least the scaled theme button minimum so a single short
            // button keeps its column.
            if (trailing.Count > 0 && row.ColumnStyles.Count > 2) row.ColumnStyles[2].Width = Math.Max(actionW, DarkTheme.Scale(row, DarkTheme.ButtonMinWidth));

            // MinimumSize follows the height so a parent flow layout cannot shrink the row below
            // its wrapped label.
            row.Height = labelH + DarkTheme.Scale(row, 8);
            row.MinimumSize = new Size(0, row.Height);
        }

        return row;
    }

    public static FlowLayoutPanel CreateFieldFlowHost() => new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        BackColor = DarkTheme.Back,
        Padding = new Padding(DarkTheme.PanelPadding),
    };

    public static Panel CreateToolbar(params Control[] buttons)
    {
        var bar = new Panel { Dock = DockStyle.Top, BackColor = DarkTheme.MenuBack };
        foreach (var b in buttons) { b.Anchor = AnchorStyles.Top | AnchorStyles.Left; b.Margin = Padding.Empty; bar.Controls.Add(b); }
        // Setting bar.Height raises Resize, which would re-enter Rebuild; busy makes that nested
        // call return at once.
        bool busy = false;
        bar.HandleCreated += (_, _) => Rebuild();
        bar.Resize += (_, _) => Rebuild();
        bar.DpiChangedAfterParent += (_, _) => Rebuild();
        Rebuild();
        return bar;

        void Rebuild()
        {
            if (busy) return;
            busy = true;
            try
            {
                var gap = DarkTheme.Scale(bar, 10);
                var pad = DarkTheme.Scale(bar, 14);
                // The usable line width never drops below 200 scaled, so a very narrow bar still
                // places at least one button per row.
                var maxW = Math.Max(DarkTheme.Scale(bar, 200), bar.ClientSize.Width - pad);
                var x = pad;
                var y = pad / 2;
                int rowH = 0;
                foreach (var btn in buttons)
                {
                    if (btn is Button fitBtn) FitButton(fitBtn);
                    // A button starts a new row only when it would overflow and is not already
                    // first in its row, so one over-wide button still sits on a row by itself.
                    if (x > pad && x + btn.Width > maxW)
                    {
                        y += rowH + gap;
                        x = pad;
                        rowH = 0;
                    }
                    btn.Location = new Point(x, y);
                    x += btn.Width + gap;
                    rowH = Math.Max(rowH, btn.Height);
                }
                // The height covers all wrapped rows plus half padding top and bottom, and is
                // never below the scaled theme toolbar height.
                bar.Height = Math.Max(DarkTheme.Scale(bar, DarkTheme.ToolbarHeight), y + rowH + pad / 2);
            }
            finally
            {
                busy = false;
            }
        }
    }

    /// <summary>
    /// Right editor column: visible controls stack top to bottom at the full content width,
    /// with spacing that grows with DPI.
    /// </summary>
    public static Panel CreateEditorColumn() => new EditorColumn();

    /// <summary>
    /// Shows either the placeholder or the real detail controls. With hasItem true the placeholder
    /// is hidden and the others shown and raised; with false only the placeholder is visible and
    /// brought to the front.
    /// </summary>
    public static void ShowDetail(Control host, Control empty, bool hasItem)
    {
        empty.Visible = !hasItem;
        foreach (Control c in host.Controls)
        {
            if (c != empty) c.Visible = hasItem;
        }
        if (hasItem)
        {
            foreach (Control c in host.Controls)
            {
                if (c != empty) c.BringToFront();
            }
        }
        else
        {
            empty.BringToFront();
        }
    }

    // Resizes a stacked control to the target width and updates its height so wrapped labels and
    // full-width fields keep their geometry after a DPI or width change. Controls built by
    // CreateFieldRow use the fit callback registered in StackFit.
    public static void FitStacked(Control control, int width)
    {
        // Rows built by CreateFieldRow carry their own layout logic and skip the generic fallback.
        if (StackFit.TryGetValue(control, out Action<int> action))
        {
            action.Invoke(width);
            return;
        }
        // Fallback for controls built outside the factories.
        if (control is Label fitLabel)
        {
            // Labels wrap at the target width (at least 40) and take exactly their preferred
            // wrapped height, at least 1.
            fitLabel.MaximumSize = new Size(Math.Max(40, width), 0);
            var lh = fitLabel.GetPreferredSize(new Size(Math.Max(40, width), 0)).Height;
            fitLabel.Size = new Size(width, Math.Max(1, lh));
            return;
        }
        // Other controls only grow to their preferred height at this width; an existing larger
        // height is kept.
        var pref = control.GetPreferredSize(new Size(Math.Max(40, width), 0));
        control.Height = Math.Max(control.Height, pref.Height);
    }

    public static void StyleListView(ListView lv)
    {
        lv.View = View.Details;
        lv.FullRowSelect = true;
        lv.HideSelection = false;
        lv.MultiSelect = true;
        lv.GridLines = false;
        lv.BorderStyle = BorderStyle.FixedSingle;
        lv.BackColor = DarkTheme.Control;
        lv.ForeColor = DarkTheme.Fore;
        lv.Font = DarkTheme.DefaultFont;
        lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
    }

    public static void StyleDataGrid(DataGridView dgv)
    {
        ThemeHelpers.StyleDataGridView(dgv);
        // These fixed row and header heights are set after the shared grid styling, so they take
        // precedence over it.
        dgv.RowTemplate.Height = 30;
        dgv.ColumnHeadersHeight = 34;
        dgv.AllowUserToResizeRows = false;
    }

    /// <summary>
    /// Right editor stack: every visible child is re-flowed top-to-bottom at the full content width
    /// through FitStacked, with spacing that grows with the current DPI.
    /// </summary>
    private sealed class EditorColumn : Panel
    {
        /// <summary>
        /// _order keeps insertion order for stacking, independent of z-order or later BringToFront
        /// calls such as those in ShowDetail.
        /// </summary>
        private readonly List<Control> _order = new();
        private bool _busy;

        public EditorColumn()
        {
            this.Dock = DockStyle.Fill;
            this.AutoScroll = true;
            this.BackColor = DarkTheme.Back;
            Padding = new Padding(22);
            // Dock and Anchor are reset on every added child because LayoutRows positions children
            // with SetBounds, and docking would override those bounds.
            ControlAdded += (_, e) =>
            {
                Control c = e.Control;
                if (c == null) return;
                if (!_order.Contains(c)) _order.Add(c);
                c.Dock = DockStyle.None;
                c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            };
            ControlRemoved += (_, e) => _order.Remove(e.Control);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            // Rows are positioned before the base layout runs so it sees the final child bounds.
            LayoutRows();
            base.OnLayout(levent);
        }

        protected override void OnDpiChangedAfterParent(EventArgs e)
        {
            base.OnDpiChangedAfterParent(e);
            // The initial padding of 22 is unscaled; from here on it is recomputed from 22 for the
            // new DPI.
            Padding = new Padding(DarkTheme.Scale(this, 22));
            LayoutRows();
        }

        private void LayoutRows()
        {
            // SetBounds and AutoScrollMinSize raise nested layout passes; _busy stops re-entry,
            // and nothing is laid out before a handle exists.
            if (_busy || IsDisposed || !IsHandleCreated) return;
            _busy = true;
            try
            {
                var gap = DarkTheme.Scale(this, 10);
                var contentW = Math.Max(DarkTheme.Scale(this, 240), ClientSize.Width - Padding.Horizontal);
                var y = Padding.Top;
                // AutoScrollPosition is negative when scrolled, so adding it turns content
                // coordinates into current client coordinates.
                var autoScroll = AutoScrollPosition;
                foreach (var child in _order)
                {
                    if (!child.Visible) continue;
                    // Each visible child is fitted to the content width first so its Height is
                    // final before it is placed; hidden children take no space.
                    FitStacked(child, contentW);
                    var h = Math.Max(1, child.Height);
                    child.SetBounds(Padding.Left + autoScroll.X, y + autoScroll.Y, contentW, h);
                    y += child.Height + gap;
                }
                // The minimum scroll size equals the total stacked height, so a vertical scrollbar
                // appears once the children outgrow the panel.
                AutoScrollMinSize = new Size(0, y + Padding.Bottom);
            }
            finally
            {
                _busy = false;
            }
        }
    }
}
