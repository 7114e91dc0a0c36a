using System;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZALVETIA.Installer.UI;

// Applies the dark palette to a control tree. Single-line text boxes and combo boxes get their
// text vertically centered; buttons and text boxes get a focus cue.
public static class ThemeHelpers
{
	/// <summary>
	/// Called with empty strings to turn visual styles off for the subclassed edit window.
	/// </summary>
	[DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
	private static extern int SetWindowTheme(IntPtr hwnd, string pszSubAppName, string pszSubIdList);

	[DllImport("user32.dll", CharSet = CharSet.Auto)]
	private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

	[DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
	private static extern IntPtr SendMessageRect(IntPtr hWnd, int msg, IntPtr wParam, ref RECT lParam);

	private const int EM_SETRECT = 0x00B3;
	private const int EM_SETPASSWORDCHAR = 0x00CC;
	private const int CB_SETITEMHEIGHT = 0x0153;
	/// <summary>
	/// ConditionalWeakTable holds no strong reference to its keys, so these marks vanish with the
	/// controls. They also make every wiring step run once per control.
	/// </summary>
	private static readonly ConditionalWeakTable<Control, object> KeepFont = new();
	private static readonly ConditionalWeakTable<Control, object> KeepFore = new();
	private static readonly ConditionalWeakTable<Control, object> FocusWired = new();
	private static readonly ConditionalWeakTable<Control, object> EnabledWired = new();
	private static readonly ConditionalWeakTable<TextBox, object> CenteredEdits = new();
	private static readonly ConditionalWeakTable<ComboBox, object> CenteredCombos = new();
	private static readonly ConditionalWeakTable<ComboBox, StrongBox<int>> ComboFieldHeight = new();

	public static void PreserveFont(Control c)
	{
		if (!KeepFont.TryGetValue(c, out _)) KeepFont.Add(c, c);
	}

	public static void PreserveFore(Control c)
	{
		if (!KeepFore.TryGetValue(c, out _)) KeepFore.Add(c, c);
	}

	public static void UseFont(this Control c, Font font)
	{
		c.Font = font;
		PreserveFont(c);
	}

	public static void UseFore(this Control c, Color color)
	{
		c.ForeColor = color;
		PreserveFore(c);
	}

	public static void Apply(Control root)
	{
		ArgumentNullException.ThrowIfNull(root);
		ApplyControl(root);
		// Each parent is themed before its children, recursively through the whole tree.
		foreach (Control c in root.Controls) Apply(c);
	}

	public static void ApplyControl(Control c)
	{
		// Fonts set through UseFont/PreserveFont, or matching one of the theme's special fonts,
		// survive a re-apply.
		if (!KeepFont.TryGetValue(c, out _) && !IsSpecialFont(c.Font)) c.Font = DarkTheme.DefaultFont;
		// Status colours such as Error or Success are left in place by IsSemanticFore.
		if (!KeepFore.TryGetValue(c, out _) && !IsSemanticFore(c.ForeColor)) c.ForeColor = DarkTheme.Fore;
		switch (c)
		{
			case Form form:
				form.BackColor = DarkTheme.Back;
				form.ForeColor = DarkTheme.Fore;
				break;
			case MenuStrip menu:
				menu.BackColor = DarkTheme.MenuBack;
				menu.ForeColor = DarkTheme.Fore;
				menu.Renderer = new DarkToolStripRenderer();
				ApplyMenuItems(menu.Items);
				break;
			case StatusStrip status:
				status.BackColor = DarkTheme.MenuBack;
				status.ForeColor = DarkTheme.Fore;
				status.Renderer = new DarkToolStripRenderer();
				break;
			case ToolStrip tools:
				tools.BackColor = DarkTheme.MenuBack;
				tools.ForeColor = DarkTheme.Fore;
				tools.Renderer = new DarkToolStripRenderer();
				break;
			case Panel or SplitContainer or UserControl:
				// The Tag strings "rail" and "command" pick the navigation and command-bar tones.
				c.BackColor = c.Tag as string switch
				{
					"rail" => DarkTheme.NavBack,
					"command" => DarkTheme.MenuBack,
					_ => DarkTheme.Back,
				};
				c.ForeColor = DarkTheme.Fore;
				break;
			case GroupBox:
				c.BackColor = DarkTheme.Back;
				c.ForeColor = DarkTheme.Fore;
				break;
			case Label label:
				label.BackColor = Color.Transparent;
				if (!KeepFore.TryGetValue(label, out _) && !IsSemanticFore(label.ForeColor)) label.ForeColor = DarkTheme.Fore;
				break;
			case TextBox or RichTextBox or ComboBox:
				switch (c)
				{
					case TextBox box:
						box.BorderStyle = BorderStyle.FixedSingle;
						WatchEnabled(box);
						EnsureFocusCue(box);
						CenterEditText(box);
						break;
					case RichTextBox rich:
						// A log view keeps its own background.
						if (rich.BackColor.ToArgb() != DarkTheme.LogBg.ToArgb()) rich.BackColor = DarkTheme.Control;
						rich.ForeColor = DarkTheme.Fore;
						break;
					case ComboBox combo:
						combo.FlatStyle = FlatStyle.Flat;
						WatchEnabled(combo);
						CenterComboText(combo);
						break;
				}

				break;
			case DarkNavList nav:
				nav.BackColor = DarkTheme.NavBack;
				nav.ForeColor = DarkTheme.Fore;
				nav.Font = DarkTheme.NavFont;
				nav.BorderStyle = BorderStyle.None;
				break;
			case ListBox list:
				list.BackColor = DarkTheme.Control;
				list.ForeColor = DarkTheme.Fore;
				list.BorderStyle = BorderStyle.FixedSingle;
				break;
			case ListView lv:
				lv.BackColor = DarkTheme.Control;
				lv.ForeColor = DarkTheme.Fore;
				lv.BorderStyle = BorderStyle.FixedSingle;
				break;
			case TreeView tv:
				tv.BackColor = DarkTheme.Control;
				tv.ForeColor = DarkTheme.Fore;
				tv.BorderStyle = BorderStyle.FixedSingle;
				tv.LineColor = DarkTheme.Border;
				break;
			case DataGridView dgv:
				StyleDataGridView(dgv);
				break;
			case Button btn:
				// Chrome buttons get their own look and no focus cue.
				if (btn.Tag as string == "chrome")
				{
					btn.Font = DarkTheme.ChromeFont;
					btn.FlatStyle = FlatStyle.Flat;
					btn.FlatAppearance.BorderSize = 1;
					btn.FlatAppearance.BorderColor = DarkTheme.Border;
					btn.FlatAppearance.MouseOverBackColor = DarkTheme.BtnHover;
					btn.FlatAppearance.MouseDownBackColor = DarkTheme.Accent;
					btn.BackColor = DarkTheme.MenuBack;
					btn.ForeColor = DarkTheme.Fore;
					btn.Cursor = Cursors.Hand;
					btn.UseVisualStyleBackColor = false;
				}
				else
				{
					StyleButton(btn);
				}

				break;
			case CheckBox or RadioButton:
				c.BackColor = Color.Transparent;
				c.ForeColor = DarkTheme.Fore;
				if (c is CheckBox checkBox) checkBox.FlatStyle = FlatStyle.Flat;
				if (c is RadioButton radioButton) radioButton.FlatStyle = FlatStyle.Flat;
				break;
			case NumericUpDown numeric:
				numeric.BorderStyle = BorderStyle.FixedSingle;
				WatchEnabled(numeric);
				break;
			case TabControl tab:
				tab.BackColor = DarkTheme.Back;
				tab.ForeColor = DarkTheme.Fore;
				break;
			case ProgressBar:
				c.BackColor = DarkTheme.Control;
				break;
			case PropertyGrid propertyGrid:
				propertyGrid.BackColor = DarkTheme.Back;
				propertyGrid.LineColor = DarkTheme.Border;
				propertyGrid.ViewBackColor = DarkTheme.Control;
				propertyGrid.ViewForeColor = DarkTheme.Fore;
				propertyGrid.HelpBackColor = DarkTheme.Back;
				propertyGrid.HelpForeColor = DarkTheme.Fore;
				propertyGrid.CategoryForeColor = DarkTheme.Accent;
				break;
			default:
				// Any other control whose background the designer left at the system defaults.
				if (c.BackColor == SystemColors.Control || c.BackColor == SystemColors.Window) c.BackColor = DarkTheme.Back;
				break;
		}
	}

	/// <summary>
	/// Sets the drop-down row height and the shorter selection field height of a combo box,
	/// then owner-draws it with centered text.
	/// </summary>
	public static void FitComboBox(ComboBox combo, int height)
	{
		// The drop-down rows are at least Scale(combo, 28) tall. For example, with a 15 px font
		// and Scale returning its argument, itemHeight = max(21, 28) = 28.
		int itemHeight = Math.Max(combo.Font.Height + DarkTheme.Scale(combo, 6), DarkTheme.Scale(combo, 28));
		combo.ItemHeight = itemHeight;
		// In the same example with height 30, the field is max(17, 24) = 24 px, shorter than the
		// rows.
		int fieldHeight = Math.Max(combo.Font.Height + 2, height - DarkTheme.Scale(combo, 6));
		// This is stored before CenterComboText, because ApplyComboField returns early when no
		// field height is recorded.
		ComboFieldHeight.GetValue(combo, static _ => new StrongBox<int>()).Value = fieldHeight;
		combo.Height = height;
		CenterComboText(combo);
		// This is called explicitly because CenterComboText returns early for a combo it has
		// already wired.
		ApplyComboField(combo);
	}

	/// <summary>
	/// Vertically centers the text of a single-line text box.
	///
	/// Native EDIT boxes start their text at the client origin, so a taller box only leaves
	/// empty space below the glyphs. The box is switched to a multiline EDIT without wrapping
	/// or scrollbars so that its text rectangle can be set with EM_SETRECT; newlines are
	/// stripped to keep it single-line.
	/// </summary>
	public static void CenterEditText(TextBox box)
	{
		// A repeat call only re-applies the text rectangle; the conversion and the handlers are
		// wired once.
		if (box.IsDisposed || CenteredEdits.TryGetValue(box, out _)) { if (!box.IsDisposed && box.IsHandleCreated) ApplyEditRect(box); return; }
		if (box.Multiline) return;

		// The password settings are captured before switching to Multiline. The mask is then sent
		// with EM_SETPASSWORDCHAR, since WinForms does not mask a multiline box. U+25CF is used
		// when only UseSystemPasswordChar was set.
		bool hide = box.UseSystemPasswordChar || box.PasswordChar != default;
		char pwd = box.PasswordChar == default ? '\u25CF' : box.PasswordChar;
		// The height is read before Multiline changes it.
		int visibleHeight = Math.Max(box.Height, box.MinimumSize.Height);
		Size preservedSize = box.MinimumSize;

		// Switching to Multiline changes the height, so restore the minimum size and height afterward.
		box.AutoSize = false;
		box.Multiline = true;
		box.WordWrap = false;
		box.AcceptsReturn = false;
		box.ScrollBars = ScrollBars.None;
		box.MinimumSize = preservedSize;
		box.Height = Math.Max(1, visibleHeight);
		// Setting Text raises TextChanged again. The flag stops the handler from re-entering
		// itself.
		bool cleaning = false;
		box.TextChanged += (_, _) =>
		{
			// Multiline exists only for EM_SETRECT; strip any pasted or assigned newline.
			if (cleaning || box.Text.IndexOfAny(['\r', '\n']) < 0) return;
			cleaning = true;
			int start = box.SelectionStart;
			string clean = box.Text.Replace("\r", "").Replace("\n", "");
			box.Text = clean;
			// The caret is clamped because removing characters can leave the old position past the
			// end.
			box.SelectionStart = Math.Min(start, clean.Length);
			cleaning = false;
		};

		// The table keeps the NativeWindow subclass alive exactly as long as the box.
		CenteredEdits.Add(box, new CenteredEdit(box, hide, pwd));
	}

	/// <summary>Owner-drawn combo text centered against the intentionally shorter dark-themed field.</summary>
	public static void CenterComboText(ComboBox combo)
	{
		if (combo.IsDisposed || CenteredCombos.TryGetValue(combo, out _)) return;

		CenteredCombos.Add(combo, combo);
		// DrawItem only fires in an owner-draw mode. IntegralHeight is off so the drop-down is not
		// resized to whole rows.
		combo.DrawMode = DrawMode.OwnerDrawFixed;
		combo.IntegralHeight = false;
		combo.DrawItem += (_, e) => PaintComboItem(combo, e);
		// The field height lives on the native window, so it is sent again whenever the handle is
		// recreated.
		combo.HandleCreated += (_, _) => ApplyComboField(combo);
		ApplyComboField(combo);
	}

	private static void ApplyComboField(ComboBox combo)
	{
		// CB_SETITEMHEIGHT with wParam -1 sets the height of the selection field, which is kept
		// shorter than the drop-down rows set through ItemHeight.
		if (combo.IsDisposed || !combo.IsHandleCreated || !ComboFieldHeight.TryGetValue(combo, out StrongBox<int>? height)) return;
		SendMessage(combo.Handle, CB_SETITEMHEIGHT, new IntPtr(-1), new IntPtr(height.Value));
		combo.Invalidate();
	}

	private static void PaintComboItem(ComboBox combo, DrawItemEventArgs e)
	{
		// The edit field itself never gets the selection colour; only drop-down rows do.
		bool selected = (e.State & DrawItemState.ComboBoxEdit) == 0 && (e.State & DrawItemState.Selected) != 0;
		Color background = !combo.Enabled ? DarkTheme.DisabledBack : selected ? DarkTheme.Selection : combo.BackColor;
		Color foreground = combo.Enabled ? DarkTheme.Fore : DarkTheme.DisabledFore;
		using var brush = new SolidBrush(background);
		e.Graphics.FillRectangle(brush, e.Bounds);
		// A negative index, meaning no selection, paints only the background.
		if (e.Index < 0) return;
		string text = combo.GetItemText(combo.Items[e.Index]);
		int horizontal = DarkTheme.Scale(combo, 6);
		var textRect = new Rectangle(e.Bounds.X + horizontal, e.Bounds.Y, Math.Max(1, e.Bounds.Width - horizontal * 2), e.Bounds.Height);
		TextRenderer.DrawText(
			e.Graphics,
			text,
			combo.Font,
			textRect,
			foreground,
			TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
	}

	private static void ApplyEditRect(TextBox box)
	{
		// Nothing to do before the handle exists or after the control was disposed.
		if (box.IsHandleCreated is not true || box.IsDisposed) return;
		Size client = box.ClientSize;
		// With fewer than 2 px there is no room for a usable text rectangle.
		if (client.Height < 2) return;
		Size glyph = TextRenderer.MeasureText("Ag", box.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.Left | TextFormatFlags.NoPadding);

		// Native EDIT draws a single line at the top of this rectangle, so it starts where the centered
		// text cell starts. It runs to the bottom edge, taller than the measured cell, so a blinking caret
		// survives the bottom clip even if EDIT's metrics differ slightly from TextRenderer.
		int textHeight = glyph.Height;
		// For example, a 30 px client with a 17 px glyph cell gives top = 6.
		int top = Math.Max(0, (client.Height - textHeight) / 2);
		int horizontalMargin = DarkTheme.Scale(box, 4);
		var rect = new RECT
		{
			Left = horizontalMargin,
			Top = top,
			Right = Math.Max(horizontalMargin + 1, client.Width - horizontalMargin),
			Bottom = client.Height - 1,
		};
		SendMessageRect(box.Handle, EM_SETRECT, IntPtr.Zero, ref rect);
	}

	private sealed class CenteredEdit : NativeWindow
	{
		private readonly TextBox _box;
		private readonly bool _hide;
		private readonly char _pwd;
		private bool _applying;
		public CenteredEdit(TextBox box, bool hide, char pwd)
		{
			_box = box; _hide = hide; _pwd = pwd;
			box.HandleCreated += (_, _) => Attach();
			box.HandleDestroyed += (_, _) => ReleaseHandle();
			if (box.IsHandleCreated) Attach();
		}

		private void Attach()
		{
			if (_box.IsDisposed) return;
			// A NativeWindow holds one handle, so any earlier one is released before a recreated
			// handle is attached.
			ReleaseHandle();
			AssignHandle(_box.Handle);
			SetWindowTheme(_box.Handle, "", "");
			if (_hide) SendMessage(_box.Handle, EM_SETPASSWORDCHAR, (IntPtr)_pwd, IntPtr.Zero);
			ApplyEditRect(_box);
		}

		protected override void WndProc(ref Message m)
		{
			// The base runs first so the new size is already in place. _applying stops
			// EM_SETRECT-triggered size messages from recursing.
			base.WndProc(ref m);
			// Re-apply the text rectangle after WM_SIZE (0x0005) and WM_WINDOWPOSCHANGED (0x0047).
			if (_applying || m.Msg is not (0x0005 or 0x0047)) return;
			_applying = true;
			try { ApplyEditRect(_box); }
			finally { _applying = false; }
		}
	}

	/// <summary>
	/// The standard button theme: flat, 1px border that turns into the focus ring when focused,
	/// a minimum height of DarkTheme.ControlHeight, and UseVisualStyleBackColor = false so the
	/// hover and pressed colors are used instead of the system theme.
	/// </summary>
	public static void StyleButton(Button btn, bool primary = false)
	{
		btn.FlatStyle = FlatStyle.Flat;
		btn.FlatAppearance.BorderColor = primary ? DarkTheme.Accent : DarkTheme.Border;
		btn.FlatAppearance.BorderSize = 1;
		btn.FlatAppearance.MouseOverBackColor = primary ? DarkTheme.AccentHover : DarkTheme.BtnHover;
		btn.FlatAppearance.MouseDownBackColor = DarkTheme.Selection;
		btn.BackColor = primary ? DarkTheme.Accent : DarkTheme.Control;
		btn.ForeColor = primary ? DarkTheme.TextOnAccent : DarkTheme.Fore;
		btn.Cursor = Cursors.Hand;
		btn.UseVisualStyleBackColor = false;
		// Buttons are only ever grown to the minimum height, never shrunk.
		int min = DarkTheme.ControlHeight(btn);
		if (btn.Height < min) btn.Height = min;
		EnsureFocusCue(btn);
	}

	/// <summary>Focus cue: buttons get a thicker focus-ring border, text boxes a lighter background.</summary>
	public static void EnsureFocusCue(Control c)
	{
		if (FocusWired.TryGetValue(c, out _)) return;
		FocusWired.Add(c, c);
		c.GotFocus += (_, _) =>
		{
			if (c is Button b)
			{
				b.FlatAppearance.BorderColor = DarkTheme.FocusRing;
				b.FlatAppearance.BorderSize = 2;
			}
			else if (c is TextBox) c.BackColor = Color.FromArgb(68, 68, 74);
		};
		c.LostFocus += (_, _) =>
		{
			if (c is Button b)
			{
				// The primary flag is not stored, so a primary button is recognised by its Accent
				// or AccentHover background.
				bool primary = b.BackColor.ToArgb() == DarkTheme.Accent.ToArgb() || b.BackColor.ToArgb() == DarkTheme.AccentHover.ToArgb();
				b.FlatAppearance.BorderColor = primary ? DarkTheme.Accent : DarkTheme.Border;
				b.FlatAppearance.BorderSize = 1;
			}
			else if (c is TextBox field)
			{
				field.BackColor = field.ReadOnly
					? DarkTheme.MenuBack
					: field.Enabled ? DarkTheme.Control : DarkTheme.DisabledBack;
				// This matches PaintEditable's read-only look, so losing focus restores it.
				if (field.ReadOnly && !KeepFore.TryGetValue(field, out _)) field.ForeColor = DarkTheme.Muted;
			}
		};
	}

	/// <summary>Shared DataGridView theme: dark cells, banded alternate rows, flat headers with
	/// single-line borders and a 1px grid border.</summary>
	public static void StyleDataGridView(DataGridView dgv)
	{
		dgv.BackgroundColor = DarkTheme.Control;
		dgv.ForeColor = DarkTheme.Fore;
		dgv.GridColor = DarkTheme.Border;
		dgv.BorderStyle = BorderStyle.FixedSingle;
		dgv.EnableHeadersVisualStyles = false;
		dgv.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
		{
			BackColor = DarkTheme.MenuBack,
			ForeColor = DarkTheme.Fore,
			SelectionBackColor = DarkTheme.Selection,
			SelectionForeColor = DarkTheme.Fore,
			Font = DarkTheme.DefaultFont,
		};
		dgv.DefaultCellStyle = new DataGridViewCellStyle
		{
			BackColor = DarkTheme.Control,
			ForeColor = DarkTheme.Fore,
			SelectionBackColor = DarkTheme.Selection,
			SelectionForeColor = DarkTheme.Fore,
			Font = DarkTheme.DefaultFont,
		};
		dgv.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
		{
			BackColor = Color.FromArgb(55, 55, 60),
			ForeColor = DarkTheme.Fore,
			SelectionBackColor = DarkTheme.Selection,
			SelectionForeColor = DarkTheme.Fore,
		};
		dgv.RowHeadersDefaultCellStyle = new DataGridViewCellStyle
		{
			BackColor = DarkTheme.MenuBack,
			ForeColor = DarkTheme.Fore,
			SelectionBackColor = DarkTheme.Selection,
			SelectionForeColor = DarkTheme.Fore,
		};
		dgv.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
		dgv.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
	}

	private static void WatchEnabled(Control c)
	{
		// The colours are repainted on every call, but the EnabledChanged handler is added once.
		PaintEditable(c);
		if (EnabledWired.TryGetValue(c, out _)) return;
		EnabledWired.Add(c, c);
		c.EnabledChanged += (_, _) => PaintEditable(c);
	}

	private static void PaintEditable(Control c)
	{
		// A read-only text box uses the recessed menu tone and muted text.
		if (c is TextBox { ReadOnly: true } locked)
		{
			locked.BackColor = DarkTheme.MenuBack;
			if (!KeepFore.TryGetValue(locked, out _)) locked.ForeColor = DarkTheme.Muted;
		}
		else
		{
			c.BackColor = c.Enabled ? DarkTheme.Control : DarkTheme.DisabledBack;
			if (!KeepFore.TryGetValue(c, out _)) c.ForeColor = c.Enabled ? DarkTheme.Fore : DarkTheme.DisabledFore;
		}
	}

	private static bool IsSpecialFont(Font font) =>
		SameFont(font, DarkTheme.HeaderFont) || SameFont(font, DarkTheme.SectionFont) || SameFont(font, DarkTheme.ChromeFont) ||
		SameFont(font, DarkTheme.LogFont) || SameFont(font, DarkTheme.RailTitleFont) ||
		SameFont(font, DarkTheme.RailVersionFont) || SameFont(font, DarkTheme.NavFont);

	/// <summary>
	/// The 0.2 pt tolerance absorbs rounding when a font is rebuilt at a nearby size.
	/// </summary>
	private static bool SameFont(Font a, Font b) => a.FontFamily.Name == b.FontFamily.Name && a.Style == b.Style && Math.Abs(a.SizeInPoints - b.SizeInPoints) < 0.2f;

	private static bool IsSemanticFore(Color color)
	{
		int argb = color.ToArgb();
		return argb == DarkTheme.TextOnAccent.ToArgb() || argb == DarkTheme.DisabledFore.ToArgb() || argb == DarkTheme.Muted.ToArgb() || argb == DarkTheme.Accent.ToArgb() || argb == DarkTheme.Error.ToArgb() || argb == DarkTheme.Success.ToArgb() || argb == DarkTheme.Warning.ToArgb();
	}

	private static void ApplyMenuItems(ToolStripItemCollection items)
	{
		foreach (ToolStripItem item in items)
		{
			item.ForeColor = DarkTheme.Fore;
			item.BackColor = DarkTheme.MenuBack;
			if (item is ToolStripMenuItem mi && mi.HasDropDownItems)
				ApplyMenuItems(mi.DropDownItems);
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct RECT
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}
}
