/*
 * End-to-end tests that start the installer engine as a separate process. They check its exit
 * code, output, log, installed files and registry entries. They cover help, loading content from a
 * folder or from a payload appended to the exe, crash logging, and reading the package footer.
 * They also cover a full quiet install followed by repair and uninstall through the cached
 * uninstaller, upgrades within one product family, elevation rules, argument parsing, and the
 * choice between older, same and newer installs. The Add/Remove Programs entry is looked up under
 * the Uninstall key by the product code.
 */
using Microsoft.Win32;
using ZALVETIA.Installer.Core.Models;
using ZALVETIA.Installer.Core.Packaging;
using ZALVETIA.Installer.Engine;

namespace ZALVETIA.Installer.Tests;

public class EngineTests
{
    private const string ArpKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    /// <summary>
    /// Reads one value of the product's entry, whose key name is the GUID in braces and upper case;
    /// the uninstall assertions rely on it returning null once the entry is gone.
    /// </summary>
    private static object? Arp(Guid productCode, string name = "DisplayName") => TestPackage.RegistryValue(ArpKey + productCode.ToString("B").ToUpperInvariant(), name);

    [Fact]
    public void Help_PrintsTheUsageAndExitsZero()
    {
        foreach (var help in new[] { "/help", "/?" })
        {
            var (code, output) = TestPackage.Engine(Path.GetTempPath(), help);
            Assert.Equal(0, code);
            // Both spellings print the usage, and that text lists the content switch.
            Assert.Contains("/content=PASTA", output);
        }
    }

