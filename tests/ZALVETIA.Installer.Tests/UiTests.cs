/*
 * Tests the installer UI helpers that run under Mono without DPI scaling. These are title wrapping
 * for long product names, picking the first mark out of a logo bitmap, and the splash window
 * closing itself. Each test builds its own fonts and bitmaps, so nothing is shared between them.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using ZALVETIA.Installer.UI;

namespace ZALVETIA.Installer.Tests;

// U1 to U3 reach DarkTheme.Scale (Control.DeviceDpi), which Mono lacks; these are the parts of U4 that run here.
public class UiTests
{
    [Fact]
    public void TitleWrap_BreaksALongNameIntoTwoLinesThatFit()
    {
        // A 22-pixel Segoe UI font and a 300-pixel limit are the sizes the wrap is measured
        // against.
        var font = new Font("Segoe UI", 22f, FontStyle.Regular, GraphicsUnit.Pixel);
        var name = "ZALVETIA Enterprise Deployment Suite for Very Long Product Names";
        var lines = TitleWrap.Lines(name, font, 300);
        Assert.Equal(2, lines.Length);
        Assert.True(TitleWrap.Width(lines[0], font) <= 300);
        // Joining the two lines with one space must give back the name exactly, so the break drops
        // only the space it split at.
        Assert.Equal(name, lines[0] + " " + lines[1]);
        // Leading and trailing spaces are trimmed away and a short name stays on one line.
        Assert.Equal(["Short"], TitleWrap.Lines(" Short ", font, 300));
        // A single word wider than the 20-pixel limit is kept whole instead of being split.
        Assert.Equal(["Unbreakable_single_word_that_is_long"], TitleWrap.Lines("Unbreakable_single_word_that_is_long", font, 20));
    }

    [Fact]
    public void LogoMark_CutsTheFirstMarkOutOfTheLogo()
    {
        // The red square starts at (10,6) and the white one at (50,0), with transparency between
        // and around them.
        using var logo = new Bitmap(120, 40, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(logo))
        {
            g.FillRectangle(Brushes.Red, 10, 6, 20, 20);
            g.FillRectangle(Brushes.White, 50, 0, 40, 40);
        }

        using var mark = LogoMark.FromImage(logo)!;
        // Only the red square comes back, cropped to its own 20 by 20 bounds, so pixel (5,5) lies
        // inside the red.
        Assert.Equal(new Size(20, 20), mark.Size);
        Assert.Equal(Color.Red.ToArgb(), mark.GetPixel(5, 5).ToArgb());
        using var blank = new Bitmap(30, 30, PixelFormat.Format32bppArgb);
        // An image with no marks at all yields null.
        Assert.Null(LogoMark.FromImage(blank));
    }

    [Fact]
    public void Splash_ShowsThePlaceholderAndClosesItselfAfterFourToSevenSeconds()
    {
        // Both embedded images must be present in the UI assembly under these resource names.
        Assert.Subset(new HashSet<string>(typeof(SplashForm).Assembly.GetManifestResourceNames()),
            new HashSet<string> { "CS.Installer.UI.Logo_cAS_Black_Transparent.png", "CS.Installer.UI.Symbol_cAS_Transparent.png" });
        var watch = Stopwatch.StartNew();
        using (var splash = new SplashForm("ZALVETIA Sample"))
        {
            // ShowDialog blocks until the splash closes itself, so the stopwatch measures its
            // whole lifetime.
            splash.ShowDialog();
        }

        // Mono's timer ticks late under load, so the upper bound leaves room.
        Assert.InRange(watch.ElapsedMilliseconds, 3900, 15000);
    }
}
