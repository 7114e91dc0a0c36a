using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ZALVETIA.Installer.Core.Models;
using ZALVETIA.Installer.Core.Services;

namespace ZALVETIA.Installer.Engine;

// The install sections beyond files: prerequisites, locked apps, registry, shortcuts, services, custom actions.
public sealed partial class InstallerService
{
    /// <summary>
    /// Short and full hive names, in any case, are accepted as the first segment of
    /// DetectRegistryKey.
    /// </summary>
    private static readonly Dictionary<string, RegistryRoot> HiveNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["HKLM"] = RegistryRoot.HKLM, ["HKEY_LOCAL_MACHINE"] = RegistryRoot.HKLM,
        ["HKCU"] = RegistryRoot.HKCU, ["HKEY_CURRENT_USER"] = RegistryRoot.HKCU,
        ["HKCR"] = RegistryRoot.HKCR, ["HKEY_CLASSES_ROOT"] = RegistryRoot.HKCR,
        ["HKU"] = RegistryRoot.HKU, ["HKEY_USERS"] = RegistryRoot.HKU,
    };

    /// <summary>
    /// Unlike PathResolver.Expand, this makes a single pass, so a token value that itself holds
    /// tokens stays unexpanded.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"\[(?<name>[^\]]+)\]");

    /// <summary>Replaces only the [Token]s; every other character stays as written (arguments and URLs keep their slashes).</summary>
    private string? ExpandTokens(string? text) => text is null ? null
        : TokenPattern.Replace(text, m => _resolver.Tokens.TryGetValue(m.Groups["name"].Value, out var value) ? value : m.Value);

    /// <summary>
    /// Any other root, HKCU included, maps to the current user's hive.
    /// </summary>
    private static RegistryKey Hive(RegistryRoot root) => root switch
    {
        RegistryRoot.HKLM => Registry.LocalMachine,
        RegistryRoot.HKCR => Registry.ClassesRoot,
        RegistryRoot.HKU => Registry.Users,
        _ => Registry.CurrentUser,
    };

    private void InstallPrerequisites()
    {
        // Disabled entries are skipped, and one already present is never downloaded.
        foreach (var prereq in _manifest.Prerequisites.Where(p => p.Enabled))
        {
            var name = string.IsNullOrWhiteSpace(prereq.DisplayName) ? prereq.Id.ToString() : prereq.DisplayName;
            if (IsPresent(prereq))
            {
                _log.Info($"Prerequisite {name} is present.");
                continue;
            }

            if (string.IsNullOrWhiteSpace(prereq.DownloadUrl))
            {
                throw new InvalidOperationException($"Prerequisite {name} is missing and has no download URL.");
            }

            Report(3, $"Installing {name}…");
            // A new folder per download keeps the URL's file name without clashing with earlier
            // runs. A URL with no file name gives setup.exe. A URL that is not absolute throws
            // here.
            var file = Path.Combine(Path.GetTempPath(), "CS.Installer", "prereq-" + Guid.NewGuid().ToString("N"),
                Path.GetFileName(new Uri(prereq.DownloadUrl!).LocalPath) is { Length: > 0 } fileName ? fileName : "setup.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            try
            {
                using var web = new WebClient();
                web.DownloadFile(prereq.DownloadUrl!, file);
            }
            catch (WebException ex)
            {
                throw new InvalidOperationException($"Prerequisite {name} could not be downloaded: {ex.Message}", ex);
            }

            // Nothing runs unless the file's SHA-256 matches. The hex is compared without dashes
            // and ignoring case. A prerequisite with no Sha256 never matches, so it is never run.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var downloaded = File.OpenRead(file))
            {
                if (!string.Equals(BitConverter.ToString(sha.ComputeHash(downloaded)).Replace("-", ""), prereq.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Prerequisite {name} was not run: its download does not match the package's SHA-256.");
                }
            }

            // " /norestart" goes after the package's own silent arguments.
            var args = (prereq.SilentArgs ?? "") + (_args.NoRestart ? " /norestart" : "");
            var code = RunProcess(new ProcessStartInfo(file, args.Trim()) { UseShellExecute = false }, wait: true);
            // 3010 is the Windows Installer code for success with a restart needed, so it counts
            // as success.
            if (code is not (0 or 3010))
            {
                throw new InvalidOperationException($"Prerequisite {name} failed with exit code {code}.");
            }
        }
    }

    /// <summary>Looks for DetectRegistryKey (HIVE\path) and, when named, DetectRegistryValue at MinVersion or above.</summary>
    private static bool IsPresent(PrerequisiteEntry prereq)
    {
        if (string.IsNullOrWhiteSpace(prereq.DetectRegistryKey))
        {
            return false;
        }

        // Forward slashes are accepted. Without a known hive prefix the whole path is read under
        // HKLM, so Software\X and HKLM\Software\X are the same.
        var path = prereq.DetectRegistryKey!.Trim().Replace('/', '\\');
        var slash = path.IndexOf('\\');
        var root = RegistryRoot.HKLM;
        if (slash > 0 && HiveNames.TryGetValue(path[..slash], out var named))
        {
            (root, path) = (named, path[(slash + 1)..]);
        }

        using var key = Hive(root).OpenSubKey(path);
        // With no value named, the key's presence alone decides.
        if (key == null || string.IsNullOrWhiteSpace(prereq.DetectRegistryValue))
        {
            return key != null;
        }

        var value = key.GetValue(prereq.DetectRegistryValue)?.ToString();
        // The value is compared as text, so a DWORD counts by its decimal form. A blank MinVersion
        // accepts any value.
        return value != null && (string.IsNullOrWhiteSpace(prereq.MinVersion) || InstallRelation.Compare(value, prereq.MinVersion) >= 0);
    }

    /// <summary>Running programs that use a file to be written, or that Updater.CloseProcesses names, are closed only when the callback says yes.</summary>
    private void CloseLockedApps(IEnumerable<string> targets)
    {
        // Paths are compared in full form and ignoring case, so different spellings of one file
        // match.
        var files = new HashSet<string>(targets.Select(FullPath), StringComparer.OrdinalIgnoreCase);
        // Names are compared without extension, so app.exe in CloseProcesses matches a process
        // named app.
        var names = new HashSet<string>(_manifest.Updater.CloseProcesses.Select(n => Path.GetFileNameWithoutExtension(n.Trim())), StringComparer.OrdinalIgnoreCase);
        using var current = Process.GetCurrentProcess();
        // Setup itself is never closed.
        var self = current.Id;
        var locking = new List<(Process Process, string Name, string File)>();
        foreach (var process in Process.GetProcesses())
        {
            string? name = null, file = null;
            try
            {
                name = process.ProcessName;
                // When the path cannot be read, the process can still match by name.
                file = process.MainModule?.FileName;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
            {
                // Exited meanwhile, or another user's process.
            }

            // Each process is disposed once: here if it is not kept, otherwise after the prompt or
            // the kill.
            if (process.Id != self && name != null && ((file != null && files.Contains(FullPath(file))) || names.Contains(name)))
            {
                locking.Add((process, name, file ?? name));
            }
            else
            {
                process.Dispose();
            }
        }

        if (locking.Count == 0)
        {
            return;
        }

        var notice = new FileLockNotice
        {
            AppNames = locking.Select(l => l.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Files = locking.Select(l => l.File).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
        };
        _log.Warn("Applications in use: " + string.Join(", ", notice.AppNames));
        // No callback counts as a no.
        if (_confirmLockedApps == null || !_confirmLockedApps(notice))
        {
            locking.ForEach(l => l.Process.Dispose());
            throw new InvalidOperationException("Close these applications and run setup again: " + string.Join(", ", notice.AppNames));
        }

        foreach (var (process, name, _) in locking)
        {
            try
            {
                // Each is killed and given up to 10 seconds to exit so its files are released
                // before they are written. Failures are only logged.
                process.Kill();
                process.WaitForExit(10000);
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                _log.Warn($"Could not close {name}: {ex.Message}");
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    private static string FullPath(string path)
    {
        // A path that cannot be normalized is compared as given.
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    private void WriteRegistry()
    {
        foreach (var entry in _manifest.Registry)
        {
            var path = ExpandTokens(entry.Key)!.Trim('\\');
            var record = new RegistryRecord { Root = entry.Root, Key = path };
            // Walks up from the full key, noting each key that does not exist yet until it meets
            // one that does. For Software\A\B with only Software present, CreatedKeys holds
            // Software\A\B then Software\A, deepest first, which is the order removal needs.
            for (var k = path; k.Length > 0; k = k.Contains('\\') ? k[..k.LastIndexOf('\\')] : "")
            {
                using var exists = Hive(entry.Root).OpenSubKey(k);
                if (exists != null)
                {
                    break;
                }

                record.CreatedKeys.Add(k);
            }

            // The record goes in before anything is written, so a failure part way still leaves
            // what was created on record.
            _record.Registry.Add(record);
            using var key = Hive(entry.Root).CreateSubKey(path);
            foreach (var value in entry.Values)
            {
                var data = ExpandTokens(value.Data) ?? "";
                // DWord values above the int range wrap to the same 32 bits, so 0xFFFFFFFF is
                // stored as -1. Multi-string lines split on CRLF or LF, with empty lines kept.
                // Binary skips non-hex characters and drops a trailing odd digit: "0A 1B-2" gives
                // 0A 1B.
                object typed = value.Type switch
                {
                    RegistryValueType.DWord => unchecked((int)ParseNumber(data)),
                    RegistryValueType.QWord => ParseNumber(data),
                    RegistryValueType.MultiString => data.Split(["\r\n", "\n"], StringSplitOptions.None),
                    RegistryValueType.Binary => ParseHex(data),
                    _ => data,
                };
                // RegistryValueType names must match RegistryValueKind names; Enum.Parse throws on
                // one that does not.
                key.SetValue(value.Name, typed, (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), value.Type.ToString()));
                record.Values.Add(value.Name);
            }
        }
    }

    /// <summary>
    /// Hex after 0x is read unsigned. Decimal is read signed, then unsigned for values above
    /// long.MaxValue, which wrap: 18446744073709551615 gives -1. Other text throws FormatException.
    /// </summary>
    private static long ParseNumber(string data)
    {
        data = data.Trim();
        return data.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? unchecked((long)ulong.Parse(data[2..], System.Globalization.NumberStyles.HexNumber))
            : long.TryParse(data, out var signed) ? signed : unchecked((long)ulong.Parse(data));
    }

    private static byte[] ParseHex(string data)
    {
        var hex = new string(data.Where(Uri.IsHexDigit).ToArray());
        return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }

    /// <summary>
    /// Values are removed first, then each created key only if it is now empty, deepest first, so
    /// keys that gained other data stay.
    /// </summary>
    private static void RemoveRegistry(InstallLog installed)
    {
        foreach (var record in installed.Registry)
        {
            using (var key = Hive(record.Root).OpenSubKey(record.Key, true))
            {
                foreach (var name in record.Values)
                {
                    // A missing key or value is skipped.
                    key?.DeleteValue(name, false);
                }
            }

            foreach (var created in record.CreatedKeys)
            {
                using var key = Hive(record.Root).OpenSubKey(created);
                if (key is { SubKeyCount: 0, ValueCount: 0 })
                {
                    // The open handle is closed before the key is deleted.
                    key.Close();
                    Hive(record.Root).DeleteSubKey(created, false);
                }
            }
        }
    }

    private void CreateShortcuts()
    {
        foreach (var shortcut in _manifest.Shortcuts)
        {
            // Any location other than Desktop and ProgramMenu goes to the Startup folder.
            var folder = _resolver.Expand(shortcut.Location switch
            {
                ShortcutLocation.Desktop => "[DesktopFolder]",
                ShortcutLocation.ProgramMenu => "[ProgramMenuFolder]",
                _ => "[StartupFolder]",
            });
            // Empty when that special folder does not exist on this system.
            if (string.IsNullOrEmpty(folder))
            {
                _log.Warn($"No {shortcut.Location} folder on this system; shortcut {shortcut.Name} skipped.");
                continue;
            }

            var lnk = Path.Combine(folder, shortcut.Name + ".lnk");
            ShortcutHelper.CreateShortcut(lnk, ExpandTokens(shortcut.Target)!, ExpandTokens(shortcut.Args), ExpandTokens(shortcut.WorkingDir),
                ExpandTokens(shortcut.Description), ExpandTokens(shortcut.IconPath), _log);
            // Only shortcuts actually created are recorded for removal.
            _record.Shortcuts.Add(lnk);
        }
    }

    private static void RemoveShortcuts(InstallLog installed)
    {
        // Shortcuts already gone are skipped.
        foreach (var lnk in installed.Shortcuts.Where(File.Exists))
        {
            File.Delete(lnk);
        }
    }

    private void InstallServices()
    {
        foreach (var service in _manifest.Services)
        {
            // The executable is quoted so a path with spaces stays one program; arguments follow
            // outside the quotes.
            var binPath = $"\"{ExpandTokens(service.Executable)}\"" + (string.IsNullOrWhiteSpace(service.Args) ? "" : " " + ExpandTokens(service.Args));
            var start = service.StartType switch
            {
                ServiceStartType.Automatic => "auto",
                ServiceStartType.Manual => "demand",
                _ => "disabled",
            };
            // sc.exe takes each "name=" and its value as separate arguments.
            var create = new List<string> { "create", service.Name, "binPath=", binPath, "start=", start };
            if (!string.IsNullOrWhiteSpace(service.DisplayName))
            {
                create.AddRange(["DisplayName=", service.DisplayName!]);
            }

            if (!string.IsNullOrWhiteSpace(service.Account))
            {
                create.AddRange(["obj=", service.Account!]);
            }

            if (Sc(create) != 0)
            {
                throw new InvalidOperationException($"Service {service.Name} could not be created.");
            }

            // Recorded as soon as it is created, so uninstall removes it even if the description
            // or start step fails.
            _record.Services.Add(service.Name);
            if (!string.IsNullOrWhiteSpace(service.Description))
            {
                Sc(["description", service.Name, service.Description!]);
            }

            if (service.StartType != ServiceStartType.Disabled && Sc(["start", service.Name]) != 0)
            {
                _log.Warn($"Service {service.Name} did not start.");
            }
        }
    }

    private void RemoveServices(InstallLog installed)
    {
        foreach (var name in installed.Services)
        {
            // The stop result is ignored; deletion is tried either way.
            Sc(["stop", name]);
            if (Sc(["delete", name]) != 0)
            {
                _log.Warn($"Service {name} could not be deleted.");
            }
        }
    }

    private int Sc(IEnumerable<string> args)
    {
        // JoinArgs keeps values with spaces or quotes as single arguments for sc.exe.
        var info = new ProcessStartInfo("sc.exe", ElevationHelper.JoinArgs(args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        _log.Info("sc.exe " + info.Arguments);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Failed to start sc.exe.");
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (!string.IsNullOrWhiteSpace(output))
        {
            _log.Info(output.Trim());
        }

        return process.ExitCode;
    }

    /// <summary>
    /// A copy with Path, Args and WorkingDirectory expanded; the manifest entry is left as is.
    /// </summary>
    private CustomActionEntry Expanded(CustomActionEntry action) => new()
    {
        Id = action.Id,
        When = action.When,
        Type = action.Type,
        Path = ExpandTokens(action.Path)!,
        Args = ExpandTokens(action.Args),
        Wait = action.Wait,
        IgnoreExitCode = action.IgnoreExitCode,
        RunAs = action.RunAs,
        WorkingDirectory = ExpandTokens(action.WorkingDirectory),
    };

    private void RunActions(IEnumerable<CustomActionEntry> actions)
    {
        foreach (var action in actions)
        {
            // Batch runs through cmd /c, and PowerShell with -NoProfile -ExecutionPolicy Bypass.
            // Args are appended as written, unquoted.
            var info = action.Type switch
            {
                CustomActionType.Batch => new ProcessStartInfo("cmd.exe", $"/c \"{action.Path}\" {action.Args}"),
                CustomActionType.PowerShell => new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{action.Path}\" {action.Args}"),
                _ => new ProcessStartInfo(action.Path, action.Args ?? ""),
            };
            // Shell execute with runas is used only when elevation is asked for and setup is not
            // already admin; otherwise the action inherits setup's rights.
            info.UseShellExecute = action.RunAs == CustomActionRunAs.Elevated && !ElevationHelper.IsAdministrator();
            if (info.UseShellExecute)
            {
                info.Verb = "runas";
            }

            if (!string.IsNullOrWhiteSpace(action.WorkingDirectory))
            {
                info.WorkingDirectory = action.WorkingDirectory;
            }

            _log.Info($"Custom action {action.Id} ({action.When}): {info.FileName} {info.Arguments}");
            var code = RunProcess(info, action.Wait);
            // With Wait off the exit code is always 0, so such an action never fails here.
            if (code != 0 && !action.IgnoreExitCode)
            {
                throw new InvalidOperationException($"Custom action {action.Id} failed with exit code {code}.");
            }
        }
    }

    private static int RunProcess(ProcessStartInfo info, bool wait)
    {
        // CreateNoWindow applies only without shell execute.
        if (!info.UseShellExecute)
        {
            info.CreateNoWindow = true;
        }

        using var process = Process.Start(info) ?? throw new InvalidOperationException("Failed to start " + info.FileName);
        // Without waiting, 0 is reported and the process keeps running.
        if (!wait)
        {
            return 0;
        }

        process.WaitForExit();
        return process.ExitCode;
    }
}
