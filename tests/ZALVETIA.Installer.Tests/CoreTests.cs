/*
 * Unit tests for the installer core that do not start the engine. They cover saving and loading a
 * project with project-relative sources, and staging files, empty folders, assets, updater config
 * and the manifest into a content folder. They also cover token expansion of install paths,
 * product identity rules, the per-user secret store, version ordering, the virtual folder
 * catalogue and the log line format. Most tests build a fresh package in a using block so it is
 * disposed at the end; the secret and logger tests remove what they create themselves.
 */
using System.Text.Json;
using ZALVETIA.Installer.Core.Models;
using ZALVETIA.Installer.Core.Packaging;
using ZALVETIA.Installer.Core.Services;
using ZALVETIA.Installer.Core.Util;

namespace ZALVETIA.Installer.Tests;

public class CoreTests
{
    /// <summary>
    /// Turns backslashes into forward slashes so path assertions compare the same whichever
    /// separator the code produced.
    /// </summary>
    private static string N(string path) => path.Replace('\\', '/');

    [Fact]
    public void ProjectFile_RoundTripsWithRelativeSources()
    {
        using var package = new TestPackage();
        var path = Path.Combine(package.Root, "saved", "project.json");
        package.Project.ProjectFilePath = path;
        // A source under the project file's folder becomes relative to it and is written with a
        // backslash; a path outside that folder, such as /etc/hosts, is kept as given.
        var relative = ProjectStore.ToProjectRelative(package.Project, Path.Combine(package.Root, "saved", "bin", "app.exe"));
        Assert.Equal(@"bin\app.exe", relative);
        Assert.Equal("/etc/hosts", N(ProjectStore.ToProjectRelative(package.Project, "/etc/hosts")));
        package.Project.Files.Roots[0].Entries.Add(new FileEntry { Source = relative });
        package.Project.Registry.Add(new RegistryKeyEntry { Root = RegistryRoot.HKLM, Key = "Software\\T", Values = { new RegistryValueEntry { Name = "N", Type = RegistryValueType.DWord, Data = "7" } } });

        ProjectStore.Save(package.Project, path);
        // Enum values are saved by name rather than by number.
        Assert.Contains("\"DWord\"", File.ReadAllText(path));
        var loaded = ProjectStore.Load(path);

        Assert.Equal(path, loaded.ProjectFilePath);
        Assert.Equal(package.Project.Product.ProductCode, loaded.Product.ProductCode);
        Assert.Equal(RegistryValueType.DWord, loaded.Registry[0].Values[0].Type);
        // The entry added above sits at index 2; resolving its relative source against the loaded
        // project's file path gives back the absolute path.
        Assert.Equal(Path.Combine(package.Root, "saved", "bin", "app.exe"), N(ProjectStore.ResolveSourcePath(loaded, loaded.Files.Roots[0].Entries[2].Source)));
    }

    [Fact]
    public void Staging_CopiesEntriesFoldersAssetsAndWritesTheManifest()
    {
        using var package = new TestPackage();
        package.Project.Build.OutputFileName = "[ProductName]-[productversion]-Setup";
        var staged = ManifestBuilder.BuildStaging(package.Project, package.Content);

        Assert.True(File.Exists(Path.Combine(package.Content, "files", "APPDIR", "docs", "guide.txt")));
        // An empty folder is staged with a .cskeep placeholder file, yet the manifest lists it
        // under EmptyFolders and not under Files.
        Assert.True(File.Exists(Path.Combine(package.Content, "files", "APPDIR", "logs", ".cskeep")));
        Assert.Equal("Terms of the test package.", File.ReadAllText(Path.Combine(package.Content, "assets", "eula.txt")));
        var manifest = SelfExtractingPackage.LoadManifest(package.Content);
        Assert.Equal(["files/APPDIR/app.txt", "files/APPDIR/docs/guide.txt"], manifest.Files.Select(f => f.PackagePath));
        Assert.Equal("logs", manifest.EmptyFolders.Single().RelativePath);
        Assert.Equal("assets/eula.txt", manifest.EulaResourceName);
        // A manifest built straight from the project lists the same packaged files as the one
        // written during staging.
        Assert.Equal(manifest.Files.Select(f => f.PackagePath), ManifestBuilder.FromProject(package.Project).Files.Select(f => f.PackagePath));
        // Both token casings in the output name are expanded: [ProductName] becomes the product
        // name and [productversion] becomes 1.0.0.
        Assert.Equal(package.Project.Product.Name + "-1.0.0-Setup", ManifestBuilder.ExpandOutputFileName(package.Project));
        Assert.Contains("Wrote manifest.json", staged.Log);
    }

