/*
 * Parses version text into major, minor and patch numbers plus an optional pre-release label, and
 * orders versions by those values. TryParse underlies both Parse and IsNewer. ToString writes back
 * only the parsed parts.
 */
namespace ZALVETIA.Installer.Core.Services;

/// <summary>
/// Lightweight MAJOR.MINOR.PATCH parser.
/// </summary>
public readonly struct SemVersion : IComparable<SemVersion>
{
    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string? PreRelease { get; }

    public SemVersion(int major, int minor, int patch, string? preRelease = null)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        PreRelease = preRelease;
    }

    public static bool TryParse(string? text, out SemVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Every leading 'v' or 'V' is removed, and build metadata after '+' is dropped before the
        // pre-release split. So "v1.2-beta+5" gives 1.2.0 with the label "beta".
        text = text.Trim().TrimStart('v', 'V');

        string? pre = null;
        var plusIdx = text.IndexOf('+');
        if (plusIdx >= 0)
        {
            text = text[..plusIdx];
        }

        var dashIdx = text.IndexOf('-');
        if (dashIdx >= 0)
        {
            pre = text[(dashIdx + 1)..];
            text = text[..dashIdx];
        }

        var parts = text.Split('.');
        // One to four dot parts are accepted. A fourth part is neither parsed nor kept, and a
        // missing minor or patch counts as zero.
        if (parts.Length < 1 || parts.Length > 4)
        {
            return false;
        }

        if (!int.TryParse(parts[0], out var major))
        {
            return false;
        }

        var minor = 0;
        var patch = 0;
        if (parts.Length > 1 && !int.TryParse(parts[1], out minor))
        {
            return false;
        }

        if (parts.Length > 2 && !int.TryParse(parts[2], out patch))
        {
            return false;
        }

        version = new SemVersion(major, minor, patch, pre);
        return true;
    }

    public static SemVersion Parse(string text)
    {
        if (!TryParse(text, out var v))
        {
            throw new FormatException("Invalid version: " + text);
        }

        return v;
    }

    public int CompareTo(SemVersion other)
    {
        var c = Major.CompareTo(other.Major);
        if (c != 0)
        {
            return c;
        }

        c = Minor.CompareTo(other.Minor);
        if (c != 0)
        {
            return c;
        }

        c = Patch.CompareTo(other.Patch);
        if (c != 0)
        {
            return c;
        }

        // When the numbers are equal, a release ranks above any pre-release (1.0.0 > 1.0.0-rc).
        // Two labels compare as whole strings, ignoring case.
        if (PreRelease == null && other.PreRelease == null)
        {
            return 0;
        }

        if (PreRelease == null)
        {
            return 1;
        }

        if (other.PreRelease == null)
        {
            return -1;
        }

        return string.Compare(PreRelease, other.PreRelease, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsNewer(string? candidate, string? current)
    {
        // Returns false when either text fails to parse.
        return TryParse(candidate, out var a) && TryParse(current, out var b) && a.CompareTo(b) > 0;
    }

    public override string ToString()
        => PreRelease == null ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{PreRelease}";
}