    [Fact]
    public void Loading_FailsWithoutAPackageAndFindsAContentFolderBesideTheExe()
    {
        using var package = new TestPackage();
        // An explicit content folder that does not exist fails with exit code 1.
        var (code, output) = TestPackage.Engine(package.Root, "/quiet", "/content=" + Path.Combine(package.Root, "missing"));
        Assert.Equal(1, code);
        Assert.Contains("Content directory not found", output);

        var lone = Path.Combine(package.Root, "lone", "Setup.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(lone)!);
        // A bare copy of the engine has neither a payload footer nor a content folder beside it,
        // so it fails.
        File.Copy(TestPackage.EngineExe, lone);
        (code, output) = TestPackage.Run(lone, Path.GetDirectoryName(lone)!, "/quiet");
        Assert.Equal(1, code);
        Assert.Contains("No installer package footer found", output);

        // A content folder next to the exe is the package.
        ManifestBuilder.BuildStaging(package.Project, Path.Combine(Path.GetDirectoryName(lone)!, "content"));
        // Once a content folder is staged beside the same exe, it installs without any /content
        // switch.
        Assert.Equal(0, TestPackage.Run(lone, package.Root, "/quiet", "/scope=user", "/dir=" + package.InstallDir).Code);
        Assert.True(File.Exists(Path.Combine(package.InstallDir, "app.txt")));
    }

    [Fact]
    public void Crash_IsLoggedInTheTempFolder()
    {
        using var package = new TestPackage();
        Directory.CreateDirectory(package.Content);
        File.WriteAllText(Path.Combine(package.Content, PackageConstants.ManifestFileName), "{ broken");
        var crashLog = Path.Combine(Path.GetTempPath(), "CS.Installer", "engine-crash.log");
        // The crash log is shared across runs, so only the lines added after this count are
        // checked.
        var before = File.Exists(crashLog) ? File.ReadAllLines(crashLog).Length : 0;

        // A malformed manifest makes the engine exit with code 1 and write the JSON exception to
        // the crash log.
        Assert.Equal(1, TestPackage.Engine(package.Root, "/quiet", "/content=" + package.Content).Code);
        Assert.Contains("JsonException", string.Join("\n", File.ReadAllLines(crashLog).Skip(before)));
    }

    [Fact]
    public void SetupExe_InstallsItsAppendedPayload()
    {
        using var package = new TestPackage();
        package.Stage();
        var setup = package.MakeSetupExe();
        var log = Path.Combine(package.Root, "setup.log");

        var (code, output) = TestPackage.Run(setup, package.Root, "/quiet", "/scope=user", "/dir=" + package.InstallDir, "/log=" + log);

        // The engine output is passed as the assertion message, so a failure shows what the engine
        // printed.
        Assert.True(code == 0, output);
        Assert.Equal("guide", File.ReadAllText(Path.Combine(package.InstallDir, "docs", "guide.txt")));
        Assert.Contains("Quiet mode finished with exit code 0", File.ReadAllText(log));
        // No pkg-* extraction folder created in the last minute may remain in the temp folder,
        // which shows the unpacked payload is removed after the install.
        Assert.DoesNotContain(Directory.GetDirectories(Path.Combine(Path.GetTempPath(), "CS.Installer"), "pkg-*"),
            d => Directory.GetCreationTimeUtc(d) > DateTime.UtcNow.AddMinutes(-1));
    }

    [Fact]
    public void Footer_IsReadWithoutUnpackingAndRefusedWhenMissingOrTruncated()
    {
        using var package = new TestPackage();
        package.Stage();
        var setup = package.MakeSetupExe();

        Assert.True(SelfExtractingPackage.TryReadFooter(setup, out var offset, out var length, out var version));
        // The payload starts exactly where the engine exe ends, and its length is the rest of the
        // file minus the fixed footer; the format version is 1.
        Assert.Equal(new FileInfo(TestPackage.EngineExe).Length, offset);
        Assert.Equal((new FileInfo(setup).Length - SelfExtractingPackage.FooterLength - offset, 1), (length, version));
        // The product name and assets are read from the payload without extracting it; an asset
        // that was not packaged gives false.
        Assert.True(SelfExtractingPackage.TryPeekProductName(setup, out var name));
        Assert.Equal(package.Project.Product.Name, name);
        Assert.True(SelfExtractingPackage.TryPeekAsset(setup, "eula.txt", out var eula));
        Assert.Equal("Terms of the test package.", System.Text.Encoding.UTF8.GetString(eula!));
        Assert.False(SelfExtractingPackage.TryPeekAsset(setup, "logo.bin", out _));
        // Extraction returns a content folder inside a temporary parent folder, and that parent is
        // deleted once the manifest has been checked.
        var content = SelfExtractingPackage.ExtractPayloadToDirectory(setup);
        Assert.Equal(package.Manifest!.Product.ProductCode, SelfExtractingPackage.LoadManifest(content).Product.ProductCode);
        Directory.Delete(Path.GetDirectoryName(content)!, true);

        Assert.False(SelfExtractingPackage.TryReadFooter(TestPackage.EngineExe, out _, out _, out _));
        using (var truncate = new FileStream(setup, FileMode.Open))
        {
            // Cutting off the last 3 bytes damages the footer, so reading the footer and the
            // product name both fail.
            truncate.SetLength(truncate.Length - 3);
        }

        Assert.False(SelfExtractingPackage.TryReadFooter(setup, out _, out _, out _));
        Assert.False(SelfExtractingPackage.TryPeekProductName(setup, out _));
    }

    [Fact]
    public void QuietInstall_WritesEverySectionAndTheCachedUninstallerRemovesIt()
    {
        using var package = new TestPackage();
        // A fresh key name per run keeps this install from meeting leftovers of earlier runs.
        var key = @"Software\ZALVETIA.Tests\" + Guid.NewGuid().ToString("N");
        package.Project.Registry.Add(new RegistryKeyEntry { Root = RegistryRoot.HKCU, Key = key, Values = { new RegistryValueEntry { Name = "Dir", Data = "[APPDIR]" } } });
        package.Project.Shortcuts.Add(new ShortcutEntry { Name = package.Project.Product.Name, Target = "[APPDIR]app.txt", Args = "/open", Location = ShortcutLocation.Desktop });
        package.Project.Updater.Enabled = true;
        package.Stage();
        var log = Path.Combine(package.Root, "install.log");

        var (code, output) = TestPackage.Engine(package.Root, "/content=" + package.Content, "/quiet", "/scope=user", "/dir=" + package.InstallDir, "/log=" + log);

        Assert.True(code == 0, output + File.ReadAllText(log));
        Assert.Equal("app", File.ReadAllText(Path.Combine(package.InstallDir, "app.txt")));
        Assert.True(Directory.Exists(Path.Combine(package.InstallDir, "logs")));
        Assert.True(File.Exists(Path.Combine(package.InstallDir, "updater", "updater.json")));
        // [APPDIR] in the registry value expands to the install folder with a trailing separator.
        Assert.Equal(package.InstallDir + "/", TestPackage.RegistryValue(key, "Dir")!.ToString()!.Replace('\\', '/'));
        var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), package.Project.Product.Name + ".lnk");
        // The desktop shortcut must record the /open arguments.
        Assert.Contains("Arguments=/open", File.ReadAllText(lnk));
        Assert.Equal(InstallScope.PerUser, package.Installed!.Scope);
        var uninstall = Arp(package.Project.Product.ProductCode, "QuietUninstallString")!.ToString()!;
        var exe = uninstall.Substring(1, uninstall.IndexOf('"', 1) - 1);
        var switches = uninstall.Substring(exe.Length + 2);
        Assert.Equal(PackageConstants.UninstallerFileName, Path.GetFileName(exe));