    [Fact]
    public void Staging_SkipsSymbolsUnlessIncludedAndFailsOnAMissingSource()
    {
        using var package = new TestPackage();
        File.WriteAllText(Path.Combine(package.Root, "src", "app.pdb"), "symbols");
        package.Project.Files.Roots[0].Entries.Add(new FileEntry { Source = "src/app.pdb" });
        // A .pdb entry is left out and logged unless IncludeSymbols is set.
        Assert.Contains("Skipped symbols: APPDIR/app.pdb", ManifestBuilder.BuildStaging(package.Project, package.Content).Log);

        package.Project.Build.IncludeSymbols = true;
        ManifestBuilder.BuildStaging(package.Project, package.Content);
        Assert.True(File.Exists(Path.Combine(package.Content, "files", "APPDIR", "app.pdb")));

        package.Project.Files.Roots[0].Entries.Add(new FileEntry { Source = "src/missing.txt" });
        // A source file that does not exist stops staging with FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => ManifestBuilder.BuildStaging(package.Project, package.Content));
    }

    [Fact]
    public void Staging_WritesTheUpdaterConfigWithAndWithoutAnUpdaterFolder()
    {
        using var package = new TestPackage();
        package.Project.Updater = new UpdaterSettings { Enabled = true, ManifestUrl = "https://example.test/u.json", CloseProcesses = ["App"] };
        // With the updater enabled and no updater folder given, the local config is still written
        // under updater/ in the application files and is listed in the manifest.
        var manifest = ManifestBuilder.BuildStaging(package.Project, package.Content).Manifest;
        var config = Path.Combine(package.Content, "files", "APPDIR", "updater", UpdaterLocalConfig.FileName);
        Assert.Equal("https://example.test/u.json", JsonSerializer.Deserialize<UpdaterLocalConfig>(File.ReadAllText(config))!.ManifestUrl);
        Assert.Contains(manifest.Files, f => f.RelativePath == "updater/updater.json");

        var updater = Path.Combine(package.Root, "updater-build");
        Directory.CreateDirectory(updater);
        File.WriteAllText(Path.Combine(updater, "ZALVETIA.Updater.exe"), "exe");
        // Given a folder holding the updater exe, staging also copies that exe, with its config,
        // to a top-level updater folder in the content.
        ManifestBuilder.BuildStaging(package.Project, package.Content, updater);
        Assert.True(File.Exists(Path.Combine(package.Content, "updater", "ZALVETIA.Updater.exe")));
        Assert.Equal(["App"], JsonSerializer.Deserialize<UpdaterLocalConfig>(File.ReadAllText(Path.Combine(package.Content, "updater", "updater.json")))!.CloseProcesses);
    }

