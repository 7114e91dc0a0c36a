/*
 * Gives each test its own throwaway installer project, staged payload, install folder and log, and
 * drives the real engine against it. A TestPackage is built first, then changed through Project.
 * Stage writes the content folder and keeps the manifest, and Run or Ok installs from that
 * manifest, staging first if nothing is staged yet. Static helpers start the engine exe as a child
 * process and read HKCU values. MakeSetupExe glues the engine, a zip of the staged content and a
 * footer into one Setup.exe. Tests run one at a time because they share the process-wide PATH and
 * the per-user registry.
 */
using System.Diagnostics;
using System.IO.Compression;
using ZALVETIA.Installer.Core.Models;
using ZALVETIA.Installer.Core.Packaging;
using ZALVETIA.Installer.Core.Util;
using ZALVETIA.Installer.Engine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALVETIA.Installer.Tests;

/// <summary>
/// A small project of its own (two files, one in docs\, an empty logs folder, a EULA) with a unique
/// product, per-user scope and an install folder under its temp folder; Dispose uninstalls it.
/// </summary>
internal sealed class TestPackage : IDisposable
{
    /// <summary>
    /// Walks up from the test binaries' folder to the first folder that holds the solution file.
    /// </summary>
    public static readonly string RepoRoot = FindRoot(AppContext.BaseDirectory);
    public static readonly string EngineExe = Path.Combine(AppContext.BaseDirectory, "ZALVETIA.Installer.Engine.exe");

    /// <summary>
    /// Static field initializers run before this body, so RepoRoot is already set here. The stubs
    /// folder is prepended to PATH, so it wins over the real programs for the test process and for
    /// every child process started afterwards.
    /// </summary>
    static TestPackage()
    {
        // The Windows programs the engine starts (powershell.exe, cmd.exe, sc.exe) are stand-ins here.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "path") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public TestPackage(string version = "1.0.0", Guid? upgradeCode = null, string? name = null)
    {
        // Root is assigned by its property initializer before this body runs, so each instance
        // builds its project in its own GUID-named folder.
        Directory.CreateDirectory(Path.Combine(Root, "src", "docs"));
        File.WriteAllText(Path.Combine(Root, "src", "app.txt"), "app");
        File.WriteAllText(Path.Combine(Root, "src", "docs", "guide.txt"), "guide");
        File.WriteAllText(Path.Combine(Root, "eula.txt"), "Terms of the test package.");
        // Without a name, the product gets a random one such as "Test 3f2a9c1b", so installs from
        // different tests never share a product.
        Project.Product.Name = name ?? "Test " + Guid.NewGuid().ToString("N")[..8];
        Project.Product.Version = version;
        Project.Product.Manufacturer = "ZALVETIA Tests";
        Project.Product.InstallScope = InstallScope.PerUser;
        Project.Product.EulaPath = "eula.txt";
        Project.Product.UpgradeCode = upgradeCode ?? Guid.NewGuid();
        Project.Build.RequireAdmin = false;
        // The root installs app.txt at the top, guide.txt under docs and creates an empty logs
        // folder, which are the layouts the tests later check on disk.
        Project.Files.Roots.Add(new FileRoot
        {
            Id = "APPDIR",
            Target = "[APPDIR]",
            Folders = ["logs"],
            Entries = { new FileEntry { Source = "src/app.txt" }, new FileEntry { Source = "src/docs/guide.txt", RelativeDir = "docs" } }
        });
        Project.ProjectFilePath = Path.Combine(Root, "project.json");
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "zi-tests", Guid.NewGuid().ToString("N"));
    public InstallerProject Project { get; } = new();
    public string InstallDir => Path.Combine(Root, "installed");
    public string Content => Path.Combine(Root, "content");
    public string LogPath => Path.Combine(Root, "engine.log");
    public PackageManifest? Manifest { get; private set; }

    /// <summary>
    /// Caches the manifest for Run, so a test that changes Project after staging must call Stage
    /// again to see the change.
    /// </summary>
    public PackageManifest Stage() => Manifest = ManifestBuilder.BuildStaging(Project, Content).Manifest;

    /// <summary>Runs InstallerService as a quiet Program run does, with these switches added.</summary>
    public (int Code, string? Failure) Run(string switches = "", Func<FileLockNotice, bool>? confirm = null)
    {
        // Quiet mode, user scope and the install folder are fixed; extra switches go after them,
        // and empty entries are dropped, so the default empty string adds nothing.
        var args = InstallArgs.Parse($"/quiet /scope=user /dir={InstallDir} {switches}".Split([' '], StringSplitOptions.RemoveEmptyEntries));
        using var log = new InstallerLogger(LogPath);
        var service = new InstallerService(Manifest ?? Stage(), Content, EngineExe, args, log, null, confirm);
        // The exit code comes back together with the service's failure text, which Ok uses as its
        // assert message.
        return (service.Run(), service.FailureMessage);
    }

    public void Ok(string switches = "")
    {
        var (code, failure) = Run(switches);
        Assert.True(code == 0, failure);
    }

    /// <summary>
    /// Null when no install log exists for the product code, which is how tests check that an
    /// uninstall went through.
    /// </summary>
    public InstallLog? Installed => InstallerService.TryLoadInstallLog(Project.Product.ProductCode);

    /// <summary>A value under HKCU; the key is closed again, as Mono keeps an open key's values as they were.</summary>
    public static object? RegistryValue(string key, string name)
    {
        using var opened = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key);
        return opened?.GetValue(name);
    }

    /// <summary>Starts the engine exe (Mono runs it) and gives its exit code and output.</summary>
    public static (int Code, string Output) Engine(string workDir, params string[] args) => Run(EngineExe, workDir, args);

    public static (int Code, string Output) Run(string exe, string workDir, params string[] args)
    {
        // Each argument is wrapped in double quotes so a path with spaces stays one argument.
        var info = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = workDir,
        };
        using var process = Process.Start(info)!;
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // Waits at most 120000 ms, which is two minutes, before the test fails.
        Assert.True(process.WaitForExit(120000), "the engine did not exit");
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>Setup.exe as the packager makes it: the engine, a zip of the staged folder, then the footer.</summary>
    public string MakeSetupExe()
    {
        var zip = Path.Combine(Root, "payload.zip");
        ZipFile.CreateFromDirectory(Content, zip);
        var exe = Path.Combine(Root, "setup", "Setup.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.Copy(EngineExe, exe);
        using var output = new FileStream(exe, FileMode.Append);
        // The stream was opened in append mode, so its length is the engine's size, which is where
        // the zip starts.
        var offset = output.Length;
        var payload = File.ReadAllBytes(zip);
        output.Write(payload, 0, payload.Length);
        using var writer = new BinaryWriter(output);
        // The footer holds the zip's offset and length as two longs, then the int 1, then the
        // package magic.
        writer.Write(offset);
        writer.Write((long)payload.Length);
        writer.Write(1);
        writer.Write(PackageConstants.FooterMagic);
        return exe;
    }

    public void Dispose()
    {
        // Uninstalls only when an install log still exists, so a test that never installed does
        // not start the engine.
        if (Installed != null)
        {
            Run("/uninstall");
        }

        // An IOException during cleanup is swallowed, so files still held open do not fail a test
        // that already passed.
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }

    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "ZALVETIA.Installer.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/', '\\'))!);
}
