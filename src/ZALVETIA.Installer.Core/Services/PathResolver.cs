/*
 * Expands bracketed [Name] tokens in install paths into real folders and product values. The
 * constructor fills one case-insensitive table in a fixed order: folder tokens first, then product
 * fields, and last APPDIR and InstallDir, which come from expanding the default install path with
 * the tokens already present. Expand always resolves against the table as it stands at call time,
 * so a token must be set before any path that uses it is expanded.
 */
using System.Text.RegularExpressions;
using ZALVETIA.Installer.Core.Models;

namespace ZALVETIA.Installer.Core.Services;

/// <summary>Windows Installer-style [Token] expansion for install paths.</summary>
public sealed class PathResolver
{
    private static readonly Regex TokenRegex = new(@"\[(?<name>[^\]]+)\]", RegexOptions.Compiled);

    private readonly Dictionary<string, string> _tokens = new(StringComparer.OrdinalIgnoreCase);

    public PathResolver(ProductInfo product, InstallScope? scopeOverride = null, string? installDirOverride = null)
    {
        var scope = scopeOverride ?? product.InstallScope;

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The Start menu programs folder and the startup folder follow the scope: the all-users
        // folders for per-machine installs, the current user's otherwise.
        var programs = scope == InstallScope.PerMachine
            ? Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
            : Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        var startup = scope == InstallScope.PerMachine
            ? Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)
            : Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var temp = Path.GetTempPath();

        // For a per-user install both program-files tokens point at LocalAppData\Programs, so
        // templates built on either land in the user's profile.
        if (scope == InstallScope.PerUser)
        {
            programFiles = Path.Combine(localAppData, "Programs");
            programFilesX86 = programFiles;
        }

        // Each folder token ends in one backslash (see AppendSep), so
        // "[ProgramFiles64Folder][Manufacturer]" needs no separator between the two tokens.
        Set("ProgramFiles64Folder", AppendSep(programFiles));
        Set("ProgramFilesFolder", AppendSep(programFilesX86));
        Set("CommonFiles64Folder", AppendSep(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles)));
        Set("CommonFilesFolder", AppendSep(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86)));
        Set("CommonAppDataFolder", AppendSep(programData));
        Set("AppDataFolder", AppendSep(appData));
        Set("LocalAppDataFolder", AppendSep(localAppData));
        Set("DesktopFolder", AppendSep(desktop));
        Set("ProgramMenuFolder", AppendSep(programs));
        Set("StartupFolder", AppendSep(startup));
        Set("WindowsFolder", AppendSep(windows));
        Set("System64Folder", AppendSep(system32));
        Set("SystemFolder", AppendSep(system32));
        Set("TempFolder", AppendSep(temp));
        Set("UserProfileFolder", AppendSep(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        Set("PersonalFolder", AppendSep(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)));

        Set("Manufacturer", SanitizePathSegment(product.Manufacturer));
        Set("ProductName", SanitizePathSegment(product.Name));
        Set("ProductVersion", product.Version);
        Set("ProductCode", product.ProductCode.ToString("B").ToUpperInvariant());
        Set("UpgradeCode", product.UpgradeCode.ToString("B").ToUpperInvariant());

        // This must run after every token above is set, since the default path is built from them.
        // A non-blank override replaces the result as given, without expansion.
        var installDir = Expand(product.InstallDirDefault);
        if (!string.IsNullOrWhiteSpace(installDirOverride))
        {
            installDir = installDirOverride!;
        }

        // Trailing separators are trimmed and one backslash is added, so "D:\Apps//" and "D:\Apps"
        // both become "D:\Apps\".
        Set("APPDIR", AppendSep(installDir.TrimEnd('\\', '/')));
        Set("InstallDir", AppendSep(installDir.TrimEnd('\\', '/')));
    }

    /// <summary>
    /// Pairs are handled in enumeration order, and each value is expanded against the table as it
    /// is then. A root can therefore use a root from an earlier pair but not from a later one.
    /// Blank keys are skipped, and a null value gives an empty token.
    /// </summary>
    public void ApplyRootTargets(IEnumerable<KeyValuePair<string, string>> rootTargets, string? installDirOverride)
    {
        foreach (var pair in rootTargets)
        {
            if (string.IsNullOrWhiteSpace(pair.Key))
            {
                continue;
            }

            var expanded = Expand(pair.Value ?? "");
            SetRoot(pair.Key, expanded);
        }

        // The override comes last, so it beats any root target named APPDIR. Quotes are stripped,
        // and a relative path resolves against the current directory.
        if (!string.IsNullOrWhiteSpace(installDirOverride))
        {
            var app = Path.GetFullPath(installDirOverride.Trim().Trim('"'));
            SetRoot("APPDIR", app);
            Set("InstallDir", AppendSep(app.TrimEnd('\\', '/')));
        }
    }

    public void SetRoot(string id, string expandedPath)
    {
        Set(id, AppendSep(expandedPath.TrimEnd('\\', '/')));
    }

    public void Set(string name, string value) => _tokens[name] = value;

    public string Expand(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        var result = input;
        // Repeated passes let a token's value contain further tokens. Unknown tokens stay as
        // written. The loop stops when a pass changes nothing or after ten passes, which bounds
        // cycles such as A=[B], B=[A].
        for (var pass = 0; pass < 10; pass++)
        {
            var next = TokenRegex.Replace(result, m =>
            {
                var token = m.Groups["name"].Value;
                return _tokens.TryGetValue(token, out var value) ? value : m.Value;
            });
            if (next == result)
            {
                break;
            }

            result = next;
        }

        // Slashes are converted after expansion, so slashes inside token values are converted too.
        return result.Replace('/', '\\');
    }

    public IReadOnlyDictionary<string, string> Tokens => _tokens;

    private static string AppendSep(string path)
    {
        // Empty input stays empty, so a folder the system reports as missing yields an empty token
        // rather than a lone backslash.
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        if (!path.EndsWith('\\') && !path.EndsWith('/'))
        {
            return path + "\\";
        }

        return path;
    }

    /// <summary>
    /// Turns a display name into one file-name segment. Pipes, slashes and invalid file-name
    /// characters become spaces, runs of spaces collapse to one, and the ends are trimmed, so
    /// "My/Co  |X" gives "My Co X". Blank input gives "App", but input made only of such characters
    /// ends up empty.
    /// </summary>
    public static string SanitizePathSegment(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "App";
        }

        value = value.Replace('|', ' ').Replace('/', ' ').Replace('\\', ' ');
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Select(c => invalid.Contains(c) ? ' ' : c).ToArray());
        while (sanitized.Contains("  ", StringComparison.Ordinal))
        {
            sanitized = sanitized.Replace("  ", " ", StringComparison.Ordinal);
        }

        return sanitized.Trim();
    }
}
