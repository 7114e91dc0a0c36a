using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZALVETIA.Installer.UI;

/// <summary>
/// GDI-baseret tekstombrydning — finder det ordskift, der holder hver linje inden for en given pixelbredde,
/// målt med <see cref="TextRenderer"/> via <see cref="Width"/>.
/// </summary>
public static class TitleWrap
{
    /// <summary>
    /// SingleLine and NoPadding keep a measured candidate from wrapping or gaining padding.
    /// NoPrefix counts '&amp;' as a visible character.
    /// </summary>
    private const TextFormatFlags MeasureFlags =
        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.Left |
        TextFormatFlags.SingleLine;

    /// <summary>Wrap <paramref name="text"/> til én eller to visningslinjer, så første linje passer til <paramref name="maxWidth"/>.</summary>
    public static string[] Lines(string? text, Font font, int maxWidth, Graphics? g = null)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0) return new[] { "" };
        maxWidth = Math.Max(1, maxWidth);
        if (Width(t, font, g) <= maxWidth) return new[] { t };
        var words = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2) return new[] { t }; // et enkelt ord kan ikke brydes
        string line1 = words[0];
        int fit = 1;
        for (int i = 1; i < words.Length; i++)
        {
            // The first word is always kept, even when it alone exceeds maxWidth.
            string candidate = line1 + " " + words[i];
            if (Width(candidate, font, g) > maxWidth) break;
            line1 = candidate;
            fit = i + 1;
        }
        // Rejoined words can fit where the original did not, for example when runs of spaces were
        // collapsed. The text is then returned whole.
        if (fit >= words.Length) return new[] { t };
        // The second line is not measured and may be wider than maxWidth.
        return new[] { line1, string.Join(' ', words.Skip(fit)) };
    }

    /// <summary>Samme pixelbredde som <see cref="TextRenderer"/> tegner <paramref name="text"/> med ved <paramref name="font"/>.</summary>
    public static int Width(string? text, Font font, Graphics? g = null)
    {
        var proposed = new Size(int.MaxValue, int.MaxValue);
        Size size = g is null
            ? TextRenderer.MeasureText(text, font, proposed, MeasureFlags)
            : TextRenderer.MeasureText(g, text, font, proposed, MeasureFlags);
        return Math.Max(1, size.Width);
    }

    /// <summary>Pixelhøjde ved én tekstlinje (måles ved kendt tegn).</summary>
    public static int LineHeight(Font font)
    {
        // "Ag" covers both ascender and descender height.
        Size size = TextRenderer.MeasureText("Ag", font, new Size(int.MaxValue, int.MaxValue), MeasureFlags);
        return Math.Max(1, size.Height);
    }
}
