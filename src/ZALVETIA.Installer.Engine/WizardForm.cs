/*
 * Runs a borderless setup wizard window. It walks through a list of pages chosen once at startup
 * from the manifest, the command-line arguments and any related installs found on the machine,
 * then hands the real install, repair or uninstall to InstallerService on a background task. The
 * constructor builds the fixed chrome once: rail, header, content host, terms strip, footer
 * buttons and caption buttons. Each page change then clears the content host and rebuilds its
 * controls through ShowPage. Page choices live in private fields that OnNextAsync and the worker
 * read later. The worker reports back through BeginInvoke and Invoke, sets _exitCode, and finally
 * moves the wizard to the Finished page.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using ZALVETIA.Installer.Core.Models;
using ZALVETIA.Installer.Core.Services;
using ZALVETIA.Installer.Core.Util;
using ZALVETIA.Installer.UI;

namespace ZALVETIA.Installer.Engine;

/// <summary>
/// The form draws its own caption area, so dragging, minimizing and closing are handled by WndProc,
/// the drag hooks and the two caption buttons. The window size is fixed and WndProc suppresses
/// maximizing.
/// </summary>
public sealed class WizardForm : Form {
    private readonly PackageManifest _manifest;
    private readonly string _contentDir;
    private readonly string _selfExe;
    /// <summary>
    /// _args is the caller's object and OnNextAsync writes its Uninstall and Repair flags on the
    /// Maintenance page, so every later read of those flags reflects the user's maintenance choice.
    /// </summary>
    private readonly InstallArgs _args;
    private readonly InstallerLogger _log;
    private readonly WizardRail _rail;
    private readonly Panel _titleHost;
    private readonly Label _pageTitle;
    private readonly Label _pageSubtitle;
    private readonly Panel _contentHost;
    private readonly Panel _footer;
    private readonly WizardButton _btnBack;
    private readonly WizardButton _btnNext;
    private readonly WizardButton _btnCancel;
    private readonly Panel _termsHost;
    private readonly Label _termsLink;
    private readonly WizardCaptionButton _capMin;
    private readonly WizardCaptionButton _capClose;
    private Image? _logo;

    /// <summary>
    /// Height of the custom minimize and close buttons. FormBorderStyle.None removes the system
    /// caption, so these take its place.
    /// </summary>
    private const int CaptionHeight = 32;
    private const int ContentGap = 16;
    private const int HeaderTop = 8;
    /// <summary>
    /// LayoutHeader places the subtitle at HeaderTop + HeaderTitleH + HeaderTitleGap = 8 + 53 + 52
    /// = 113 pixels. SetHeader grows _titleHost to 165 when a subtitle is shown, so the subtitle's
    /// bottom edge at 113 + 40 = 153 still fits.
    /// </summary>
    private const int HeaderTitleH = 53;
    private const int HeaderTitleGap = 52;
    private const int HeaderSubtitleH = 40;
    private const int PageMargin = 40;
    private const int ButtonHeight = 40;

    /// <summary>
    /// _pageIndex indexes into _pages; it is not a WizardPage value. The same WizardPage can sit at
    /// different positions depending on which optional pages BuildPageList added.
    /// </summary>
    private int _pageIndex;
    /// <summary>
    /// _scope starts from the /scope argument or the manifest default. Only the Scope page changes
    /// it afterwards, and RefreshInstallDirFromScope recomputes the default folder from it.
    /// </summary>
    private InstallScope _scope;
    private bool _eulaAccepted;
    /// <summary>
    /// Seeded from the arguments, but BuildFinished overwrites it: true when the launch checkbox is
    /// offered, false otherwise.
    /// </summary>
    private bool _launchAfter;
    /// <summary>
    /// Set by the worker from InstallerService.FailureMessage. When non-null it replaces the
    /// generic failure text on the Finished page.
    /// </summary>
    private string? _failureDetail;
    /// <summary>
    /// Set in the worker's finally block, or when an elevated relaunch starts. Once true,
    /// ConfirmCancelInstall lets the window close without asking.
    /// </summary>
    private bool _workFinished;
    /// <summary>
    /// Set after the user answers Yes once. The Close that follows then raises FormClosing, and
    /// this flag stops a second prompt there.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// First .exe in the product's install log whose path contains neither "Updater" nor
    /// "Uninstall". The Finish button launches it when the user asked for that.
    /// </summary>
    private string? _mainExePath;
    /// <summary>
    /// Written by the two Maintenance choices just before they call OnNextAsync, which copies it
    /// into _args.Uninstall and _args.Repair.
    /// </summary>
    private bool _maintenanceUninstall;
    /// <summary>
    /// Filled by BuildPageList from InstallRelation.Decide. _olderVersion is non-null only for an
    /// update over an older install, and _newerAlreadyInstalled hides the Repair choice.
    /// </summary>
    private bool _newerAlreadyInstalled;
    private string? _installedVersion;
    private string? _olderVersion;
    /// <summary>
    /// DragSurfaceMouseDown sends this with wParam 2, the same value WndProc calls HTCAPTION.
    /// Windows then runs its own window-move loop.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1;
    /// <summary>
    /// Re-entry guard: if setting button bounds raises the footer's Resize again, the nested
    /// LayoutFooterButtons call returns at once.
    /// </summary>
    private bool _layingOutFooter;

    /// <summary>
    /// PreserveSig returns the HRESULT instead of throwing. The callers ignore it, so an attribute
    /// the system does not support simply has no effect.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>
    /// ReleaseCapture and SendMessage are used as a pair: the control that got the mouse-down gives
    /// up capture before the move message is sent.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Read by the caller after the window closes. It stays -1 unless a path below assigns it: 0 or
    /// 1 directly, or InstallerService.Run's result.
    /// </summary>
    public int ExitCodeResult => _exitCode;

    /// <summary>
    /// Built once by BuildPageList in the constructor. Progress is always second to last and
    /// Finished last, which NextCaption and OnNextAsync rely on.
    /// </summary>
    private readonly List<WizardPage> _pages = new();
    /// <summary>
    /// Holds the expanded install folder with trailing slashes removed. The Directory page's text
    /// box and Browse dialog write it, and the worker passes it on as InstallDir.
    /// </summary>
    private string _installDir = "";
    private int _exitCode = -1;

    /// <summary>
    /// The order of steps matters. _scope and _installDir must be set before BuildPageList and
    /// ShowPage(0) read them. HookDrag runs last so it reaches every control already added, and its
    /// ControlAdded hook then covers page content built later.
    /// </summary>
    public WizardForm(PackageManifest manifest, string contentDir, string selfExe, InstallArgs args, InstallerLogger log) {
        _manifest = manifest;
        _contentDir = contentDir;
        _selfExe = selfExe;
        _args = args;
        _log = log;
        _scope = args.Scope ?? manifest.Product.InstallScope;
        _launchAfter = args.LaunchAfterInstall;

        // An explicit /dir argument goes to both the resolver and ApplyRootTargets. TrimEnd turns
        // a result such as "C:\Apps\Tool\" into "C:\Apps\Tool".
        var resolver = new PathResolver(manifest.Product, _scope, args.InstallDir);
        resolver.ApplyRootTargets(manifest.RootTargets, args.InstallDir);
        _installDir = resolver.Expand("[APPDIR]").TrimEnd('\\', '/');

        Text = $"{manifest.Product.Name} Setup";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        ClientSize = new Size(920, 600);
        BackColor = WizardTheme.Canvas;
        ForeColor = WizardTheme.Ink;
        Font = WizardTheme.Body;
        DoubleBuffered = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Both helpers swallow their own errors, so a missing or unreadable icon leaves the
        // default icon, and a missing logo leaves _logo null.
        TrySetIcon();
        _logo = TryLoadLogo();

        _rail = new WizardRail {
            ProductTitle = manifest.Product.Name,
            Version = manifest.Product.Version,
            Publisher = manifest.Product.Manufacturer,
        };
        _rail.SetLogo(_logo);
        // Rail clicks go through GoTo, which only allows moving back to earlier pages other than
        // Progress.
        _rail.StepChosen += (_, index) => GoTo(index);

        _titleHost = new Panel { Dock = DockStyle.Top, Height = 106, BackColor = WizardTheme.Canvas };
        // This Location and Size are placeholders; LayoutHeader, called at the end of the
        // constructor and on every resize, replaces them.
        _pageTitle = new Label {
            AutoSize = false,
            Font = WizardTheme.Title,
            ForeColor = WizardTheme.Ink,
            BackColor = WizardTheme.Canvas,
            Location = new Point(PageMargin, 26),
            Size = new Size(560, HeaderTitleH),
            Text = "Welcome",
        };
        _pageSubtitle = new Label {
            AutoSize = false,
            Font = WizardTheme.Body,
            ForeColor = WizardTheme.Muted,
            BackColor = WizardTheme.Canvas,
            Location = new Point(PageMargin, 64),
            Size = new Size(560, 36),
            Text = "",
        };
        _titleHost.Controls.Add(_pageTitle);
        _titleHost.Controls.Add(_pageSubtitle);
        _titleHost.Resize += (_, _) => LayoutHeader();

        _footer = new Panel { Dock = DockStyle.Bottom, Height = 84, BackColor = WizardTheme.Canvas };
        // S returns the Portuguese or English text according to _args.Language; every visible
        // string in the form goes through it.
        _btnCancel = MakeButton(S("Cancelar", "Cancel"), false);
        // ConfirmCancelInstall may show the Yes/No prompt. Close then raises FormClosing, which
        // calls it again, but _closeConfirmed answers that second call without asking.
        _btnCancel.Click += (_, _) => {
            if (ConfirmCancelInstall())
                Close();
        };
        // Every way of closing passes through here: the caption button, Alt+F4, Escape through
        // CancelButton, and Close calls from code. During the Progress page the close is refused.
        FormClosing += (_, e) => {
            if (!ConfirmCancelInstall())
                e.Cancel = true;
        };
        _btnNext = MakeButton(S("Seguinte", "Next"), true);
        // OnNextAsync only awaits an already-completed task, so the click runs to completion
        // synchronously on the UI thread.
        _btnNext.Click += async (_, _) => await OnNextAsync();
        _btnBack = MakeButton(S("Anterior", "Back"), false);
        _btnBack.ForeColor = WizardTheme.Quiet;
        _btnBack.Click += (_, _) => GoBack();
        _footer.Controls.Add(_btnCancel);
        _footer.Controls.Add(_btnNext);
        _footer.Controls.Add(_btnBack);
        _footer.Resize += (_, _) => LayoutFooterButtons();
        // Enter presses Next and Escape presses Cancel, and Cancel still asks before closing.
        AcceptButton = _btnNext;
        CancelButton = _btnCancel;

        _capMin = new WizardCaptionButton { Glyph = WizardCaptionGlyph.Minimize, BackColor = WizardTheme.Canvas };
        _capClose = new WizardCaptionButton { Glyph = WizardCaptionGlyph.Close, BackColor = WizardTheme.Canvas };
        _capMin.Click += (_, _) => WindowState = FormWindowState.Minimized;
        _capClose.Click += (_, _) => Close();

        _contentHost = new Panel {
            Dock = DockStyle.Fill,
            BackColor = WizardTheme.Canvas,
            Padding = new Padding(PageMargin, 4, PageMargin, 20),
        };
        _termsHost = new Panel {
            Dock = DockStyle.Bottom,
            Height = 40,
            BackColor = WizardTheme.Canvas,
        };
        // CanDragFrom checks the Name "terms" so that clicking this label opens the terms instead
        // of starting a window drag.
        _termsLink = new Label {
            Name = "terms",
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = WizardTheme.Body,
            ForeColor = Color.White,
            BackColor = WizardTheme.Canvas,
            Cursor = Cursors.Default,
            Text = S("Ler os termos", "Read the terms"),
        };
        // The terms strip is shown only on the Welcome page when there is no Eula page.
        _termsLink.Click += (_, _) => ShowTerms();
        _termsHost.Controls.Add(_termsLink);
        _termsHost.Resize += (_, _) => PlaceTerms();

        // Docked siblings are laid out from the last one added to the first. The spacer therefore
        // takes the top 48 pixels and the footer the bottom 84. The terms strip sits just above
        // the footer, the title host below the spacer, and the content host fills what is left.
        var right = new Panel { Dock = DockStyle.Fill, BackColor = WizardTheme.Canvas };
        var captionSpacer = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = WizardTheme.Canvas };
        right.Controls.Add(_contentHost);
        right.Controls.Add(_titleHost);
        right.Controls.Add(_termsHost);
        right.Controls.Add(_footer);
        right.Controls.Add(captionSpacer);

        Controls.Add(right);
        Controls.Add(_rail);
        // The caption buttons are not docked. LayoutCaption positions them on every resize, and
        // BringToFront keeps them above the docked panels, which start at the same top edge.
        Controls.Add(_capMin);
        Controls.Add(_capClose);
        _capClose.BringToFront();
        _capMin.BringToFront();
        Resize += (_, _) => LayoutCaption();

        // The page list has to exist before ShowPage(0), and ShowPage(0) builds the first page's
        // content before the layout calls size it.
        BuildPageList();
        ShowPage(0);
        LayoutFooterButtons();
        LayoutHeader();
        LayoutCaption();
        HookDrag(this);
    }

    /// <summary>
    /// Adds one window-class style bit to the styles the base Form requests.
    /// </summary>
    protected override CreateParams CreateParams {
        get {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x20000;
            return cp;
        }
    }

    /// <summary>
    /// A non-client double-click and the system maximize command are dropped before default
    /// handling, so the fixed-size window cannot be maximized from the drag band or the system
    /// menu. The low four bits of a WM_SYSCOMMAND wParam are masked off before comparing the
    /// command.
    /// </summary>
    protected override void WndProc(ref Message m) {
        const int WM_NCLBUTTONDBLCLK = 0xA3;
        const int WM_SYSCOMMAND = 0x112;
        const int SC_MAXIMIZE = 0xF030;
        const int WM_NCHITTEST = 0x84;
        const int HTCLIENT = 1;
        const int HTCAPTION = 2;
        const int DragBandHeight = 48;

        if (m.Msg == WM_NCLBUTTONDBLCLK)
            return;
        if (m.Msg == WM_SYSCOMMAND && ((int)m.WParam & 0xFFF0) == SC_MAXIMIZE)
            return;
        base.WndProc(ref m);
        // After the default hit test, a client point in the top 48 pixels that is not on a caption
        // button is reported as caption, so Windows drags the window from there. For example,
        // (300, 20) becomes caption while (300, 60) stays client.
        if (m.Msg == WM_NCHITTEST && (int)m.Result == HTCLIENT &&
            WindowState != FormWindowState.Minimized) {
            var mouse = PointToClient(Cursor.Position);
            if (mouse.Y < DragBandHeight &&
                !_capMin.Bounds.Contains(mouse) &&
                !_capClose.Bounds.Contains(mouse))
                m.Result = (IntPtr)HTCAPTION;
        }
    }

    /// <summary>
    /// Each caption button is 46 pixels wide and flush with the top-right corner. With a client
    /// width of 920, Close spans x 874 to 920 and Minimize spans 828 to 874.
    /// </summary>
    private void LayoutCaption() {
        int w = ClientSize.Width;
        _capClose.SetBounds(w - 46, 0, 46, CaptionHeight);
        _capMin.SetBounds(_capClose.Left - 46, 0, 46, CaptionHeight);
    }

    /// <summary>
    /// Sets several DWM window attributes by numeric id, each with a 4-byte int value. Colors are
    /// converted to Win32 form first. The catch covers exceptions such as dwmapi being unavailable,
    /// and returned error codes are ignored.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        try {
            int round = 2;
            DwmSetWindowAttribute(Handle, 33, ref round, 4);
            int darkMode = 1;
            DwmSetWindowAttribute(Handle, 20, ref darkMode, 4);
            int caption = ColorTranslator.ToWin32(WizardTheme.Canvas);
            DwmSetWindowAttribute(Handle, 35, ref caption, 4);
            int borderColor = caption;
            DwmSetWindowAttribute(Handle, 34, ref borderColor, 4);
            int textColor = ColorTranslator.ToWin32(WizardTheme.Ink);
            DwmSetWindowAttribute(Handle, 36, ref textColor, 4);
        } catch {
        }
    }

    /// <summary>
    /// The logo is released only after the form has closed, since the rail was given it through
    /// SetLogo and may paint it until then.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) {
        _logo?.Dispose();
        _logo = null;
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Removing each handler before adding it means a control hooked twice still has one handler.
    /// The recursion reaches existing children, and ControlAdded reaches controls added later, such
    /// as page content built by ShowPage.
    /// </summary>
    private void HookDrag(Control root) {
        root.MouseDown -= DragSurfaceMouseDown;
        root.MouseDown += DragSurfaceMouseDown;
        root.ControlAdded -= OnDragControlAdded;
        root.ControlAdded += OnDragControlAdded;
        foreach (Control c in root.Controls)
            HookDrag(c);
    }

    private void OnDragControlAdded(object? sender, ControlEventArgs e) {
        if (e.Control is not null)
            HookDrag(e.Control);
    }

    /// <summary>
    /// Only a left button press counts as a drag. CanDragFrom vetoes interactive controls, and the
    /// pressed control's mouse capture is released so Windows can take over the move.
    /// </summary>
    private void DragSurfaceMouseDown(object? sender, MouseEventArgs e) {
        if (e.Button != MouseButtons.Left || sender is not Control source)
            return;
        if (!CanDragFrom(source, e.Location))
            return;
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)2, IntPtr.Zero);
    }

    /// <summary>
    /// Walks from the pressed control up to the form, converting the point into each parent's
    /// coordinates at every step. Any interactive ancestor, caption button, WizardChoice, the terms
    /// label or a rail step vetoes the drag. A click on a plain label inside panels returns true,
    /// while a click in the folder text box returns false.
    /// </summary>
    private static bool CanDragFrom(Control control, Point location) {
        var p = location;
        for (var c = control; c is not null && c is not Form; c = c.Parent!) {
            if (c is WizardCaptionButton || c is WizardChoice)
                return false;
            if (c is ButtonBase or TextBoxBase or ListControl or LinkLabel or UpDownBase or
                ScrollBar or TrackBar or DateTimePicker or TreeView or ListView or
                DataGridView or WebBrowser)
                return false;
            if (c.Name == "terms")
                return false;
            // The point has been converted into the rail's own coordinates at this step, which is
            // what HitsStep is given.
            if (c is WizardRail rail && rail.HitsStep(p))
                return false;
            var parent = c.Parent;
            if (parent is null)
                break;
            p = parent.PointToClient(c.PointToScreen(p));
        }

        return true;
    }

    private void LayoutHeader() {
        // The text width is the host width minus both margins, with a floor of 200. For example, a
        // host 680 pixels wide gives 600.
        int innerWidth = Math.Max(200, _titleHost.ClientSize.Width - PageMargin * 2);
        _pageTitle.SetBounds(PageMargin, HeaderTop, innerWidth, HeaderTitleH);

        _pageSubtitle.SetBounds(
            PageMargin,
            HeaderTop + HeaderTitleH + HeaderTitleGap,
            innerWidth,
            HeaderSubtitleH);
    }

    /// <summary>
    /// Skipped while the footer is narrower than 320 pixels, for example before docking has sized
    /// it. Back sits 28 pixels from the left edge and Cancel 28 pixels from the right edge. Next
    /// sits 8 pixels left of Cancel. A hidden Next keeps its old bounds.
    /// </summary>
    private void LayoutFooterButtons() {
        if (_layingOutFooter) return;
        if (_footer.ClientSize.Width < 320) return;
        _layingOutFooter = true;
        try {
            // Centers the 40-pixel buttons vertically with a floor of 8. For example, the 84-pixel
            // footer gives y = (84 - 40) / 2 = 22.
            int y = Math.Max(8, (_footer.Height - ButtonHeight) / 2);
            int cancelW = FitWidth(_btnCancel, 112);
            int backW = FitWidth(_btnBack, 112);
            int nextW = FitWidth(_btnNext, 136);

            _btnBack.SetBounds(28, y, backW, ButtonHeight);
            int right = _footer.ClientSize.Width - 28;
            _btnCancel.SetBounds(right - cancelW, y, cancelW, ButtonHeight);
            if (_btnNext.Visible)
                _btnNext.SetBounds(_btnCancel.Left - 8 - nextW, y, nextW, ButtonHeight);
        } finally {
            _layingOutFooter = false;
        }
    }

    /// <summary>
    /// Layout runs again once the window is shown, after DPI scaling and docking have given the
    /// panels their final sizes.
    /// </summary>
    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        LayoutHeader();
        LayoutFooterButtons();
        PlaceTerms();
        FocusPrimary();
    }

    /// <summary>
    /// An update means an older version was found and neither uninstall nor repair was requested.
    /// Headings, button captions and messages switch their wording on it.
    /// </summary>
    private bool IsUpdate => _olderVersion is not null
                             && !_args.Uninstall
                             && !_args.Repair
                             && !_maintenanceUninstall;

    /// <summary>
    /// Left-aligned with the page content through the content host's left padding. The width is the
    /// measured text plus 4, clamped between 24 and the room available, and the label is vertically
    /// centered at 28 pixels tall.
    /// </summary>
    private void PlaceTerms() {
        if (_termsHost.ClientSize.Width < 80) return;
        int left = _contentHost.Padding.Left;
        int w = TextRenderer.MeasureText(_termsLink.Text, _termsLink.Font).Width + 4;
        w = Math.Min(Math.Max(24, w), Math.Max(24, _termsHost.ClientSize.Width - left));
        int y = Math.Max(0, (_termsHost.Height - 28) / 2);
        _termsLink.SetBounds(left, y, w, 28);
    }

    /// <summary>
    /// The measured caption plus 40 pixels of padding, but never less than min. A caption measuring
    /// 60 pixels gives 100, so a minimum of 136 wins.
    /// </summary>
    private static int FitWidth(Control button, int min) {
        int natural = TextRenderer.MeasureText(button.Text, button.Font).Width + 40;
        return Math.Max(min, natural);
    }

    /// <summary>
    /// The title ends at 8 + 53 = 61 pixels, so 77 leaves space below it when there is no subtitle.
    /// With a subtitle ending at 153, the host grows to 165.
    /// </summary>
    private void SetHeader(string title, string subtitle) {
        _pageTitle.Text = title;
        _pageSubtitle.Text = subtitle;
        _pageSubtitle.Visible = !string.IsNullOrWhiteSpace(subtitle);
        _titleHost.Height = string.IsNullOrWhiteSpace(subtitle) ? 77 : 165;
    }

    private string S(string pt, string en) => WizardStrings.T(_args.Language, pt, en);

    /// <summary>
    /// Closing is allowed without a prompt once work is done or the user has already confirmed.
    /// During Progress the close is refused silently. Otherwise the question defaults to No, and
    /// Yes records exit code 1.
    /// </summary>
    private bool ConfirmCancelInstall() {
        if (_workFinished || _closeConfirmed)
            return true;
        // The running install or uninstall cannot be stopped (Cancel is disabled on this page): the window stays until it ends.
        if (_pages[_pageIndex] == WizardPage.Progress)
            return false;
        string caption = Text;
        string message = IsUpdate
            ? S("Tem a certeza de que quer cancelar a atualização?",
                "Are you sure you want to cancel the update?")
            : S("Tem a certeza de que quer cancelar a instalação?",
                "Are you sure you want to cancel the install?");
        if (MessageBox.Show(this, message, caption,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return false;
        _closeConfirmed = true;
        _exitCode = 1;
        return true;
    }

    /// <summary>
    /// Primary buttons start 136 pixels wide and others 112, the same minimums LayoutFooterButtons
    /// passes to FitWidth.
    /// </summary>
    private static WizardButton MakeButton(string text, bool primary) {
        return new WizardButton {
            Text = text,
            Role = primary ? WizardButtonRole.Primary : WizardButtonRole.Ghost,
            Size = new Size(primary ? 136 : 112, ButtonHeight),
        };
    }

    /// <summary>
    /// Prefers assets/icon.ico and otherwise falls back to FindAsset. Any load error leaves the
    /// form's default icon.
    /// </summary>
    private void TrySetIcon() {
        try {
            string ico = Path.Combine(_contentDir, "assets", "icon.ico");
            if (File.Exists(ico))
                Icon = new Icon(ico);
            else {
                string? found = FindAsset("icon.ico", "app.ico");
                if (found is not null)
                    Icon = new Icon(found);
            }
        } catch {
        }
    }

    /// <summary>
    /// An icon found on disk wins over a logo image. Either way LogoMark.FromImage may return null,
    /// in which case a plain Bitmap copy is returned. That copy does not depend on the stream or
    /// source image disposed at the end of the block.
    /// </summary>
    private Image? TryLoadLogo() {
        var fromIco = TryLoadIconImage();
        if (fromIco is not null)
            return fromIco;

        string? path = ResolveLogoPath();
        if (path is null)
            return null;
        try {
            using var stream = File.OpenRead(path);
            using var raw = Image.FromStream(stream);
            return LogoMark.FromImage(raw) ?? new Bitmap(raw);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// The ?? "" gives File.Exists an empty path when nothing was found, so the method returns null
    /// instead of throwing.
    /// </summary>
    private Image? TryLoadIconImage() {
        try {
            string ico = Path.Combine(_contentDir, "assets", "icon.ico");
            if (!File.Exists(ico)) {
                ico = FindAsset("icon.ico", "app.ico") ?? "";
            }

            if (!File.Exists(ico))
                return null;
            // Asks for the 256×256 frame so the rail gets the largest image an icon file usually
            // holds.
            using var icon = new Icon(ico, new Size(256, 256));
            using var bmp = icon.ToBitmap();
            return LogoMark.FromImage(bmp) ?? new Bitmap(bmp);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Search order: each given name under assets, then the manifest's LogoResourceName under
    /// assets, then that same name at the content root.
    /// </summary>
    private string? FindAsset(params string[] names) {
        string assets = Path.Combine(_contentDir, "assets");
        foreach (string name in names) {
            string p = Path.Combine(assets, name);
            if (File.Exists(p))
                return p;
        }
        if (!string.IsNullOrWhiteSpace(_manifest.LogoResourceName)) {
            string p = Path.Combine(assets, _manifest.LogoResourceName!);
            if (File.Exists(p))
                return p;
            p = Path.Combine(_contentDir, _manifest.LogoResourceName!);
            if (File.Exists(p))
                return p;
        }
        return null;
    }

    /// <summary>
    /// Chooses between two page lists from how this version relates to installed ones. Uninstall,
    /// repair, or an equal or newer installed version gives Maintenance, Progress, Finished.
    /// Otherwise it is Welcome, then the optional Eula, Scope and Directory pages, then Progress
    /// and Finished. For example, a product allowing scope choice with no license file gives
    /// Welcome, Scope, Directory, Progress, Finished.
    /// </summary>
    private void BuildPageList() {
        var related = InstallerService.FindRelatedInstalls(_manifest.Product);
        var relation = InstallRelation.Decide(
            _manifest.Product.Version,
            related.Select(r => r.Version),
            out string installed);
        _installedVersion = installed;
        // Only an older installed version makes this an update. A newer one turns on the
        // Maintenance page's "newer version" wording and hides Repair.
        _olderVersion = relation == InstallRelation.Kind.Older ? installed : null;
        _newerAlreadyInstalled = relation == InstallRelation.Kind.Newer;

        bool repairOrRemove = _args.Uninstall || _args.Repair
                              || relation == InstallRelation.Kind.Same
                              || relation == InstallRelation.Kind.Newer;
        if (repairOrRemove) {
            _pages.Add(WizardPage.Maintenance);
            _pages.Add(WizardPage.Progress);
            _pages.Add(WizardPage.Finished);
            return;
        }

        _pages.Add(WizardPage.Welcome);

        string? eula = ResolveEulaPath();
        if (!string.IsNullOrEmpty(eula) && File.Exists(eula))
            _pages.Add(WizardPage.Eula);
        if (_manifest.Product.AllowScopeChoice)
            _pages.Add(WizardPage.Scope);
        if (DirectoryPageShown())
            _pages.Add(WizardPage.Directory);

        _pages.Add(WizardPage.Progress);
        _pages.Add(WizardPage.Finished);
    }

    /// <summary>
    /// Each Insert at index 0 pushes the earlier entries down, so the final order is
    /// Product.EulaPath, then EulaResourceName at the content root, then under assets, then
    /// eula.txt, eula.rtf and license.txt. The first existing file wins, or null when none exists.
    /// </summary>
    private string? ResolveEulaPath() {
        string assets = Path.Combine(_contentDir, "assets");
        var candidates = new List<string> {
            Path.Combine(assets, "eula.txt"),
            Path.Combine(assets, "eula.rtf"),
            Path.Combine(assets, "license.txt"),
        };
        if (!string.IsNullOrWhiteSpace(_manifest.EulaResourceName)) {
            candidates.Insert(0, Path.Combine(assets, _manifest.EulaResourceName!));
            candidates.Insert(0, Path.Combine(_contentDir, _manifest.EulaResourceName!));
        }
        if (!string.IsNullOrWhiteSpace(_manifest.Product.EulaPath))
            candidates.Insert(0, _manifest.Product.EulaPath!);
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// LogoResourceName is tried before the default names, and each name is tried under assets
    /// before the content root.
    /// </summary>
    private string? ResolveLogoPath() {
        string assets = Path.Combine(_contentDir, "assets");
        var candidates = new List<string> { "logo.bin", "logo.png", "logo.jpg", "logo.jpeg", "logo.bmp" };
        if (!string.IsNullOrWhiteSpace(_manifest.LogoResourceName))
            candidates.Insert(0, _manifest.LogoResourceName!);
        foreach (string name in candidates) {
            string path = Path.Combine(assets, name);
            if (File.Exists(path))
                return path;
            path = Path.Combine(_contentDir, name);
            if (File.Exists(path))
                return path;
        }

        return null;
    }

    /// <summary>
    /// Resets the footer buttons before the page builder runs because builders override them:
    /// BuildEula disables Next and BuildFinished relabels it. Back is off on the first page, on
    /// Progress and on Finished. Next is hidden on Maintenance, where the choices act directly.
    /// Showing the Progress page starts the work, so it must be reached only once.
    /// </summary>
    private void ShowPage(int index) {
        _pageIndex = index;
        var page = _pages[index];
        _contentHost.Controls.Clear();
        _btnBack.Enabled = index > 0 && page != WizardPage.Progress && page != WizardPage.Finished;
        _btnNext.Visible = page != WizardPage.Maintenance;
        _btnNext.Enabled = true;
        _btnCancel.Enabled = page != WizardPage.Progress;
        _btnNext.Text = NextCaption(page, index);
        _btnBack.Text = S("Anterior", "Back");
        _btnCancel.Text = S("Cancelar", "Cancel");
        // The terms link appears only on Welcome when no Eula page exists. In that case no license
        // file was found, so ShowTerms shows the built-in text.
        _termsHost.Visible = page == WizardPage.Welcome && !_pages.Contains(WizardPage.Eula);
        if (page == WizardPage.Progress)
            _btnNext.Enabled = false;

        switch (page) {
            case WizardPage.Welcome:
                SetHeader(S("Bem-vindo", "Welcome"),
                    IsUpdate
                        ? S($"Este setup vai atualizar {_manifest.Product.Name} {_manifest.Product.Version}.",
                            $"This setup will update {_manifest.Product.Name} {_manifest.Product.Version}.")
                        : S($"Este setup vai instalar {_manifest.Product.Name} {_manifest.Product.Version}.",
                            $"This setup will install {_manifest.Product.Name} {_manifest.Product.Version}."));
                BuildWelcome();
                break;
            case WizardPage.Maintenance:
                SetHeader(_newerAlreadyInstalled
                        ? S("Versão mais recente", "Newer version installed")
                        : S("Já instalado", "Already installed"),
                    _newerAlreadyInstalled
                        ? S($"A versão {_installedVersion} de {_manifest.Product.Name} já está instalada. Esta versão ({_manifest.Product.Version}) não a substitui.",
                            $"Version {_installedVersion} of {_manifest.Product.Name} is already installed. This version ({_manifest.Product.Version}) will not replace it.")
                        : S("Esta versão de " + _manifest.Product.Name + " já está instalada.",
                            "This version of " + _manifest.Product.Name + " is already installed."));
                BuildMaintenance();
                break;
            case WizardPage.Eula:
                SetHeader(S("Contrato de licença", "License agreement"),
                    S("Leia o contrato. Para continuar, tem de o aceitar.",
                        "Read the agreement. You need to accept it to continue."));
                BuildEula();
                break;
            case WizardPage.Scope:
                SetHeader(S("Tipo de instalação", "Installation type"),
                    S("Escolha quem pode usar esta aplicação.",
                        "Choose who can use this application."));
                BuildScope();
                break;
            case WizardPage.Directory:
                SetHeader(S("Pasta de instalação", "Install location"),
                    IsUpdate
                        ? S("Pode mudar a pasta antes de atualizar.",
                            "You can change the folder before updating.")
                        : S("Pode mudar a pasta antes de instalar.",
                            "You can change the folder before installing."));
                BuildDirectory();
                break;
            case WizardPage.Progress:
                SetHeader(ProgressTitle(), S("Pode deixar esta janela aberta.", "Keep this window open."));
                BuildProgressAndStart();
                break;
            case WizardPage.Finished:
                // _exitCode was set by the worker before it queued this page change.
                SetHeader(
                    _exitCode == 0
                        ? S("Concluído", "Finished")
                        : S("Não concluído", "Not finished"),
                    "");
                BuildFinished();
                break;
        }

        // Rail, footer layout, terms placement and focus all depend on the new page and buttons,
        // so they run after the builder.
        RefreshRail();
        LayoutFooterButtons();
        PlaceTerms();
        FocusPrimary();
    }

    /// <summary>
    /// Focuses Next when it is usable. Otherwise, as on the Maintenance page where Next is hidden,
    /// it focuses the first accented choice in the content.
    /// </summary>
    private void FocusPrimary() {
        if (_btnNext.Visible && _btnNext.Enabled && _btnNext.CanFocus) {
            _btnNext.Focus();
            return;
        }

        var accent = FindAccent(_contentHost);
        if (accent is not null && accent.CanFocus)
            accent.Focus();
    }

    /// <summary>
    /// Depth-first search: returns the first WizardChoice with Accent set, checking each child
    /// before its descendants and siblings in collection order.
    /// </summary>
    private static Control? FindAccent(Control root) {
        foreach (Control c in root.Controls) {
            if (c is WizardChoice { Accent: true })
                return c;
            var nested = FindAccent(c);
            if (nested is not null)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// The page just before Progress names the action instead of "Next". For example, in Welcome,
    /// Directory, Progress, Finished, the Directory button reads Install, or Update when IsUpdate
    /// holds. Uninstall is chosen by argument or maintenance choice, then Repair, then update or
    /// install.
    /// </summary>
    private string NextCaption(WizardPage page, int index) {
        if (page == WizardPage.Progress)
            return S("Aguarde…", "Please wait…");
        if (page == WizardPage.Finished)
            return S("Concluir", "Finish");
        if (_pages.ElementAtOrDefault(index + 1) != WizardPage.Progress)
            return S("Seguinte", "Next");
        if (_args.Uninstall || _maintenanceUninstall)
            return S("Desinstalar", "Uninstall");
        if (_args.Repair)
            return S("Reparar", "Repair");
        return IsUpdate
            ? S("Atualizar", "Update")
            : S("Instalar", "Install");
    }

    /// <summary>
    /// Reads _args after OnNextAsync has copied the maintenance choice into it, so the heading
    /// matches the action that actually runs.
    /// </summary>
    private string ProgressTitle() {
        if (_args.Uninstall)
            return S("A desinstalar…", "Uninstalling…");
        if (_args.Repair)
            return S("A reparar…", "Repairing…");
        return IsUpdate
            ? S("A atualizar…", "Updating…")
            : S("A instalar…", "Installing…");
    }

    /// <summary>
    /// Short rail labels. The Progress step is named after the action, in the same order of checks
    /// ProgressTitle uses.
    /// </summary>
    private string StepLabel(WizardPage page) => page switch {
        WizardPage.Welcome => S("Bem-vindo", "Welcome"),
        WizardPage.Maintenance => S("Manutenção", "Maintenance"),
        WizardPage.Eula => S("Licença", "License"),
        WizardPage.Scope => S("Tipo", "Type"),
        WizardPage.Directory => S("Pasta", "Folder"),
        WizardPage.Progress => _args.Uninstall
            ? S("Remoção", "Remove")
            : _args.Repair
                ? S("Reparação", "Repair")
                : IsUpdate
                    ? S("Atualização", "Update")
                    : S("Instalação", "Install"),
        WizardPage.Finished => S("Conclusão", "Finish"),
        _ => "",
    };

    /// <summary>
    /// Pages before the current one are Done, the current one is Current, and the rest are
    /// Upcoming. Earlier non-Progress pages are clickable only while work has not started. For
    /// example, at index 2 of W, E, D, P, F, the W and E steps are reachable.
    /// </summary>
    private void RefreshRail() {
        var page = _pages[_pageIndex];
        bool active = page is WizardPage.Progress or WizardPage.Finished;
        var items = new List<WizardStepItem>(_pages.Count);
        for (int i = 0; i < _pages.Count; i++) {
            var state = i == _pageIndex
                ? WizardStepState.Current
                : i < _pageIndex
                    ? WizardStepState.Done
                    : WizardStepState.Upcoming;
            bool reachable = !active && i < _pageIndex && _pages[i] != WizardPage.Progress;
            items.Add(new WizardStepItem(StepLabel(_pages[i]), state, reachable));
        }

        _rail.SetSteps(items);
    }

    /// <summary>
    /// Mirrors the rail's reachable flags. There is no jump away from Progress or Finished, no
    /// forward or same-page jump, and no jump straight into Progress, which would start the work.
    /// </summary>
    private void GoTo(int index) {
        var current = _pages[_pageIndex];
        if (current is WizardPage.Progress or WizardPage.Finished)
            return;
        if (index < 0 || index >= _pageIndex)
            return;
        if (_pages[index] == WizardPage.Progress)
            return;
        ShowPage(index);
    }

    /// <summary>
    /// Offers Repair and Uninstall as commands. Each click records the choice and calls
    /// OnNextAsync, which moves to Progress and starts the work at once. Repair is hidden when a
    /// newer version is installed. The accent follows the /uninstall argument.
    /// </summary>
    private void BuildMaintenance() {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = WizardTheme.Canvas };

        var remove = new WizardChoice {
            Kind = WizardChoiceKind.Command,
            Accent = _args.Uninstall,
            Title = S("Desinstalar", "Uninstall"),
            Detail = S("Remove a aplicação deste PC.", "Removes the application from this PC."),
            Height = 82,
        };
        remove.Click += async (_, _) => {
            _maintenanceUninstall = true;
            await OnNextAsync();
        };

        var repair = new WizardChoice {
            Kind = WizardChoiceKind.Command,
            Accent = !_args.Uninstall,
            Title = S("Reparar", "Repair"),
            Detail = S("Repõe os ficheiros em falta e mantém o que já configurou.",
                "Restores missing files and keeps what you already configured."),
            Height = 82,
            Visible = !_newerAlreadyInstalled,
        };
        repair.Click += async (_, _) => {
            _maintenanceUninstall = false;
            await OnNextAsync();
        };

        repair.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        remove.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        repair.TabIndex = 0;
        remove.TabIndex = 1;

        // Repair sits at y 4 and Uninstall at 4 + 82 + 28 = 114. When Repair is hidden, Uninstall
        // moves up to y 4. Both stretch to the panel width, with a floor of 120.
        void LayoutChoices() {
            int w = Math.Max(120, panel.ClientSize.Width);
            int y = 4;
            if (!_newerAlreadyInstalled) {
                repair.SetBounds(0, y, w, 82);
                y += 82 + 28;
            }

            remove.SetBounds(0, y, w, 82);
        }

        panel.Resize += (_, _) => LayoutChoices();
        panel.Controls.Add(repair);
        panel.Controls.Add(remove);
        LayoutChoices();
        _contentHost.Controls.Add(panel);
    }

    /// <summary>
    /// Hidden for uninstall runs, or when the manifest's Ui settings turn it off. It shows by
    /// default when Ui is null.
    /// </summary>
    private bool DirectoryPageShown() =>
        !_args.Uninstall && (_manifest.Ui?.ShowInstallPathOrDefault ?? true);

    /// <summary>
    /// Welcome has content only for updates: a note naming the version being replaced. Otherwise
    /// the content area stays empty.
    /// </summary>
    private void BuildWelcome() {
        if (_olderVersion is null)
            return;

        var panel = new Panel { Dock = DockStyle.Fill, BackColor = WizardTheme.Canvas };
        var note = new Label {
            ForeColor = WizardTheme.Ink,
            BackColor = WizardTheme.Canvas,
            Font = WizardTheme.Body,
            Text = S($"A versão {_olderVersion} instalada será removida e substituída por {_manifest.Product.Version}.",
                $"Installed version {_olderVersion} will be removed and replaced with {_manifest.Product.Version}."),
        };

        // The note's height is its word-wrapped text measured at the panel width plus 8, with a
        // floor of 36, so a long product name wraps instead of being clipped.
        void LayoutText() {
            int textWidth = Math.Max(120, panel.ClientSize.Width);
            int textHeight = TextRenderer.MeasureText(note.Text, note.Font,
                new Size(textWidth, int.MaxValue),
                TextFormatFlags.WordBreak).Height + 8;
            note.SetBounds(0, 0, textWidth, Math.Max(36, textHeight));
        }

        panel.Resize += (_, _) => LayoutText();
        panel.Controls.Add(note);
        LayoutText();
        _contentHost.Controls.Add(panel);
    }

    /// <summary>
    /// Opens a modal, fixed-size dialog with the license text, or the built-in terms when no
    /// license file exists. The using block disposes it when ShowDialog returns.
    /// </summary>
    private void ShowTerms() {
        using var dlg = new Form {
            Text = S("Termos", "Terms"),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(640, 460),
            BackColor = WizardTheme.Canvas,
            ForeColor = WizardTheme.Ink,
            Font = WizardTheme.Body,
            ShowInTaskbar = false,
        };
        var body = new TextBox {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = WizardTheme.Card,
            ForeColor = WizardTheme.Ink,
            Font = WizardTheme.Body,
            Text = LoadTermsText(),
            Dock = DockStyle.Fill,
        };
        var close = MakeButton(S("Fechar", "Close"), false);
        close.Click += (_, _) => dlg.Close();
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = WizardTheme.Canvas };
        // The button is placed 140 pixels from the right edge and is 112 wide, leaving a 28-pixel
        // margin like the main footer.
        bar.Resize += (_, _) => close.SetBounds(bar.Width - 140, 12, 112, ButtonHeight);
        bar.Controls.Add(close);
        var inner = new Panel { Dock = DockStyle.Fill, BackColor = WizardTheme.Canvas, Padding = new Padding(20, ContentGap, 20, 8) };
        inner.Controls.Add(body);
        dlg.Controls.Add(inner);
        dlg.Controls.Add(bar);
        // Applies one of the DWM attributes the main window sets, once the dialog has a handle.
        // Errors are ignored.
        dlg.Shown += (_, _) => {
            try {
                int dark = 1;
                DwmSetWindowAttribute(dlg.Handle, 20, ref dark, 4);
            } catch {
            }
        };
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// A license file found by ResolveEulaPath takes precedence, and the built-in closed-software
    /// terms are the fallback.
    /// </summary>
    private string LoadTermsText() {
        string? path = ResolveEulaPath();
        if (!string.IsNullOrEmpty(path))
            return NormalizeNewlines(SafeReadAllText(path));

        return DefaultClosedTerms();
    }

    private string DefaultClosedTerms() {
        string product = _manifest.Product.Name;
        return S(
            product + " é software fechado.\r\n\r\n" +
            "Só pode usá-lo tal como é fornecido, para o seu próprio trabalho.\r\n" +
            "Não pode redistribuí-lo, partilhá-lo, alugá-lo ou vendê-lo.\r\n" +
            "Não pode modificá-lo nem desmontá-lo.\r\n" +
            "É fornecido tal como está, sem garantia.",
            product + " is closed software.\r\n\r\n" +
            "You may use it only as it is provided, for your own work.\r\n" +
            "You may not redistribute it, share it, rent it, or sell it.\r\n" +
            "You may not modify it or take it apart.\r\n" +
            "It is provided as is, with no warranty.");
    }

    /// <summary>
    /// The page is only added when ResolveEulaPath found an existing file, which is what the
    /// null-forgiving operator relies on. Acceptance is kept in _eulaAccepted, so going Back and
    /// returning keeps the box checked and Next enabled to match.
    /// </summary>
    private void BuildEula() {
        string path = ResolveEulaPath()!;
        var shell = new Panel {
            Dock = DockStyle.Fill,
            BackColor = WizardTheme.Canvas,
            Padding = new Padding(14),
        };
        // Paints a rounded card behind the borderless text box. The 14-pixel padding keeps the
        // text inside the rounded corners.
        shell.Paint += (_, e) => {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var outline = WizardTheme.Round(
                new Rectangle(0, 0, shell.Width - 1, shell.Height - 1),
                12);
            using var fill = new SolidBrush(WizardTheme.Card);
            using var border = new Pen(WizardTheme.Edge);
            g.FillPath(fill, outline);
            g.DrawPath(border, outline);
        };

        var body = new TextBox {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = WizardTheme.Card,
            ForeColor = WizardTheme.Ink,
            Font = WizardTheme.Body,
            Text = NormalizeNewlines(SafeReadAllText(path)),
        };
        shell.Controls.Add(body);

        var accept = new WizardCheck {
            Dock = DockStyle.Bottom,
            Height = 36,
            Text = S("Aceito os termos do contrato de licença",
                "I accept the terms in the license agreement"),
            Checked = _eulaAccepted,
        };
        accept.CheckedChanged += (_, _) => {
            _eulaAccepted = accept.Checked;
            _btnNext.Enabled = _eulaAccepted;
        };
        _btnNext.Enabled = _eulaAccepted;

        // Added last, the checkbox docks to the bottom first. The 14-pixel lane docks above it,
        // and the text card fills the rest.
        var stack = new Panel { Dock = DockStyle.Fill, BackColor = WizardTheme.Canvas };
        var laneBelow = new Panel { Dock = DockStyle.Bottom, Height = 14, BackColor = WizardTheme.Canvas };
        stack.Controls.Add(shell);
        stack.Controls.Add(laneBelow);
        stack.Controls.Add(accept);
        _contentHost.Controls.Add(stack);
    }

    /// <summary>
    /// Two option cards for per-user and per-machine installs. A click sets _scope, keeps exactly
    /// one card selected, and recomputes the default folder.
    /// </summary>
    private void BuildScope() {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = WizardTheme.Canvas };

        var user = new WizardChoice {
            Kind = WizardChoiceKind.Option,
            Title = S("Apenas eu", "Only me"),
            Detail = S("Instala só na conta atual.", "Installs for the current account only."),
            Dock = DockStyle.Top,
            Height = 104,
            Selected = _scope == InstallScope.PerUser,
        };
        var lane = new Panel { Dock = DockStyle.Top, Height = 12, BackColor = WizardTheme.Canvas };
        var machine = new WizardChoice {
            Kind = WizardChoiceKind.Option,
            Title = S("Todos os utilizadores", "All users"),
            Detail = S("Requer administrador. Fica disponível em todas as contas deste PC.",
                "Requires an administrator. Available to every account on this PC."),
            Dock = DockStyle.Top,
            Height = 104,
            Selected = _scope == InstallScope.PerMachine,
        };

        machine.Click += (_, _) => {
            _scope = InstallScope.PerMachine;
            machine.Selected = true;
            user.Selected = false;
            RefreshInstallDirFromScope();
        };
        user.Click += (_, _) => {
            _scope = InstallScope.PerUser;
            user.Selected = true;
            machine.Selected = false;
            RefreshInstallDirFromScope();
        };

        panel.Controls.Add(user);
        panel.Controls.Add(lane);
        panel.Controls.Add(machine);
        _contentHost.Controls.Add(panel);
    }

    /// <summary>
    /// An explicit /dir argument always wins. Otherwise the folder is re-derived for the new scope
    /// without the argument, replacing any folder chosen earlier on the Directory page.
    /// </summary>
    private void RefreshInstallDirFromScope() {
        if (!string.IsNullOrWhiteSpace(_args.InstallDir))
            return;
        var resolver = new PathResolver(_manifest.Product, _scope, null);
        resolver.ApplyRootTargets(_manifest.RootTargets, null);
        _installDir = resolver.Expand("[APPDIR]").TrimEnd('\\', '/');
    }

    /// <summary>
    /// A rounded field holds a borderless text box and a Browse link. Edits are trimmed into
    /// _installDir as they happen. The border turns to the accent color and thickens to 1.75 while
    /// the text box has focus.
    /// </summary>
    private void BuildDirectory() {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = WizardTheme.Canvas };
        var shell = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = WizardTheme.Canvas };
        var browse = MakeButton(S("Procurar", "Browse"), false);
        browse.Role = WizardButtonRole.Link;
        browse.Font = WizardTheme.Body;
        browse.BackColor = WizardTheme.Card;
        var tb = new TextBox {
            BorderStyle = BorderStyle.None,
            BackColor = WizardTheme.Card,
            ForeColor = WizardTheme.Ink,
            Font = WizardTheme.Body,
            Text = _installDir,
        };
        tb.TextChanged += (_, _) => _installDir = tb.Text.Trim();

        browse.Click += (_, _) => {
            using var dlg = new FolderBrowserDialog {
                Description = S("Escolher a pasta de instalação", "Choose the install folder"),
                SelectedPath = Directory.Exists(_installDir) ? _installDir : "",
            };
            if (dlg.ShowDialog(this) == DialogResult.OK) {
                _installDir = dlg.SelectedPath;
                tb.Text = _installDir;
                ShowPathTail(tb);
            }
        };

        void LayoutPathField() {
            // Vertically centers 28-pixel controls in the 52-pixel shell (y = 12). Browse is at
            // least 96 pixels wide, right-aligned 16 pixels in, and the text box takes the space
            // to its left.
            int innerY = Math.Max(0, (shell.Height - 28) / 2);
            int browseW = Math.Max(96, TextRenderer.MeasureText(browse.Text, browse.Font).Width + 8);
            browse.SetBounds(shell.Width - ContentGap - browseW, innerY, browseW, 28);
            tb.SetBounds(ContentGap, innerY, Math.Max(40, browse.Left - 12), 28);
            ThemeHelpers.CenterEditText(tb);
        }

        bool focused = false;

        shell.Paint += (_, e) => {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = WizardTheme.Round(new Rectangle(0, 0, shell.Width - 1, shell.Height - 1), 10);
            using var fill = new SolidBrush(WizardTheme.Card);
            using var border = new Pen(focused ? WizardTheme.Accent : WizardTheme.Edge,
                focused ? 1.75f : 1f);
            g.FillPath(fill, path);
            g.DrawPath(border, path);
        };

        tb.GotFocus += (_, _) => {
            focused = true;
            shell.Invalidate();
        };
        tb.LostFocus += (_, _) => {
            focused = false;
            shell.Invalidate();
        };
        shell.Resize += (_, _) => LayoutPathField();
        shell.Controls.Add(tb);
        shell.Controls.Add(browse);
        // Bounds are set once the handle exists. The caret move is queued with BeginInvoke so it
        // runs after layout, showing the end of a long path.
        shell.HandleCreated += (_, _) => {
            LayoutPathField();
            shell.BeginInvoke(() => ShowPathTail(tb));
        };

        var hint = new Label {
            Dock = DockStyle.Top,
            Height = 36,
            ForeColor = WizardTheme.Muted,
            BackColor = WizardTheme.Canvas,
            Font = WizardTheme.Small,
            Text = S("A aplicação fica nesta pasta.", "The application is installed into this folder."),
            Padding = new Padding(2, 10, 0, 0),
        };
        panel.Controls.Add(hint);
        panel.Controls.Add(shell);
        _contentHost.Controls.Add(panel);
    }

    /// <summary>
    /// Called on the worker thread. Shows the lock-notice dialog on the UI
    /// thread and waits for the answer before continuing.
    /// </summary>
    private bool ConfirmCloseLockedApps(FileLockNotice notice) {
        // Joins the names and file paths for the prompt. More than one app name switches to plural
        // wording, and IsUpdate chooses the update or setup text.
        string apps = string.Join(", ", notice.AppNames);
        string files = string.Join(Environment.NewLine, notice.Files);
        bool plural = notice.AppNames.Count > 1;

        string question = IsUpdate
            ? (plural
                ? S($"Estas aplicações estão abertas e estão a bloquear a atualização: {apps}.{Environment.NewLine}{Environment.NewLine}{files}{Environment.NewLine}{Environment.NewLine}Quer fechá-las e continuar?",
                    $"These applications are open and are blocking the update: {apps}.{Environment.NewLine}{Environment.NewLine}{files}{Environment.NewLine}{Environment.NewLine}Close them and continue?")
                : S($"{apps} está aberto e está a bloquear a atualização.{Environment.NewLine}{Environment.NewLine}{files}{Environment.NewLine}{Environment.NewLine}Quer fechá-lo e continuar?",
                    $"{apps} is open and is blocking the update.{Environment.NewLine}{Environment.NewLine}{files}{Environment.NewLine}{Environment.NewLine}Close it and continue?"))
            : (plural
                ? S($"Estas aplicações estão abertas e estão a bloquear a instalação: {apps}.{Environment.NewLine}{Environment.NewLine}{files}{Environment.NewLine}{Environment.NewLine}Quer fechá-las e continuar?",
                    $"These applications are open and are blocking the setup: {apps}.{Environment.NewLine}{Environment.NewLine}{files}{Environment.NewLine}{Environment.NewLine}Close them and continue?")
                : S($"{apps} está aberto e está a bloquear a instalação.{Environment.NewLine}{Environment.NewLine}{files}{Environment.NewLine}{Environment.NewLine}Quer fechá-lo e continuar?",
                    $"{apps} is open and is blocking the setup.{Environment.NewLine}{Environment.NewLine}{files}{Environment.NewLine}{Environment.NewLine}Close it and continue?"));

        // Invoke blocks the worker until the user answers. No is the default button and the
        // starting value, so any outcome other than Yes returns false.
        var answer = DialogResult.No;
        try {
            Invoke(new Action(() => {
                answer = MessageBox.Show(this, question, Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
            }));
        } catch {
            // Form already gone — do not close anything on our own.
            return false;
        }

        return answer == DialogResult.Yes;
    }

    /// <summary>
    /// Builds the progress view, then runs the service on a thread-pool task. Fields the task
    /// writes are read on the UI thread only after its queued ShowPage(Finished) runs. The four
    /// Top-docked controls stack from the last added, giving the percentage, status text, spacer,
    /// then the bar.
    /// </summary>
    private void BuildProgressAndStart() {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = WizardTheme.Canvas };
        var bar = new WizardProgress { Dock = DockStyle.Top, Height = 8 };
        var percent = new Label {
            Dock = DockStyle.Top,
            Height = 48,
            ForeColor = WizardTheme.Ink,
            BackColor = WizardTheme.Canvas,
            Font = WizardTheme.Title,
            Text = "0%",
        };
        var status = new Label {
            Dock = DockStyle.Top,
            Height = 32,
            ForeColor = WizardTheme.Muted,
            BackColor = WizardTheme.Canvas,
            Font = WizardTheme.Body,
            Text = S("A preparar…", "Preparing…"),
        };
        var spacer = new Panel { Dock = DockStyle.Top, Height = 18, BackColor = WizardTheme.Canvas };
        panel.Controls.Add(bar);
        panel.Controls.Add(spacer);
        panel.Controls.Add(status);
        panel.Controls.Add(percent);
        _contentHost.Controls.Add(panel);

        // Runs on the worker and marshals to the UI thread. The percentage is clamped, so 120
        // shows 100% and -5 shows 0%. A disposed bar means the page is gone, so nothing is
        // updated.
        void OnProgress(int pct, string msg) {
            try {
                BeginInvoke(() => {
                    try {
                        if (bar.IsDisposed)
                            return;
                        bar.Value = Math.Clamp(pct, 0, 100);
                        percent.Text = $"{Math.Clamp(pct, 0, 100)}%";
                        status.Text = msg;
                    } catch {
                    }
                });
            } catch {
            }
        }

        _ = Task.Run(() => {
            try {
                // A copy of the arguments with Quiet set and the wizard's current scope, folder
                // and launch choice, so the service runs without its own UI.
                var phaseArgs = new InstallArgs {
                    Quiet = true,
                    Uninstall = _args.Uninstall,
                    Repair = _args.Repair,
                    Scope = _scope,
                    InstallDir = _installDir,
                    LogPath = _args.LogPath,
                    NoRestart = _args.NoRestart,
                    ContentDir = _args.ContentDir,
                    LaunchAfterInstall = _launchAfter,
                    Language = _args.Language,
                };
                var svc = new InstallerService(_manifest, _contentDir, _selfExe, phaseArgs, _log, OnProgress,
                    ConfirmCloseLockedApps);
                _exitCode = svc.Run();
                _failureDetail = svc.FailureMessage;
                // Picks the main program from the install log. For example, with files
                // "Tool.Updater.exe" and "Tool.exe", the first path matching the rules is
                // "Tool.exe".
                var log = InstallerService.TryLoadInstallLog(_manifest.Product.ProductCode);
                _mainExePath = log?.Files.FirstOrDefault(f =>
                    f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                    !f.Contains("Updater", StringComparison.OrdinalIgnoreCase) &&
                    !f.Contains("Uninstall", StringComparison.OrdinalIgnoreCase));
            } catch (Exception ex) {
                // An exception counts as failure with exit code 1. The message is shown in the
                // status line and in a dialog on the UI thread.
                _log.Error(ex, "Install/uninstall failed");
                _exitCode = 1;
                try {
                    BeginInvoke(new Action(() => {
                        status.Text = S("Falhou: ", "Failed: ") + ex.Message;
                        MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                } catch {
                }
            } finally {
                // Set before the page change is queued, so the Finished page and any later close
                // see the work as done.
                _workFinished = true;
                try {
                    BeginInvoke(new Action(() => {
                        int finished = _pages.IndexOf(WizardPage.Finished);
                        if (finished >= 0)
                            ShowPage(finished);
                    }));
                } catch {
                }
            }
        });
    }

    /// <summary>
    /// Shows a success or failure mark and a message matching the action. A launch checkbox appears
    /// only after a successful install or update that the manifest allows. A link to the log
    /// appears only on failure when a log path exists.
    /// </summary>
    private void BuildFinished() {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = WizardTheme.Canvas };
        bool ok = _exitCode == 0;
        var badge = new FinishedMark {
            Dock = DockStyle.Top,
            Height = 72,
            Success = ok,
        };
        var msg = new Label {
            Dock = DockStyle.Top,
            Height = string.IsNullOrEmpty(_failureDetail) ? 64 : 120,
            ForeColor = WizardTheme.Ink,
            BackColor = WizardTheme.Canvas,
            Font = WizardTheme.Body,
            Text = ok
                ? (_args.Uninstall
                    ? S($"{_manifest.Product.Name} foi removido.", $"{_manifest.Product.Name} was removed.")
                    : _args.Repair
                        ? S($"{_manifest.Product.Name} foi reparado.", $"{_manifest.Product.Name} was repaired.")
                        : IsUpdate
                            ? S($"{_manifest.Product.Name} foi atualizado.", $"{_manifest.Product.Name} was updated.")
                            : S($"{_manifest.Product.Name} foi instalado.", $"{_manifest.Product.Name} was installed."))
                : (_failureDetail
                    ?? (IsUpdate
                        ? S("A atualização não terminou. O registo tem o detalhe.",
                            "The update did not finish. The log has the detail.")
                        : S("A instalação não terminou. O registo tem o detalhe.",
                            "Setup did not finish. The log has the detail."))),
        };

        bool canLaunch = _manifest.Ui?.ShowLaunchAfterInstallOrDefault ?? true;
        if (ok && !_args.Uninstall && !_args.Repair && canLaunch) {
            var launch = new WizardCheck {
                Dock = DockStyle.Top,
                Height = 36,
                Text = S("Abrir " + _manifest.Product.Name, "Launch " + _manifest.Product.Name),
                Checked = true,
            };
            // Showing the checkbox checked also resets _launchAfter to true, whatever the argument
            // said.
            _launchAfter = true;
            launch.CheckedChanged += (_, _) => _launchAfter = launch.Checked;
            panel.Controls.Add(launch);
        } else {
            _launchAfter = false;
        }

        if (!ok && !string.IsNullOrWhiteSpace(_log.LogPath)) {
            string prefix = S("Registo: ", "Log: ");
            string logPath = _log.LogPath;
            var link = new LinkLabel {
                Dock = DockStyle.Top,
                Height = 48,
                Font = WizardTheme.Small,
                ForeColor = WizardTheme.Muted,
                LinkColor = WizardTheme.Muted,
                ActiveLinkColor = WizardTheme.Muted,
                VisitedLinkColor = WizardTheme.Muted,
                DisabledLinkColor = WizardTheme.Muted,
                LinkBehavior = LinkBehavior.HoverUnderline,
                BackColor = WizardTheme.Canvas,
                Text = prefix + logPath,
                Cursor = Cursors.Hand,
            };
            // Only the path part is a link, starting after the prefix. For example, "Log: " is 5
            // characters, so the link starts at index 5.
            link.Links.Add(prefix.Length, logPath.Length);
            link.LinkClicked += (_, _) => OpenLog(logPath);
            panel.Controls.Add(link);
        }

        panel.Controls.Add(msg);
        panel.Controls.Add(badge);
        _contentHost.Controls.Add(panel);
        // Runs after ShowPage's own button reset and overrides it for this page: Back and Cancel
        // off, Next enabled and labeled Finish.
        _btnBack.Enabled = false;
        _btnCancel.Enabled = false;
        _btnNext.Enabled = true;
        _btnNext.Text = S("Concluir", "Finish");
    }

    /// <summary>
    /// Opens the log with its default handler through the shell. A failure is reported in a message
    /// box and does not stop the wizard.
    /// </summary>
    private static void OpenLog(string path) {
        try {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "Log", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Handles Next and the Maintenance choices. It copies the maintenance choice into _args,
    /// finishes and closes on the last page, and holds on the Eula page until acceptance. On the
    /// page before Progress it checks the folder and elevation. Otherwise it advances one page.
    /// </summary>
    private async Task OnNextAsync() {
        var page = _pages[_pageIndex];

        if (page == WizardPage.Maintenance) {
            _args.Uninstall = _maintenanceUninstall;
            _args.Repair = !_maintenanceUninstall;
        }

        if (page == WizardPage.Finished) {
            // Launches only after success, when a main executable was found and still exists. A
            // launch error is logged and the window still closes.
            if (_launchAfter && _exitCode == 0
                && !string.IsNullOrEmpty(_mainExePath) && File.Exists(_mainExePath)) {
                try {
                    Process.Start(new ProcessStartInfo {
                        FileName = _mainExePath,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(_mainExePath),
                    });
                } catch (Exception ex) {
                    _log.Warn("Launch failed: " + ex.Message);
                }
            }

            // _workFinished is already true here, so closing does not prompt.
            Close();
            return;
        }

        if (page == WizardPage.Eula && !_eulaAccepted) {
            MessageBox.Show(this, S("Aceite o contrato de licença para continuar.",
                    "Please accept the license agreement to continue."),
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_pages.ElementAtOrDefault(_pageIndex + 1) == WizardPage.Progress) {
            if (page == WizardPage.Directory && string.IsNullOrWhiteSpace(_installDir)) {
                MessageBox.Show(this, S("Escolha uma pasta de instalação.", "Please choose an install folder."),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // When the manifest has no Build section, admin rights are required. Per-machine scope
            // always needs them too.
            bool manifestRequiresAdmin = _manifest.Build?.RequireAdmin ?? true;
            bool needsElevation = (_scope == InstallScope.PerMachine || manifestRequiresAdmin)
                                  && !ElevationHelper.IsAdministrator();
            // Uninstall runs skip this check. Otherwise a non-admin process restarts itself
            // elevated with the scope, folder and relevant switches. If that start succeeds, this
            // window closes with exit code 0 and no prompt.
            if (!_args.Uninstall && needsElevation) {
                var retryArgs = new List<string> {
                    _scope == InstallScope.PerMachine ? "/scope=machine" : "/scope=user",
                    "/dir=" + _installDir,
                };
                if (!string.IsNullOrWhiteSpace(_args.LogPath))
                    retryArgs.Add("/log=" + _args.LogPath);
                if (_args.NoRestart)
                    retryArgs.Add("/norestart");
                if (!string.IsNullOrWhiteSpace(_args.ContentDir))
                    retryArgs.Add("/content=" + _args.ContentDir);
                if (_args.Repair)
                    retryArgs.Add("/repair");

                bool started = ElevationHelper.RelaunchElevated(retryArgs);
                if (started) {
                    _exitCode = 0;
                    _workFinished = true;
                    Close();
                    return;
                }

                // Reached when the elevated restart did not start. The wizard stays on the current
                // page after telling the user why.
                string adminMsg = _scope == InstallScope.PerMachine
                    ? (IsUpdate
                        ? S("São necessários privilégios de administrador para atualizar para todos os utilizadores.",
                            "Administrator privileges are required to update for all users.")
                        : S("São necessários privilégios de administrador para instalar para todos os utilizadores.",
                            "Administrator privileges are required for all-users installation."))
                    : (IsUpdate
                        ? S("São necessários privilégios de administrador para esta atualização.",
                            "Administrator privileges are required for this update (RequireAdmin).")
                        : S("São necessários privilégios de administrador para esta instalação.",
                            "Administrator privileges are required for this setup (RequireAdmin)."));
                MessageBox.Show(this, adminMsg, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        // Moving onto Progress here starts the work through BuildProgressAndStart.
        if (_pageIndex < _pages.Count - 1)
            ShowPage(_pageIndex + 1);

        await Task.CompletedTask;
    }

    /// <summary>
    /// Back is disabled on Progress and Finished, so this only runs on earlier pages.
    /// </summary>
    private void GoBack() {
        if (_pageIndex > 0)
            ShowPage(_pageIndex - 1);
    }

    /// <summary>
    /// Puts the caret at the end and scrolls to it, so the last folder names of a long path stay
    /// visible. An empty or disposed box is left alone.
    /// </summary>
    private static void ShowPathTail(TextBox tb) {
        if (tb.IsDisposed || tb.TextLength == 0)
            return;
        tb.SelectionStart = tb.TextLength;
        tb.SelectionLength = 0;
        tb.ScrollToCaret();
    }

    /// <summary>
    /// Turns CRLF, lone CR and lone LF into CRLF, which a multiline TextBox needs to break lines.
    /// CRLF is collapsed first so it is not doubled: "a\nb\rc\r\nd" becomes "a\r\nb\r\nc\r\nd".
    /// </summary>
    private static string NormalizeNewlines(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");

    /// <summary>
    /// Read errors come back as a message string instead of an exception, so the license page or
    /// terms dialog still opens and shows the reason.
    /// </summary>
    private static string SafeReadAllText(string path) {
        try {
            string text = File.ReadAllText(path);
            if (!text.StartsWith(@"{\rtf", StringComparison.Ordinal))
                return text;
            // An RTF license (staged under any name) is shown as its plain text.
            using var rtf = new RichTextBox { Rtf = text };
            return rtf.Text;
        } catch (Exception ex) {
            return "(Unable to read license file: " + ex.Message + ")";
        }
    }

    /// <summary>
    /// Draws the Finished page badge: a 56-pixel circle in the success color with a check mark, or
    /// in the accent color with an exclamation mark.
    /// </summary>
    private sealed class FinishedMark : Control {
        public bool Success { get; set; } = true;

        public FinishedMark() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = WizardTheme.Canvas;
            Height = 72;
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            var circle = new Rectangle(0, 4, 56, 56);
            using var fill = new SolidBrush(Success ? WizardTheme.Success : WizardTheme.Accent);
            g.FillEllipse(fill, circle);
            using var pen = new Pen(Color.White, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            if (Success) {
                g.DrawLine(pen, 16, 32, 24, 42);
                g.DrawLine(pen, 24, 42, 40, 22);
            } else {
                g.DrawLine(pen, 28, 16, 28, 34);
                g.FillEllipse(Brushes.White, 25, 40, 6, 6);
            }
        }
    }

    /// <summary>
    /// The order here is only the enum's; the pages' display order comes from _pages.
    /// </summary>
    private enum WizardPage {
        Welcome,
        Maintenance,
        Eula,
        Scope,
        Directory,
        Progress,
        Finished,
    }
}
