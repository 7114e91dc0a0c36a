/*
 * Picks Portuguese or English wizard text from a language code, and declares small enums for
 * wizard choices, caption glyphs, step states and button roles.
 */
namespace ZALVETIA.Installer.Engine;
internal static class WizardStrings
{
  public static bool IsEnglish(string lang)
  {
    if (!string.IsNullOrWhiteSpace(lang))
      return lang.StartsWith("en", StringComparison.OrdinalIgnoreCase);
    // A blank language falls back to the UI culture: "pt-BR" gives Portuguese, while any other
    // culture, such as "de-DE", gives English.
    return !System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("pt", StringComparison.OrdinalIgnoreCase);
  }
  public static string T(string lang, string pt, string en) => IsEnglish(lang) ? en : pt;
}

internal enum WizardChoiceKind { Option, Command }
internal enum WizardCaptionGlyph { Minimize, Maximize, Restore, Close }
internal enum WizardStepState { Upcoming, Current, Done }
internal enum WizardButtonRole { Primary, Ghost, Link, Text }
