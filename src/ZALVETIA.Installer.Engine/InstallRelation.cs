using ZALVETIA.Installer.Core.Services;

namespace ZALVETIA.Installer.Engine;

/// <summary>How an installed version of the product family stands to this package.</summary>
internal static class InstallRelation
{
    public enum Kind { None, Older, Same, Newer }

    /// <summary>Compares the package with the newest of the installed versions.</summary>
    public static Kind Decide(string packageVersion, IEnumerable<string> installedVersions, out string installed)
    {
        // Blank entries are skipped; with none left, installed is "" and the result is None.
        installed = installedVersions.Where(v => !string.IsNullOrWhiteSpace(v))
            .OrderByDescending(v => v, Comparer<string>.Create(Compare))
            .FirstOrDefault() ?? "";
        if (installed.Length == 0)
        {
            return Kind.None;
        }

        // Only the newest installed version counts; older ones beside it do not change the result.
        var c = Compare(installed, packageVersion);
        return c < 0 ? Kind.Older : c == 0 ? Kind.Same : Kind.Newer;
    }

    public static int Compare(string? a, string? b)
    {
        var okA = SemVersion.TryParse(a, out var va);
        var okB = SemVersion.TryParse(b, out var vb);
        if (okA && okB)
        {
            return va.CompareTo(vb);
        }

        // Parsable versions compare as versions, and a parsable one ranks above one that is not.
        // Two unparsable strings compare as text, ignoring case.
        return okA == okB ? string.Compare(a, b, StringComparison.OrdinalIgnoreCase) : okA ? 1 : -1;
    }
}
