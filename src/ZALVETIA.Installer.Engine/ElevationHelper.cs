using System.Diagnostics;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace ZALVETIA.Installer.Engine;

internal static class ElevationHelper
{
    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Starts this exe again with the runas verb; false when it did not start (UAC declined).</summary>
    public static bool RelaunchElevated(IEnumerable<string> args) =>
        Start(new ProcessStartInfo(Application.ExecutablePath, JoinArgs(args)) { UseShellExecute = true, Verb = "runas" });

    /// <summary>
    /// A plain start with no shell, so the new process gets this one's rights.
    /// </summary>
    public static bool Relaunch(string exe, IEnumerable<string> args) =>
        Start(new ProcessStartInfo(exe, JoinArgs(args)) { UseShellExecute = false });

    /// <summary>Quotes as the command line is split again: backslashes before a quote, or before the closing quote, are doubled.</summary>
    internal static string JoinArgs(IEnumerable<string> args) =>
        string.Join(" ", args.Select(a => a.Length > 0 && a.IndexOfAny([' ', '\t', '"']) < 0 ? a
            : "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""));

    private static bool Start(ProcessStartInfo info)
    {
        try
        {
            // A declined UAC prompt throws Win32Exception, which is reported as false.
            return Process.Start(info) != null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
