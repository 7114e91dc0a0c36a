/*
 * Creates Windows .lnk shortcut files. CreateShortcut makes the parent folder first, then tries
 * the WScript.Shell COM object through late-bound dynamic calls. If that throws, it logs a warning
 * and builds a PowerShell script driving the same object, fed to powershell.exe on standard input.
 * Escape makes the values safe inside the script's single-quoted literals. The COM path sets
 * optional properties only when non-empty, while the script path always sets them, using empty
 * strings; both set the icon only when its file exists.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using ZALVETIA.Installer.Core.Util;

namespace ZALVETIA.Installer.Engine;

public static class ShortcutHelper
{
    /// <summary>
    /// Creates a .lnk shortcut. Uses WScript.Shell via late binding (no NuGet dependency).
    /// Falls back to a small PowerShell script if COM activation fails in restricted hosts.
    /// </summary>
    public static void CreateShortcut(
        string lnkPath,
        string targetPath,
        string? arguments,
        string? workingDirectory,
        string? description,
        string? iconPath,
        InstallerLogger? log = null)
    {
        // Done once for both paths, since neither COM nor the script creates missing folders for
        // the .lnk.
        Directory.CreateDirectory(Path.GetDirectoryName(lnkPath)!);

        try
        {
            CreateViaCom(lnkPath, targetPath, arguments, workingDirectory, description, iconPath);
            log?.Info("Shortcut created (COM): " + lnkPath);
            return;
        }
        catch (Exception ex)
        {
            log?.Warn("COM shortcut failed (" + ex.Message + "); trying PowerShell fallback.");
        }

        // Errors from the fallback are not caught here, so the caller sees an
        // InvalidOperationException when both ways fail.
        CreateViaPowerShell(lnkPath, targetPath, arguments, workingDirectory, description, iconPath, log);
    }

    private static void CreateViaCom(
        string lnkPath,
        string targetPath,
        string? arguments,
        string? workingDirectory,
        string? description,
        string? iconPath)
    {
        // A missing ProgID or failed activation throws, which CreateShortcut catches to switch to
        // PowerShell.
        var wshType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell ProgID not available.");

        dynamic shell = Activator.CreateInstance(wshType)
            ?? throw new InvalidOperationException("Failed to create WScript.Shell.");

        try
        {
            dynamic link = shell.CreateShortcut(lnkPath);
            link.TargetPath = targetPath;
            if (!string.IsNullOrEmpty(arguments))
            {
                link.Arguments = arguments;
            }

            if (!string.IsNullOrEmpty(workingDirectory))
            {
                link.WorkingDirectory = workingDirectory;
            }

            if (!string.IsNullOrEmpty(description))
            {
                link.Description = description;
            }

            if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
            {
                link.IconLocation = iconPath;
            }

            link.Save();
            Marshal.FinalReleaseComObject(link);
        }
        finally
        {
            // Releasing the COM references here frees them now instead of at finalisation; the
            // shell is released even when setting a property or saving throws.
            Marshal.FinalReleaseComObject(shell);
        }
    }

    private static void CreateViaPowerShell(
        string lnkPath,
        string targetPath,
        string? arguments,
        string? workingDirectory,
        string? description,
        string? iconPath,
        InstallerLogger? log)
    {
        // Every value sits inside a single-quoted PowerShell literal and passes through Escape, so
        // a quote in a path cannot end the literal.
        var script = $@"
$ws = New-Object -ComObject WScript.Shell
$s = $ws.CreateShortcut('{Escape(lnkPath)}')
$s.TargetPath = '{Escape(targetPath)}'
$s.Arguments = '{Escape(arguments ?? "")}'
$s.WorkingDirectory = '{Escape(workingDirectory ?? "")}'
$s.Description = '{Escape(description ?? "")}'
";
        if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
        {
            script += "$s.IconLocation = '" + Escape(iconPath) + "'\n";
        }

        script += "$s.Save()\n";

        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -Command -",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var proc = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Failed to start PowerShell.");
        proc.StandardInput.Write(script);
        // Closing the input marks the end of the script, so PowerShell runs it and exits.
        proc.StandardInput.Close();
        // Both pipes are read at once, so a full stderr pipe cannot block PowerShell while stdout is read.
        var stderrRead = proc.StandardError.ReadToEndAsync();
        var stdout = proc.StandardOutput.ReadToEnd();
        var stderr = stderrRead.Result;
        // Waits at most 60000 ms (one minute) for PowerShell to exit.
        proc.WaitForExit(60000);
        // A non-zero exit logs both streams and throws with the stderr text.
        if (proc.ExitCode != 0)
        {
            log?.Error("PowerShell shortcut failed: " + stderr + "\n" + stdout);
            throw new InvalidOperationException("Failed to create shortcut via PowerShell: " + stderr);
        }

        log?.Info("Shortcut created (PowerShell): " + lnkPath);
    }

    /// <summary>
    /// Writes every single quote, and each typographic variant, twice, which is how PowerShell
    /// writes a quote inside a single-quoted string; for example O'Brien becomes O''Brien. A null
    /// input gives an empty string.
    /// </summary>
    internal static string Escape(string s)
    {
        // PowerShell treats typographic single quotes like ' inside single-quoted strings.
        var sb = new StringBuilder();
        foreach (var c in s ?? "")
        {
            sb.Append(c);
            if (c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B')
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }
}
