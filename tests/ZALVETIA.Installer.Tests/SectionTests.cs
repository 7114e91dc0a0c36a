/*
 * Drives the engine on packages that each add one section: registry values, services, custom
 * actions, prerequisites, shortcuts, or a file locked by a running program. The tests assert on
 * what the install leaves behind and on the exact failure messages. A small HTTP server on the
 * loopback address supplies the prerequisite downloads. SC_STATE and PATH are set only for the
 * test that needs them and are reset afterwards.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Win32;
using ZALVETIA.Installer.Core.Models;
using ZALVETIA.Installer.Engine;

namespace ZALVETIA.Installer.Tests;

// Each install section through a quiet install and uninstall, then their error paths.
public class SectionTests
{
    [Fact]
    public void Registry_WritesEachValueTypeAndRemovesTheKeysItCreated()
    {
        using var package = new TestPackage();
        var parent = @"Software\ZALVETIA.Tests";
        // A value under the shared parent exists before the install, so the test can show that
        // uninstall keeps keys it did not create.
        using (var existing = Registry.CurrentUser.CreateSubKey(parent))
        {
            existing.SetValue("keep", "yes");
        }

        // A random key per run with a Sub child, so both levels are created by the install.
        var key = parent + @"\" + Guid.NewGuid().ToString("N") + @"\Sub";
        package.Project.Registry.Add(new RegistryKeyEntry
        {
            Root = RegistryRoot.HKCU,
            Key = key,
            Values =
            {
                new RegistryValueEntry { Name = "Path", Type = RegistryValueType.String, Data = "[APPDIR]app.txt" },
                new RegistryValueEntry { Name = "D", Type = RegistryValueType.DWord, Data = "0xFFFFFFFF" },
                new RegistryValueEntry { Name = "Q", Type = RegistryValueType.QWord, Data = "5000000000" },
                new RegistryValueEntry { Name = "M", Type = RegistryValueType.MultiString, Data = "one\r\ntwo" },
                new RegistryValueEntry { Name = "B", Type = RegistryValueType.Binary, Data = "01 0a-FF" },
            }
        });
        package.Ok();

        using (var written = Registry.CurrentUser.OpenSubKey(key)!)
        {
            Assert.Equal(package.InstallDir + "/app.txt", written.GetValue("Path")!.ToString()!.Replace('\\', '/'));
            // DWord 0xFFFFFFFF reads back as -1 because the registry returns a DWORD as int;
            // 5000000000 needs a QWord and comes back as long.
            Assert.Equal(-1, written.GetValue("D"));
            Assert.Equal(5000000000L, written.GetValue("Q"));
            // Multi-string data is split on CRLF; binary data is hex bytes in either case,
            // separated by spaces or dashes.
            Assert.Equal(["one", "two"], (string[])written.GetValue("M")!);
            Assert.Equal(new byte[] { 1, 10, 255 }, (byte[])written.GetValue("B")!);
        }

        package.Ok("/uninstall");
        using (var kept = Registry.CurrentUser.OpenSubKey(parent)!)
        {
            Assert.Equal("yes", kept.GetValue("keep"));
            // No segment of the created key remains under the parent, while the parent's own value
            // stays.
            Assert.DoesNotContain(kept.GetSubKeyNames(), n => key.Contains(n));
        }

        Registry.CurrentUser.DeleteSubKeyTree(parent);
    }

    [Fact]
    public void Services_AreCreatedStartedAndDeletedThroughSc()
    {
        using var package = new TestPackage();
        var state = Path.Combine(package.Root, "sc.json");
        // Service commands record their state in the JSON file named by SC_STATE, which this test
        // reads back.
        Environment.SetEnvironmentVariable("SC_STATE", state);
        // Six hex characters of a GUID make the service name unique per run.
        var name = "ZiTest" + Guid.NewGuid().ToString("N")[..6];
        package.Project.Services.Add(new ServiceEntry
        {
            Name = name, DisplayName = "ZI Test", Executable = "[APPDIR]app.txt", Args = "--port 80",
            StartType = ServiceStartType.Automatic, Description = "A test service"
        });
        package.Ok();

        var created = File.ReadAllText(state);
        Assert.Contains("\"state\": \"RUNNING\"", created);
        Assert.Contains("\"description\": \"A test service\"", created);
        // The executable path is quoted and the arguments follow it.
        Assert.Contains("app.txt\\\" --port 80", created);

        package.Ok("/uninstall");
        // Uninstall deletes the service from the state file.
        Assert.DoesNotContain(name, File.ReadAllText(state));
        Environment.SetEnvironmentVariable("SC_STATE", null);
    }

    private static TestPackage WithHook(out string marker)
    {
        var package = new TestPackage();
        marker = Path.Combine(package.Root, "marker.txt");
        // The hook appends its first argument to the file named by its second argument and exits
        // with its third.
        File.WriteAllText(Path.Combine(package.Root, "src", "hook.cmd"), "echo \"$1\" >> \"$2\"\nexit $3\n");
        package.Project.Files.Roots[0].Entries.Add(new FileEntry { Source = "src/hook.cmd" });
        return package;
    }

    [Fact]
    public void CustomActions_RunAtTheirPointsThroughCmdAndPowerShell()
    {
        // Two actions run the same hook: a batch action after install and a PowerShell action
        // before uninstall.
        using var package = WithHook(out var marker);
        // A token beside a /switch: only the token is replaced.
        foreach (var (when, type, first) in new[] { (CustomActionWhen.AfterInstall, CustomActionType.Batch, "/V=[ProductVersion]"), (CustomActionWhen.BeforeUninstall, CustomActionType.PowerShell, "BeforeUninstall") })
        {
            package.Project.CustomActions.Add(new CustomActionEntry { Id = when.ToString(), When = when, Type = type, Path = "[APPDIR]hook.cmd", Args = $"{first} {marker} 0" });
        }

        package.Ok();
        // Only the after-install action has run, with [ProductVersion] expanded inside /V=.
        Assert.Equal(["/V=" + package.Project.Product.Version], File.ReadAllLines(marker));
        package.Ok("/uninstall");
        // Uninstall ran the before-uninstall action, which appended its own line.
        Assert.Equal(["/V=" + package.Project.Product.Version, "BeforeUninstall"], File.ReadAllLines(marker));
    }

    [Fact]
    public void CustomActions_FailTheRunOnANonZeroExitUnlessIgnored()
    {
        using var package = WithHook(out var marker);
        var action = new CustomActionEntry { Id = "check", When = CustomActionWhen.AfterInstall, Type = CustomActionType.Batch, Path = "[APPDIR]hook.cmd", Args = $"check {marker} 3" };
        package.Project.CustomActions.Add(action);

        // Exit code 3 from the hook fails the install with exactly this message.
        Assert.Equal((1, "Custom action check failed with exit code 3."), package.Run());
        // IgnoreExitCode lets the same exit code pass; the changed project is staged again before
        // the next run.
        action.IgnoreExitCode = true;
        package.Stage();
        package.Ok();
    }

    [Fact]
    public void Prerequisites_AreDetectedOrDownloadedAndRun()
    {
        using var prerequisite = new TestPackage();
        prerequisite.Stage();
        using var package = new TestPackage();
        // The server hands out the engine exe itself as the prerequisite download.
        using var server = new FileServer(TestPackage.EngineExe);
        // The prerequisite's SHA-256 is the upper-case hex hash of that exe, and its silent args
        // install the first package from its staged content.
        var detect = @"Software\ZALVETIA.Tests-" + Guid.NewGuid().ToString("N");
        package.Project.Prerequisites.Add(new PrerequisiteEntry
        {
            DisplayName = "Test runtime", DownloadUrl = server.Url + "Setup.exe", Sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(TestPackage.EngineExe))).Replace("-", ""), DetectRegistryKey = @"HKCU\" + detect, DetectRegistryValue = "Version",
            MinVersion = "2.0", SilentArgs = $"/quiet /scope=user /content={prerequisite.Content} /dir={prerequisite.InstallDir}"
        });
        // Version 2.1 is at least the MinVersion of 2.0, so the prerequisite counts as already
        // present.
        using (var key = Registry.CurrentUser.CreateSubKey(detect))
        {
            key.SetValue("Version", "2.1");
        }

        package.Ok();
        // Because it was detected as present, the prerequisite was not run.
        Assert.Null(prerequisite.Installed);
        package.Ok("/uninstall");

        // Without the detect key the prerequisite is downloaded, checked and run, which installs
        // the first package.
        Registry.CurrentUser.DeleteSubKeyTree(detect);
        package.Ok();
        Assert.NotNull(prerequisite.Installed);
        Assert.True(File.Exists(Path.Combine(prerequisite.InstallDir, "app.txt")));
    }

    [Fact]
    public void Prerequisites_StopTheInstallWhenTheDownloadFailsOrDoesNotMatch()
    {
        using var package = new TestPackage();
        using var server = new FileServer(TestPackage.EngineExe);
        package.Project.Prerequisites.Add(new PrerequisiteEntry { DisplayName = "Test runtime", DownloadUrl = server.Url + "missing.exe" });

        // The server answers missing.exe with a 404.
        var (code, failure) = package.Run();

        Assert.Equal(1, code);
        Assert.StartsWith("Prerequisite Test runtime could not be downloaded", failure);
        // The install stops before the install folder is created.
        Assert.False(Directory.Exists(package.InstallDir));

        // A download without the entry's SHA-256 is not run.
        var entry = package.Project.Prerequisites[0];
        (entry.DownloadUrl, entry.SilentArgs) = (server.Url + "Setup.exe", "/help");
        // Both a missing hash and a hash that differs from the download's are refused.
        foreach (var sha256 in new[] { null, new string('0', 64) })
        {
            entry.Sha256 = sha256;
            package.Stage();
            Assert.Equal((1, "Prerequisite Test runtime was not run: its download does not match the package's SHA-256."), package.Run());
        }
    }

    [Fact]
    public void Shortcuts_FailOnPowerShellsErrorsWithoutHanging()
    {
        using var package = new TestPackage();
        package.Project.Shortcuts.Add(new ShortcutEntry { Name = package.Project.Product.Name, Target = "[APPDIR]app.txt" });
        // A PowerShell that fails with more error records than a pipe holds.
        var failing = Path.Combine(package.Root, "failing");
        // PATH is changed for this process only; the new folder goes first so its powershell.exe
        // is found before any other.
        Directory.CreateDirectory(failing);
        // The script drains its input, writes 5000 error lines to standard error and exits with 1.
        File.WriteAllText(Path.Combine(failing, "powershell.exe"), "#!/bin/sh\ncat >/dev/null\nyes 'New-Object : WScript.Shell failed' | head -n 5000 >&2\nexit 1\n");
        Process.Start("chmod", "+x " + Path.Combine(failing, "powershell.exe"))!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", failing + Path.PathSeparator + path);
        try
        {
            // Running on a task with a one-minute timeout turns a hang into a failed assertion
            // instead of a stuck run.
            var run = Task.Run(() => package.Run());
            Assert.True(run.Wait(60000), "the install hangs on PowerShell's errors");
            Assert.Equal(1, run.Result.Code);
            Assert.StartsWith("Failed to create shortcut via PowerShell: New-Object", run.Result.Failure);
        }
        finally
        {
            // PATH is restored even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void LockedApps_AreClosedOnlyWhenTheNoticeIsAnsweredYes()
    {
        using var package = new TestPackage();
        // A copy of /bin/sleep named tool.exe acts as a program that keeps its file in use.
        File.Copy("/bin/sleep", Path.Combine(package.Root, "src", "tool.exe"));
        package.Project.Files.Roots[0].Entries.Add(new FileEntry { Source = "src/tool.exe" });
        Directory.CreateDirectory(package.InstallDir);
        var running = Path.Combine(package.InstallDir, "tool.exe");
        File.Copy("/bin/sleep", running);
        Process.Start("chmod", "+x " + running)!.WaitForExit();
        // The copy already in the install folder runs for 60 seconds, so installing over it meets
        // a file that is in use.
        using var tool = Process.Start(running, "60")!;
        FileLockNotice? asked = null;

        // The callback records the notice and answers no: the assignment yields the non-null
        // notice, so the comparison with null is false.
        var (code, failure) = package.Run(confirm: notice => (asked = notice) == null);

        Assert.Equal(1, code);
        // The failure message names the locked app, and the notice lists exactly the running file.
        Assert.Contains(asked!.AppNames.Single(), failure);
        Assert.Equal([running], asked.Files);
        // Answering no leaves the program running.
        Assert.False(tool.HasExited);
        // With no callback, the install fails as well.
        Assert.Equal(1, package.Run().Code);

        Assert.Equal(0, package.Run(confirm: _ => true).Code);
        // Answering yes closes the program, and the install succeeds.
        Assert.True(tool.WaitForExit(10000));
    }

    /// <summary>Serves one file on 127.0.0.1 at any name but missing.exe.</summary>
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FileServer(string file)
        {
            // Binding to port 0 lets the system pick a free port, which the HTTP listener takes
            // once the probe has stopped.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    // Serves requests one at a time until the listener is closed.
                    var context = _listener.GetContext();
                    // Any path ending in missing.exe gets an empty 404; every other path gets the
                    // file's bytes with status 200.
                    var bytes = context.Request.Url!.AbsolutePath.EndsWith("missing.exe") ? null : File.ReadAllBytes(file);
                    context.Response.StatusCode = bytes == null ? 404 : 200;
                    context.Response.OutputStream.Write(bytes ?? [], 0, bytes?.Length ?? 0);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// Closing the listener ends the serving loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
