/*
 * Shows a borderless, topmost splash window that paints a red radial glow, a centred image with an
 * optional wrapped product name, a progress bar and a credit line, then closes itself. The
 * constructor picks the image from caller-supplied bytes first, then from an embedded resource
 * chosen by whether a product name was given. A 30 ms WinForms timer starts when the form is first
 * shown. Each tick advances the elapsed count and repaints, and the form closes once the chosen
 * duration is reached. The images, their backing stream and both fonts are disposed together when
 * the form closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ZALVETIA.Installer.UI;

/// <summary>Simple branded splash with the norneDor mark, product name, and loading bar.</summary>
public sealed class SplashForm : Form
{
    private const int TickMs = 30;

    // Runtime is randomised within a 4–7 second range, so the splash never
    // feels algorithmically predictable. Picked once when the form is constructed.
    private readonly int _durationMs = Random.Shared.Next(4000, 7001);
    private readonly Image? _logo;
    private readonly Image? _mark;
    /// <summary>
    /// Kept for the form's lifetime because GDI+ images created with Image.FromStream need their
    /// source stream to stay open; it is disposed after the images in FormClosed.
    /// </summary>
    private readonly MemoryStream? _logoStream;
    private readonly string? _productName;
    private readonly Font _nameFont;
    private readonly Font _creditFont;
    private static readonly Color LogoRed = Color.FromArgb(242, 22, 33);
    private readonly System.Windows.Forms.Timer _timer;
    private int _elapsed;

    public SplashForm(string? productName = null, byte[]? logoBytes = null)
    {
        // Whitespace-only names become null, and null means no name for both the resource choice
        // and the text layout below.
        _productName = string.IsNullOrWhiteSpace(productName) ? null : productName.Trim();
        _nameFont = new Font("Segoe UI", 22f, FontStyle.Regular, GraphicsUnit.Pixel);
        _creditFont = new Font("Segoe UI", 8f, FontStyle.Regular, GraphicsUnit.Pixel);

        FormBorderStyle = FormBorderStyle.None;
        ControlBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.Black;
        ClientSize = new Size(880, 420);
        TopMost = true;
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);

        if (logoBytes is { Length: > 0 })
        {
            try
            {
                _logoStream = new MemoryStream(logoBytes);
                _logo = Image.FromStream(_logoStream);
                // When LogoMark.FromImage returns null, a bitmap copy of the logo becomes the
                // mark, so a successful load from caller bytes always sets _mark.
                _mark = LogoMark.FromImage(_logo) ?? new Bitmap(_logo);
            }
            catch
            {
                // Any decode or extraction failure disposes what was created and resets all three
                // fields, so the embedded-resource fallback below runs.
                _logo?.Dispose();
                _logo = null;
                _mark = null;
                _logoStream?.Dispose();
                _logoStream = null;
            }
        }

        if (_mark == null && _logo == null)
        {
            // A mark is extracted only when a product name exists; without one, only _logo is set
            // and drawn whole.
            bool withName = _productName == null;
            string resourceName = withName
                ? "CS.Installer.UI.Logo_cAS_Black_Transparent.png"
                : "CS.Installer.UI.Symbol_cAS_Transparent.png";
            // If the resource is missing, both images stay null and painting shows only the glow,
            // the name if given, the bar and the credit.
            Stream? resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (resource != null)
            {
                // The manifest stream is copied into memory so it can be disposed while the image
                // keeps a live source.
                _logoStream = new MemoryStream();
                resource.CopyTo(_logoStream);
                resource.Dispose();
                _logoStream.Position = 0;
                _logo = Image.FromStream(_logoStream);
                if (!withName)
                    _mark = LogoMark.FromImage(_logo);
            }
        }

        _timer = new System.Windows.Forms.Timer { Interval = TickMs };
        _timer.Tick += (_, _) =>
        {
            // Time advances by the nominal interval, not measured time, so delayed ticks stretch
            // the real runtime. For example, a 5000 ms duration closes on the 167th tick (5010
            // ms).
            _elapsed += TickMs;
            Invalidate();
            if (_elapsed >= _durationMs)
            {
                _timer.Stop();
                Close();
            }
        };

        // Starting on Shown keeps the bar at zero until the window is actually visible.
        Shown += (_, _) => _timer.Start();
        FormClosed += (_, _) =>
        {
            _timer.Dispose();
            _mark?.Dispose();
            _logo?.Dispose();
            _logoStream?.Dispose();
            _nameFont.Dispose();
            _creditFont.Dispose();
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Black);

        // A 560x320 ellipse centred in the window, whose gradient fades from alpha 90 at the
        // centre to fully transparent at the edge.
        Rectangle glowBounds = new(ClientSize.Width / 2 - 280, ClientSize.Height / 2 - 160, 560, 320);
        using (GraphicsPath path = GlowPath(glowBounds))
        using (PathGradientBrush glow = new(path))
        {
            glow.CenterColor = Color.FromArgb(90, LogoRed);
            glow.SurroundColors = new[] { Color.FromArgb(0, LogoRed) };
            g.FillEllipse(glow, glowBounds);
        }

        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        DrawCenteredMark(g);

        // A 360x4 track placed 108 px below the vertical centre, at y=318 in the 420 px window.
        Rectangle barTrack = new((ClientSize.Width - 360) / 2, ClientSize.Height / 2 + 108, 360, 4);
        using (SolidBrush track = new(Color.FromArgb(64, LogoRed)))
            g.FillRectangle(track, barTrack);
        // For example, 2500 of 5000 ms gives 180 px. The clamp keeps the bar inside the track when
        // _elapsed overshoots on the last tick.
        int barWidth = (int)(barTrack.Width * Math.Clamp(_elapsed / (float)_durationMs, 0f, 1f));
        if (barWidth > 0)
        {
            Rectangle bar = new(barTrack.X, barTrack.Y, barWidth, barTrack.Height);
            using SolidBrush brush = new(LogoRed);
            g.FillRectangle(brush, bar);
        }

        DrawCredit(g);
    }

    private void DrawCredit(Graphics g)
    {
        // Measured on every paint so the text sits 16 px from the right edge and 12 px from the
        // bottom.
        SizeF credit = g.MeasureString("powered by norneDor", _creditFont);
        float cx = ClientSize.Width - credit.Width - 16f;
        float cy = ClientSize.Height - credit.Height - 12f;
        using SolidBrush creditColor = new(Color.FromArgb(186, 186, 186));
        g.DrawString("powered by norneDor", _creditFont, creditColor, cx, cy);
    }

    /// <summary>
    /// Draws the brand mark (plus the product name, if any) as one vertically-stacked,
    /// horizontally-centred block. Because mark and name are drawn together, a tall symbol
    /// mark can never overlap the name, and a long product name simply wraps onto more lines.
    /// </summary>
    private void DrawCenteredMark(Graphics g)
    {
        Image? img = _mark ?? _logo;
        string[] lines = [];
        int lineHeight = 0, nameSpace = 0;

        using StringFormat format = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Near
        };
        // Names are laid out in a band with 40 px side margins, 800 px wide at the default size.
        // Max keeps it at least 40 px on very small windows.
        int wrapWidth = Math.Max(40, ClientSize.Width - 80);
        if (_productName != null)
        {
            // Wrap onto lines so the name never runs off the window.
            lines = TitleWrap.Lines(_productName, _nameFont, wrapWidth, null);
            // Measuring "Ag" covers ascenders and descenders. The extra 18 px in nameSpace covers
            // the 14 px gap under the image plus slack.
            lineHeight = Math.Max(1, (int)Math.Ceiling(g.MeasureString("Ag", _nameFont, int.MaxValue, format).Height));
            nameSpace = lines.Length * lineHeight + 18;
        }

        // A wide signature is fitted into a 640x180 box; everything else is fitted
        // into a 112-px square.
        bool wideSignature = img is not null && img.Width > img.Height * 1.4f;
        // For example, a 300x100 image is wide (3 > 1.4). Its scale is min(640/300, 180/100) =
        // 1.8, which draws it at 540x180.
        int maxWidth = wideSignature ? 640 : 112;
        int maxHeight = wideSignature ? 180 : 112;

        int w = 0, h = 0;
        if (img != null)
        {
            float scale = Math.Min(maxWidth / (float)img.Width, maxHeight / (float)img.Height);
            w = Math.Max(1, (int)(img.Width * scale));
            h = Math.Max(1, (int)(img.Height * scale));
        }

        int contentHeight = h + nameSpace;
        // The image-plus-name block is centred vertically, then raised 28 px to clear the progress
        // bar below.
        int y = (ClientSize.Height - contentHeight) / 2 - 28;

        if (img != null)
        {
            Rectangle r = new((ClientSize.Width - w) / 2, y, w, h);
            g.DrawImage(img, r);
        }

        if (_productName == null)
            return;

        using SolidBrush brush = new(Color.White);
        // Each line gets a rectangle one line tall plus 2 px, starting 14 px under the image.
        float lineY = y + h + 14f;
        foreach (string line in lines)
        {
            g.DrawString(line, _nameFont, brush,
                new RectangleF(40, lineY, wrapWidth, lineHeight + 2), format);
            lineY += lineHeight;
        }
    }

    /// <summary>
    /// The caller owns the returned path; OnPaint disposes it with using.
    /// </summary>
    private static GraphicsPath GlowPath(Rectangle bounds)
    {
        GraphicsPath path = new();
        path.AddEllipse(bounds);
        return path;
    }
}