    [Fact]
    public void PathResolver_ExpandsTokensPerScopeRootTargetsAndTheInstallDirOverride()
    {
        var product = new ProductInfo { Name = "My|App", Manufacturer = "Acme", Version = "2.0.0" };
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var user = new PathResolver(product, InstallScope.PerUser);
        // The per-user APPDIR is LocalAppData/Programs/<manufacturer>/<name>/ with a trailing
        // separator, and the | in the product name becomes a space.
        Assert.Equal(localAppData + "/Programs/Acme/My App/", N(user.Expand("[APPDIR]")));
        Assert.NotEqual(user.Expand("[ProgramFiles64Folder]"), new PathResolver(product, InstallScope.PerMachine).Expand("[ProgramFiles64Folder]"));
        // For a per-user install, the 64-bit and plain Program Files tokens resolve to the same
        // folder, and that folder differs from the per-machine one.
        Assert.Equal(user.Expand("[ProgramFiles64Folder]"), user.Expand("[ProgramFilesFolder]"));

        // A third constructor argument overrides APPDIR.
        var resolver = new PathResolver(product, InstallScope.PerUser, "/opt/first");
        Assert.Equal("/opt/first/", N(resolver.Expand("[APPDIR]")));
        // Root targets may contain tokens. APPDIR mapped to itself takes the install dir passed
        // here, and [InstallDir] then gives the same folder.
        resolver.ApplyRootTargets([new("DATA", "[LocalAppDataFolder][Manufacturer]/data"), new("APPDIR", "[APPDIR]")], "/opt/app");
        Assert.Equal(localAppData + "/Acme/data/x.txt", N(resolver.Expand("[DATA]x.txt")));
        Assert.Equal("/opt/app/bin", N(resolver.Expand("[InstallDir]bin")));
        // An unknown token is left as written.
        Assert.Equal("[Unknown]/2.0.0", N(resolver.Expand("[Unknown]/[ProductVersion]")));
        // Invalid characters become spaces and runs of spaces are trimmed and collapsed; a segment
        // that is all blank falls back to App.
        Assert.Equal("A B", PathResolver.SanitizePathSegment(" A | / B "));
        Assert.Equal("App", PathResolver.SanitizePathSegment(" "));
    }

    [Fact]
    public void ProductIdentity_FamilyAndProductCodeRules()
    {
        Guid code = Guid.NewGuid(), upgrade = Guid.NewGuid();
        // The cases in order: the same product code matches; the same non-empty upgrade code
        // matches; the same trimmed name and manufacturer match ignoring case; a blank
        // manufacturer does not match on the name alone; empty codes with different names do not
        // match.
        Assert.True(ProductIdentity.IsSameFamily(code, Guid.Empty, "A", "M", code, Guid.NewGuid(), "B", "N"));
        Assert.True(ProductIdentity.IsSameFamily(Guid.NewGuid(), upgrade, "A", "M", Guid.NewGuid(), upgrade, "B", "N"));
        Assert.True(ProductIdentity.IsSameFamily(Guid.NewGuid(), Guid.NewGuid(), " app ", "Maker", Guid.NewGuid(), Guid.NewGuid(), "APP", "maker"));
        Assert.False(ProductIdentity.IsSameFamily(Guid.NewGuid(), Guid.Empty, "App", "", Guid.NewGuid(), Guid.Empty, "App", ""));
        Assert.False(ProductIdentity.IsSameFamily(Guid.Empty, Guid.Empty, "A", "M", Guid.Empty, Guid.Empty, "B", "M"));

        // A product code is regenerated only when the version really changes; surrounding spaces
        // and an empty new version do not count as a change.
        Assert.True(ProductIdentity.ShouldRegenerateProductCode("1.0.0", "1.1.0"));
        Assert.False(ProductIdentity.ShouldRegenerateProductCode("1.0.0", " 1.0.0 "));
        Assert.False(ProductIdentity.ShouldRegenerateProductCode("1.0.0", ""));
        // The studio's product code is derived from the trimmed version, so equal versions map to
        // equal codes.
        Assert.Equal(StudioProductIdentity.ProductCode("1.0.0"), StudioProductIdentity.ProductCode(" 1.0.0 "));
        Assert.NotEqual(StudioProductIdentity.ProductCode("1.0.0"), StudioProductIdentity.ProductCode("1.1.0"));
    }

