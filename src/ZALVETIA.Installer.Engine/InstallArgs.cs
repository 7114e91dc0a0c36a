using ZALVETIA.Installer.Core.Models;

namespace ZALVETIA.Installer.Engine;

/// <summary>Setup.exe's command line (see Program.ShowHelpAndExit).</summary>
public sealed class InstallArgs
{
    public bool ShowHelp { get; set; }
    public bool Quiet { get; set; }
    public bool Uninstall { get; set; }
    public bool Repair { get; set; }
    public InstallScope? Scope { get; set; }
    public string? InstallDir { get; set; }
    public string? LogPath { get; set; }
    public bool NoRestart { get; set; }
    public string? ContentDir { get; set; }
    public bool LaunchAfterInstall { get; set; }
    public bool FromTemp { get; set; }
    public string Language { get; set; } = "";

    public static InstallArgs Parse(IEnumerable<string> args)
    {
        var result = new InstallArgs();
        foreach (var raw in args)
        {
            // Spaces and surrounding quotes are dropped first, so "/dir=C:\Apps" and
            // /dir="C:\Apps" both work.
            var arg = raw.Trim().Trim('"');
            // Only the first '=' splits, so a value may itself contain '='.
            var eq = arg.IndexOf('=');
            // Switch names ignore case; values keep theirs.
            var name = (eq < 0 ? arg : arg[..eq]).ToLowerInvariant();
            var value = eq < 0 ? "" : arg[(eq + 1)..].Trim().Trim('"');
            // Unknown switches, and /scope with anything but user or machine, are ignored without
            // error. When a switch repeats, the last one wins. A value switch given without '='
            // gets an empty value.
            switch (name)
            {
                case "/help" or "/?": result.ShowHelp = true; break;
                case "/quiet" or "/s" or "/silent": result.Quiet = true; break;
                case "/uninstall" or "/x": result.Uninstall = true; break;
                case "/repair" or "/f": result.Repair = true; break;
                case "/norestart": result.NoRestart = true; break;
                case "/launch": result.LaunchAfterInstall = true; break;
                case "/from-temp": result.FromTemp = true; break;
                case "/scope" when value.Equals("user", StringComparison.OrdinalIgnoreCase): result.Scope = InstallScope.PerUser; break;
                case "/scope" when value.Equals("machine", StringComparison.OrdinalIgnoreCase): result.Scope = InstallScope.PerMachine; break;
                case "/dir" or "/installdir" or "/targetdir": result.InstallDir = value; break;
                case "/log": result.LogPath = value; break;
                case "/content": result.ContentDir = value; break;
                case "/lang": result.Language = value; break;
            }
        }

        return result;
    }
}