        void RunCached(string arguments)
        {
            // Runs the cached uninstaller directly, waits up to a minute and requires exit code 0.
            using var cached = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, arguments) { UseShellExecute = false })!;
            Assert.True(cached.WaitForExit(60000));
            Assert.Equal(0, cached.ExitCode);
        }

        // Repair from the entry copies from the package cached in the data folder.
        File.Delete(Path.Combine(package.InstallDir, "app.txt"));
        // The same switches are used with /repair in place of /uninstall.
        RunCached(switches.Replace("/uninstall", "/repair"));
        Assert.Equal("app", File.ReadAllText(Path.Combine(package.InstallDir, "app.txt")));

        // Add/Remove Programs starts the cached uninstaller; it goes on from a copy in %TEMP%.
        RunCached(switches);

        // The cached uninstaller hands off to a copy in the temp folder and exits, so removal is
        // polled for up to 60 seconds (600 rounds of 100 ms).
        for (var wait = 0; wait < 600 && package.Installed != null; wait++)
        {
            Thread.Sleep(100);
        }

        Assert.Null(package.Installed);
        Assert.False(Directory.Exists(package.InstallDir));
        Assert.False(File.Exists(lnk));
        Assert.Null(TestPackage.RegistryValue(key, "Dir"));
        Assert.Null(Arp(package.Project.Product.ProductCode));
        // The product's default log shows that the uninstall ran from an unst- copy in the temp
        // folder.
        Assert.Contains("Self EXE: " + Path.Combine(Path.GetTempPath(), "CS.Installer", "unst-"),
            File.ReadAllText(Core.Util.InstallerLogger.DefaultLogPath(package.Project.Product.ProductCode)));
    }

    [Fact]
    public void Uninstall_FindsTheInstallOfEitherScopeAndFailsWhenThereIsNone()
    {
        using var package = new TestPackage();
        // Uninstalling before anything is installed fails with a not-installed message.
        Assert.Equal((1, package.Project.Product.Name + " is not installed."), package.Run("/uninstall"));
        package.Ok();

        package.Ok("/uninstall /scope=machine");
        // Given the machine scope, uninstall still finds the earlier install and removes its
        // files.
        Assert.False(File.Exists(Path.Combine(package.InstallDir, "app.txt")));
        Assert.Null(package.Installed);
    }

    [Fact]
    public void Repair_CopiesTheFilesAgainAndRestoresTheEntry()
    {
        using var package = new TestPackage();
        package.Ok();
        File.Delete(Path.Combine(package.InstallDir, "app.txt"));
        // Deletes the Add/Remove Programs entry so that repair has to write it back.
        Registry.CurrentUser.DeleteSubKeyTree(ArpKey + package.Project.Product.ProductCode.ToString("B").ToUpperInvariant());

        package.Ok("/repair");

        Assert.True(File.Exists(Path.Combine(package.InstallDir, "app.txt")));
        Assert.Equal("ZALVETIA Tests", Arp(package.Project.Product.ProductCode, "Publisher"));
        // After repair, the install record lists the two packaged files again.
        Assert.Equal(2, package.Installed!.Files.Count);
    }

    [Fact]
    public void Update_ReplacesAnOlderInstallButNotANewerOne()
    {
        // Both packages are built with the same family value, so the second one is treated as an
        // upgrade of the first.
        var family = Guid.NewGuid();
        using var v1 = new TestPackage("1.0.0", family);
        using var v2 = new TestPackage("2.0.0", family);
        v1.Ok();

        // Installing 2.0.0 removes 1.0.0: its install record, its entry and its files.
        v2.Ok();
        Assert.Null(v1.Installed);
        Assert.Null(Arp(v1.Project.Product.ProductCode));
        Assert.False(File.Exists(Path.Combine(v1.InstallDir, "app.txt")));
        Assert.Equal("2.0.0", v2.Installed!.Version);

        // Installing the older 1.0.0 over 2.0.0 fails with a message naming the installed version,
        // and nothing of 1.0.0 is left behind.
        var (code, failure) = v1.Run();
        Assert.Equal(1, code);
        Assert.Contains("Version 2.0.0", failure);
        Assert.Null(v1.Installed);
        // Running 2.0.0 again still succeeds.
        v2.Ok();
    }

    [Fact]
    public void Elevation_IsNeededForAdminPackagesAndPerMachineScope()
    {
        var manifest = new PackageManifest { Product = { InstallScope = InstallScope.PerUser }, Build = new PackageBuildOptions { RequireAdmin = false } };
        // A per-user manifest run in per-user scope needs no elevation; choosing per-machine scope
        // does.
        Assert.False(Program.NeedsElevation(manifest, InstallScope.PerUser, new InstallArgs()));
        Assert.True(Program.NeedsElevation(manifest, InstallScope.PerMachine, new InstallArgs()));

        manifest.Product.InstallScope = InstallScope.PerMachine;
        // A per-machine manifest needs elevation even for a per-user run, except for an uninstall
        // while build options are present; with no build options, an uninstall needs elevation
        // too.
        Assert.True(Program.NeedsElevation(manifest, InstallScope.PerUser, new InstallArgs()));
        Assert.False(Program.NeedsElevation(manifest, InstallScope.PerUser, new InstallArgs { Uninstall = true }));

        manifest.Build = null;
        Assert.True(Program.NeedsElevation(manifest, InstallScope.PerUser, new InstallArgs { Uninstall = true }));

        // The relaunch keeps a folder's trailing backslash out of the closing quote.
        Assert.Equal(@"/quiet ""/dir=C:\My App\\""", ElevationHelper.JoinArgs(["/quiet", @"/dir=C:\My App\"]));
    }

    [Fact]
    public void Args_ParseEverySwitchOfTheHelpText()
    {
        // The short aliases are /S for quiet, /X for uninstall and /F for repair. Switch names and
        // the scope value ignore case, the outer and inner quotes around /dir are stripped, and
        // unknown switches are ignored.
        var args = InstallArgs.Parse(["/S", "/X", "/F", "/scope=USER", "\"/dir=\"/opt/My App\"\"", "/log=a.log", "/NoRestart", "/content=c", "/launch", "/from-temp", "/lang=en", "/unknown"]);
        Assert.True(args is { Quiet: true, Uninstall: true, Repair: true, Scope: InstallScope.PerUser, NoRestart: true, LaunchAfterInstall: true, FromTemp: true, ShowHelp: false });
        Assert.Equal(("/opt/My App", "a.log", "c", "en"), (args.InstallDir, args.LogPath, args.ContentDir, args.Language));

        args = InstallArgs.Parse(["/quiet", "/silent", "/uninstall", "/repair", "/scope=machine", "/installdir=x", "/?"]);
        Assert.True(args is { Quiet: true, Uninstall: true, Repair: true, Scope: InstallScope.PerMachine, InstallDir: "x", ShowHelp: true });
        // /installdir and /targetdir are aliases of /dir, and an unrecognised scope value leaves
        // Scope null.
        Assert.Equal("y", InstallArgs.Parse(["/targetdir=y"]).InstallDir);
        Assert.Null(InstallArgs.Parse(["/scope=everyone"]).Scope);
        Assert.True(InstallArgs.Parse(["/HELP"]).ShowHelp);
    }

    [Fact]
    public void Relation_IsDecidedOnTheNewestInstalledVersion()
    {
        // With no installed versions the result is None and the installed string is empty.
        Assert.Equal(InstallRelation.Kind.None, InstallRelation.Decide("1.0.0", [], out var installed));
        Assert.Equal("", installed);
        // The newest installed version decides: 2.0.0-beta outranks 1.0.0 and is older than 2.0.0.
        Assert.Equal(InstallRelation.Kind.Older, InstallRelation.Decide("2.0.0", ["1.0.0", "2.0.0-beta"], out installed));
        Assert.Equal("2.0.0-beta", installed);
        // 1.5 and 1.5.0 are equal; 1.10.0 beats 1.3.0 numerically, so the 1.2.0 being installed is
        // the older one.
        Assert.Equal(InstallRelation.Kind.Same, InstallRelation.Decide("1.5", ["1.5.0"], out _));
        Assert.Equal(InstallRelation.Kind.Newer, InstallRelation.Decide("1.2.0", ["1.10.0", "1.3.0"], out installed));
        Assert.Equal("1.10.0", installed);
        // A version that does not parse ranks below any real version.
        Assert.True(InstallRelation.Compare("1.0.0", "nightly") > 0);
    }
}