    [Fact]
    public void SecretStore_RoundTripsAndTheInlinePasswordWins()
    {
        // A unique name per run keeps runs from colliding with each other or with secrets already
        // saved.
        var name = "zi-test-" + Guid.NewGuid().ToString("N");
        try
        {
            SecretStore.Save(name, "s3cret");
            Assert.True(SecretStore.Exists(name));
            // The stored file must not hold the secret as plain text.
            Assert.DoesNotContain("s3cret", File.ReadAllText(SecretStore.GetPath(name)));
            Assert.Equal("s3cret", SecretStore.TryLoad(name));
            Assert.Equal("s3cret", SecretStore.ResolveSigningPassword(null, name));
            // An inline password takes precedence over the stored one.
            Assert.Equal("inline", SecretStore.ResolveSigningPassword("inline", name));
        }
        finally
        {
            SecretStore.Delete(name);
        }

        Assert.False(SecretStore.Exists(name));
        // With nothing stored, an empty inline password resolves to null.
        Assert.Null(SecretStore.ResolveSigningPassword("", name));
    }

    [Fact]
    public void SemVersion_OrdersReleasesAfterTheirPreReleases()
    {
        // A release ranks above its pre-releases, and pre-release labels are compared with each
        // other, so alpha comes before beta.
        Assert.True(SemVersion.Parse("1.2.0").CompareTo(SemVersion.Parse("1.2.0-beta")) > 0);
        Assert.True(SemVersion.Parse("1.2.0-alpha").CompareTo(SemVersion.Parse("1.2.0-beta")) < 0);
        // A leading v and missing parts are accepted, parts compare as numbers (10 is greater than
        // 9), and build metadata after + is allowed.
        Assert.True(SemVersion.Parse("v1.10").CompareTo(SemVersion.Parse("1.9.9+build")) > 0);
        Assert.Equal("2.0.0", SemVersion.Parse("2").ToString());
        Assert.True(SemVersion.IsNewer("1.0.1", "1.0.0"));
        Assert.False(SemVersion.IsNewer("1.0.0", "1.0.0"));
        // A version that cannot be parsed is never newer.
        Assert.False(SemVersion.IsNewer("x", "1.0.0"));
        // A version with five parts is rejected.
        Assert.False(SemVersion.TryParse("1.2.3.4.5", out _));
    }

    [Fact]
    public void VirtualFolders_FindAndUniqueIds()
    {
        Assert.Equal("[DesktopFolder]", VirtualFolderCatalog.FindById("desktop")!.TokenPath);
        Assert.Equal("LocalPrograms", VirtualFolderCatalog.FindByTokenPath("[LocalAppDataFolder]Programs\\[Manufacturer]\\[ProductName]")!.Id);
        Assert.Null(VirtualFolderCatalog.FindById("nope"));
        Assert.Equal("DATA", VirtualFolderCatalog.UniqueRootId(["APPDIR"], "DATA"));
        // Ids are compared ignoring case; with appdir and APPDIR2 taken, the next free id is
        // APPDIR3.
        Assert.Equal("APPDIR3", VirtualFolderCatalog.UniqueRootId(["appdir", "APPDIR2"], "APPDIR"));
    }

    [Fact]
    public void Logger_AppendsTimestampedLines()
    {
        var path = Path.Combine(Path.GetTempPath(), "zi-tests", Guid.NewGuid().ToString("N"), "setup.log");
        using (var log = new InstallerLogger(path))
        {
            log.Info("one");
            log.Error(new InvalidOperationException("boom"), "two");
        }

        // A second logger on the same path appends to the file instead of overwriting it.
        using (var log = new InstallerLogger(path))
        {
            log.Warn("three");
        }

        var lines = File.ReadAllLines(path);
        // Each line starts with a millisecond timestamp followed by the level in brackets.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[INFO\] one$", lines[0]);
        // An error line carries the message, then the exception type and its message.
        Assert.Contains("[ERROR] two: System.InvalidOperationException: boom", lines[1]);
        Assert.EndsWith("[WARN] three", lines.Last());
        Assert.EndsWith(".log", InstallerLogger.DefaultLogPath(Guid.NewGuid()));
        // Removes the per-run folder under the temp path.
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
