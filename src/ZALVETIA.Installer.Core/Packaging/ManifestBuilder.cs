/*
 * Turns an installer project into a staging folder on disk plus a JSON manifest describing it, or
 * into the same manifest alone without touching disk. BuildStaging wipes the staging folder and
 * fills it in this order: each root's file entries and empty folders, the optional logo, icon and
 * EULA assets, then the updater, and finally manifest.json, so the manifest reflects everything
 * staged before it. The private Clone helpers give the manifest its own copies of the project's
 * settings objects. FromProject repeats the manifest mapping without copying files, and
 * ExpandOutputFileName fills tokens in the output file name.
 */
using System.Text.Json;
using ZALVETIA.Installer.Core.Models;
using ZALVETIA.Installer.Core.Services;

namespace ZALVETIA.Installer.Core.Packaging;

public static class ManifestBuilder
{
    /// <summary>
    /// Returned by BuildStaging; Manifest is the same object that was serialized to ManifestPath.
    /// </summary>
    public sealed class StagingResult
    {
        public required string StagingDirectory { get; init; }
        public required PackageManifest Manifest { get; init; }
        public required string ManifestPath { get; init; }
        /// <summary>
        /// Human-readable progress lines, one per staged file, empty folder, asset or updater step,
        /// plus skipped symbol files.
        /// </summary>
        public List<string> Log { get; } = new();
    }

    /// <summary>
    /// Throws FileNotFoundException on the first missing entry source, leaving a partly filled
    /// staging folder and no manifest.json. Missing logo, icon or EULA files are skipped silently
    /// instead. updaterSourceDir is optional.
    /// </summary>
    public static StagingResult BuildStaging(InstallerProject project, string stagingDir, string? updaterSourceDir = null)
    {
        // The recursive delete keeps files from an earlier build out of the new package.
        if (Directory.Exists(stagingDir))
            Directory.Delete(stagingDir, true);
        Directory.CreateDirectory(stagingDir);

        var filesDir = Path.Combine(stagingDir, PackageConstants.FilesFolder);
        // Only the path is computed here; the assets folder is created later, and only if at least
        // one asset file exists.
        var assetsDir = Path.Combine(stagingDir, PackageConstants.AssetsFolder);
        Directory.CreateDirectory(filesDir);

        var result = new StagingResult
        {
            StagingDirectory = stagingDir,
            Manifest = new PackageManifest(),
            ManifestPath = Path.Combine(stagingDir, PackageConstants.ManifestFileName)
        };

        var manifest = result.Manifest;
        manifest.SchemaVersion = project.SchemaVersion;
        manifest.Product = CloneProduct(project.Product);
        manifest.Registry = project.Registry.Select(CloneRegistry).ToList();
        manifest.Shortcuts = project.Shortcuts.Select(CloneShortcut).ToList();
        manifest.Services = project.Services.Select(CloneService).ToList();
        manifest.CustomActions = project.CustomActions.Select(CloneAction).ToList();
        // Disabled prerequisites are dropped, so every prerequisite in the manifest has Enabled
        // set to true.
        manifest.Prerequisites = project.Prerequisites.Where(p => p.Enabled).Select(ClonePrereq).ToList();
        manifest.Updater = CloneUpdater(project.Updater);
        manifest.Build = new PackageBuildOptions
        {
            RequireAdmin = project.Build.RequireAdmin
        };
        manifest.Ui = new UiSettings
        {
            ShowInstallPath = project.Ui.ShowInstallPathOrDefault,
            ShowLaunchAfterInstall = project.Ui.ShowLaunchAfterInstallOrDefault
        };

        foreach (var root in project.Files.Roots)
        {
            // A root with a blank Id is skipped whole: none of its files or folders are staged and
            // it gets no RootTargets entry.
            if (string.IsNullOrWhiteSpace(root.Id))
                continue;

            // A later root with the same Id overwrites the earlier target; a null target is stored
            // as an empty string.
            manifest.RootTargets[root.Id] = root.Target ?? "";
            var outRoot = Path.Combine(filesDir, root.Id);
            Directory.CreateDirectory(outRoot);

            // The case-insensitive set merges duplicate declared folders, e.g. "Data/Logs/" and
            // "data\logs" both become one entry.
            var emptyDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in root.Folders ?? new List<string>())
            {
                // Normalizes to backslashes and strips leading and trailing separators, so
                // "/bin/x/" becomes "bin\x".
                var folder = (f ?? "").Replace('/', '\\').Trim('\\', '/');
                if (!string.IsNullOrEmpty(folder))
                    emptyDirs.Add(folder);
            }

            foreach (var entry in root.Entries)
            {
                if (string.IsNullOrWhiteSpace(entry.Source))
                    continue;

                var src = ProjectStore.ResolveSourcePath(project, entry.Source);
                if (!File.Exists(src))
                    throw new FileNotFoundException($"Source file not found: {entry.Source}", src);

                // An explicit TargetName renames the file at its destination; otherwise the source
                // file name is kept.
                var name = string.IsNullOrWhiteSpace(entry.TargetName)
                    ? Path.GetFileName(src)
                    : entry.TargetName;

                // Symbol files are excluded when either the source or the target name ends in
                // .pdb, so a renamed .pdb is caught too.
                if (!project.Build.IncludeSymbols &&
                    (src.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase) ||
                     name.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)))
                {
                    result.Log.Add($"Skipped symbols: {root.Id}/{name}");
                    continue;
                }

                var rel = (entry.RelativeDir ?? "").Replace('/', '\\').Trim('\\', '/');
                // Example: RelativeDir "bin/x" and name "app.dll" give "bin\x\app.dll" under the
                // root's staging folder.
                var destName = string.IsNullOrEmpty(rel) ? name : Path.Combine(rel, name);
                var destFile = Path.Combine(outRoot, destName);
                var destDir = Path.GetDirectoryName(destFile);
                if (!string.IsNullOrEmpty(destDir))
                    Directory.CreateDirectory(destDir);

                // Overwrite is on, so two entries with the same destination leave the last copy on
                // disk while both are still added to manifest.Files.
                File.Copy(src, destFile, true);
                result.Log.Add($"Staged file: {root.Id}/{destName}");

                // Package paths always use forward slashes, e.g. "files/APPDIR/bin/x/app.dll" for
                // root "APPDIR".
                var pkgPath = Path.Combine(PackageConstants.FilesFolder, root.Id, destName).Replace('\\', '/');
                manifest.Files.Add(new PackageFile
                {
                    PackagePath = pkgPath,
                    TargetRootId = root.Id,
                    RelativePath = destName.Replace('\\', '/'),
                    Condition = string.IsNullOrWhiteSpace(entry.Condition) ? null : entry.Condition.Trim(),
                    Feature = string.IsNullOrWhiteSpace(entry.Feature) ? null : entry.Feature.Trim()
                });
            }

            // Runs after the file entries, so a declared folder that already received files is
            // still recorded in EmptyFolders.
            foreach (var folder in emptyDirs)
            {
                var destFolder = Path.Combine(outRoot, folder);
                Directory.CreateDirectory(destFolder);
                // Marker so zip includes the folder (ZIP has no empty dirs)
                var keep = Path.Combine(destFolder, ".cskeep");
                if (!File.Exists(keep))
                    File.WriteAllText(keep, "");

                // The .cskeep marker itself is not added to manifest.Files; only the folder is
                // recorded.
                manifest.EmptyFolders.Add(new PackageFolder
                {
                    TargetRootId = root.Id,
                    RelativePath = folder.Replace('\\', '/')
                });
                result.Log.Add($"Staged empty folder: {root.Id}/{folder}");
            }
        }

        if (!string.IsNullOrWhiteSpace(project.Product.LogoPath))
        {
            var logo = ProjectStore.ResolveSourcePath(project, project.Product.LogoPath!);
            if (File.Exists(logo))
            {
                Directory.CreateDirectory(assetsDir);
                var dest = Path.Combine(assetsDir, PackageConstants.LogoFileName);
                File.Copy(logo, dest, true);
                // The resource name is set only after a successful copy, so the manifest refers to
                // the asset only when it was staged.
                manifest.LogoResourceName = $"{PackageConstants.AssetsFolder}/{PackageConstants.LogoFileName}";
                result.Log.Add("Staged logo asset.");
            }
        }

        if (!string.IsNullOrWhiteSpace(project.Product.IconPath))
        {
            var ico = ProjectStore.ResolveSourcePath(project, project.Product.IconPath!);
            if (File.Exists(ico))
            {
                Directory.CreateDirectory(assetsDir);
                var dest = Path.Combine(assetsDir, PackageConstants.IconFileName);
                File.Copy(ico, dest, true);
                manifest.IconResourceName = $"{PackageConstants.AssetsFolder}/{PackageConstants.IconFileName}";
                result.Log.Add("Staged icon asset.");
            }
        }

        if (!string.IsNullOrWhiteSpace(project.Product.EulaPath))
        {
            var eula = ProjectStore.ResolveSourcePath(project, project.Product.EulaPath!);
            if (File.Exists(eula))
            {
                Directory.CreateDirectory(assetsDir);
                var dest = Path.Combine(assetsDir, PackageConstants.EulaFileName);
                File.Copy(eula, dest, true);
                manifest.EulaResourceName = $"{PackageConstants.AssetsFolder}/{PackageConstants.EulaFileName}";
                result.Log.Add("Staged EULA asset.");
            }
        }

        // With a source folder, the updater goes into a top-level updater folder beside files, not
        // inside a root, and no manifest.Files entry is added for it.
        if (!string.IsNullOrWhiteSpace(updaterSourceDir) && Directory.Exists(updaterSourceDir))
        {
            var updDir = Path.Combine(stagingDir, PackageConstants.UpdaterFolder);
            Directory.CreateDirectory(updDir);

            // The named updater executable wins; otherwise the first .exe that GetFiles returns is
            // copied and renamed to that name.
            var updExe = Directory.GetFiles(updaterSourceDir, "ZALVETIA.Updater.exe", SearchOption.TopDirectoryOnly).FirstOrDefault()
                         ?? Directory.GetFiles(updaterSourceDir, "*.exe", SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (updExe != null)
            {
                var destExe = Path.Combine(updDir, "ZALVETIA.Updater.exe");
                File.Copy(updExe, destExe, true);
                result.Log.Add($"Staged updater EXE: {updExe}");
            }
            else
            {
                // With no executable present, every top-level file is copied except .pdb files and
                // JSON files other than the updater config.
                foreach (var file in Directory.GetFiles(updaterSourceDir, "*", SearchOption.TopDirectoryOnly))
                {
                    var ext = Path.GetExtension(file);
                    if (ext.Equals(".pdb", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (ext.Equals(".json", StringComparison.OrdinalIgnoreCase) &&
                        !Path.GetFileName(file).Equals(UpdaterLocalConfig.FileName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    File.Copy(file, Path.Combine(updDir, Path.GetFileName(file)), true);
                }
                result.Log.Add($"Staged updater from {updaterSourceDir}");
            }

            // Written after any copying, so a config file copied from the source folder is
            // replaced with one built from the project.
            WriteUpdaterConfig(project, Path.Combine(updDir, UpdaterLocalConfig.FileName));
        }
        else if (project.Updater.Enabled)
        {
            // Without an updater source, only the config is staged, inside the first root's files
            // under an updater subfolder; with no roots the id falls back to "APPDIR".
            var rootId = project.Files.Roots.FirstOrDefault()?.Id ?? "APPDIR";
            var updaterStage = Path.Combine(filesDir, rootId, PackageConstants.UpdaterFolder);
            Directory.CreateDirectory(updaterStage);
            var cfgPath = Path.Combine(updaterStage, UpdaterLocalConfig.FileName);
            WriteUpdaterConfig(project, cfgPath);

            var rel = PackageConstants.UpdaterFolder + "/" + UpdaterLocalConfig.FileName;
            var pkg = $"{PackageConstants.FilesFolder}/{rootId}/{rel}";
            // Added without Condition or Feature, so the config is not tied to any condition or
            // feature.
            manifest.Files.Add(new PackageFile
            {
                PackagePath = pkg,
                TargetRootId = rootId,
                RelativePath = rel
            });
            result.Log.Add("Staged updater.json configuration.");
        }

        // Serialized last so the manifest includes the files, folders, assets and updater entry
        // added above.
        var json = JsonSerializer.Serialize(manifest, JsonOptions.Default);
        File.WriteAllText(result.ManifestPath, json);
        result.Log.Add("Wrote manifest.json");

        return result;
    }

    /// <summary>
    /// Builds the manifest from project data alone: no source checks, no .pdb filtering, no empty
    /// folders and no logo, icon or EULA resource names, so it can differ from the one BuildStaging
    /// writes.
    /// </summary>
    public static PackageManifest FromProject(InstallerProject project)
    {
        var manifest = new PackageManifest
        {
            SchemaVersion = project.SchemaVersion,
            Product = CloneProduct(project.Product),
            Registry = project.Registry.Select(CloneRegistry).ToList(),
            Shortcuts = project.Shortcuts.Select(CloneShortcut).ToList(),
            Services = project.Services.Select(CloneService).ToList(),
            CustomActions = project.CustomActions.Select(CloneAction).ToList(),
            Prerequisites = project.Prerequisites.Where(p => p.Enabled).Select(ClonePrereq).ToList(),
            Updater = CloneUpdater(project.Updater)
        };

        foreach (var root in project.Files.Roots)
        {
            if (string.IsNullOrWhiteSpace(root.Id))
                continue;
            manifest.RootTargets[root.Id] = root.Target ?? "";
            foreach (var entry in root.Entries)
            {
                var name = string.IsNullOrWhiteSpace(entry.TargetName)
                    ? Path.GetFileName(entry.Source)
                    : entry.TargetName;
                var rel = (entry.RelativeDir ?? "").Replace('/', '\\').Trim('\\', '/');
                // Unlike BuildStaging, a path without RelativeDir keeps the name unchanged; only
                // combined paths have their backslashes turned into slashes.
                var destName = string.IsNullOrEmpty(rel) ? name : Path.Combine(rel, name).Replace('\\', '/');
                var pkgPath = $"{PackageConstants.FilesFolder}/{root.Id}/{destName}";
                manifest.Files.Add(new PackageFile
                {
                    PackagePath = pkgPath,
                    TargetRootId = root.Id,
                    RelativePath = destName,
                    Condition = string.IsNullOrWhiteSpace(entry.Condition) ? null : entry.Condition.Trim(),
                    Feature = string.IsNullOrWhiteSpace(entry.Feature) ? null : entry.Feature.Trim()
                });
            }
        }

        manifest.Build = new PackageBuildOptions { RequireAdmin = project.Build.RequireAdmin };
        manifest.Ui = new UiSettings
        {
            ShowInstallPath = project.Ui.ShowInstallPathOrDefault,
            ShowLaunchAfterInstall = project.Ui.ShowLaunchAfterInstallOrDefault
        };
        return manifest;
    }

    /// <summary>
    /// Tokens match regardless of case; e.g. "[productname]-[ProductVersion]" with name "App" and
    /// version "1.2" gives "App-1.2".
    /// </summary>
    public static string ExpandOutputFileName(InstallerProject project)
    {
        // Only a null name falls back to "Setup"; an empty string is returned empty.
        var name = project.Build.OutputFileName ?? "Setup";
        return name
            .Replace("[ProductName]", PathResolver.SanitizePathSegment(project.Product.Name), StringComparison.OrdinalIgnoreCase)
            .Replace("[ProductVersion]", project.Product.Version, StringComparison.OrdinalIgnoreCase)
            .Replace("[Manufacturer]", PathResolver.SanitizePathSegment(project.Product.Manufacturer), StringComparison.OrdinalIgnoreCase)
            .Replace("[ProductCode]", project.Product.ProductCode.ToString("N"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shared by both updater branches of BuildStaging; creates the parent folder if needed and
    /// overwrites any existing file.
    /// </summary>
    private static void WriteUpdaterConfig(InstallerProject project, string path)
    {
        var cfg = new UpdaterLocalConfig
        {
            ProductId = project.Product.ProductCode.ToString("B").ToUpperInvariant(),
            ProductName = project.Product.Name,
            CurrentVersion = project.Product.Version,
            ManifestUrl = project.Updater.ManifestUrl,
            CheckFrequencyDays = project.Updater.CheckFrequencyDays,
            AutoDownload = project.Updater.AutoDownload,
            CloseProcesses = project.Updater.CloseProcesses.ToList(),
            Channel = project.Updater.Channel,
            RequireSignedManifest = project.Updater.RequireSignedManifest
        };

        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonSerializer.Serialize(cfg, JsonOptions.Default));
    }

    /// <summary>
    /// Subfolders are created in a first pass so empty ones are reproduced too; existing files in
    /// destDir are overwritten and files only in destDir are left alone.
    /// </summary>
    public static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourceDir, dir);
            Directory.CreateDirectory(Path.Combine(destDir, rel));
        }
        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourceDir, file);
            var dest = Path.Combine(destDir, rel);
            var destD = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(destD))
                Directory.CreateDirectory(destD);
            File.Copy(file, dest, true);
        }
    }

    /// <summary>
    /// The Clone helpers build new objects so changes to the manifest do not alter the project's
    /// objects.
    /// </summary>
    private static ProductInfo CloneProduct(ProductInfo p) => new()
    {
        Name = p.Name,
        Version = p.Version,
        Manufacturer = p.Manufacturer,
        Description = p.Description,
        ProductUrl = p.ProductUrl,
        SupportUrl = p.SupportUrl,
        ManufacturerUrl = p.ManufacturerUrl,
        HelpTelephone = p.HelpTelephone,
        IconPath = p.IconPath,
        LogoPath = p.LogoPath,
        EulaPath = p.EulaPath,
        ProductCode = p.ProductCode,
        UpgradeCode = p.UpgradeCode,
        InstallScope = p.InstallScope,
        AllowScopeChoice = p.AllowScopeChoice,
        InstallDirDefault = p.InstallDirDefault,
        AllUsers = p.AllUsers
    };

    private static RegistryKeyEntry CloneRegistry(RegistryKeyEntry r) => new()
    {
        Root = r.Root,
        Key = r.Key,
        Values = r.Values.Select(v => new RegistryValueEntry { Name = v.Name, Type = v.Type, Data = v.Data }).ToList()
    };

    private static ShortcutEntry CloneShortcut(ShortcutEntry s) => new()
    {
        Name = s.Name,
        Target = s.Target,
        Location = s.Location,
        IconPath = s.IconPath,
        Args = s.Args,
        WorkingDir = s.WorkingDir,
        Description = s.Description
    };

    private static ServiceEntry CloneService(ServiceEntry s) => new()
    {
        Name = s.Name,
        DisplayName = s.DisplayName,
        Executable = s.Executable,
        StartType = s.StartType,
        Account = s.Account,
        Args = s.Args,
        Description = s.Description
    };

    private static CustomActionEntry CloneAction(CustomActionEntry a) => new()
    {
        Id = a.Id,
        When = a.When,
        Type = a.Type,
        Path = a.Path,
        Args = a.Args,
        Wait = a.Wait,
        IgnoreExitCode = a.IgnoreExitCode,
        RunAs = a.RunAs,
        WorkingDirectory = a.WorkingDirectory
    };

    private static PrerequisiteEntry ClonePrereq(PrerequisiteEntry p) => new()
    {
        Id = p.Id,
        DisplayName = p.DisplayName,
        Enabled = p.Enabled,
        DownloadUrl = p.DownloadUrl,
        Sha256 = p.Sha256,
        SilentArgs = p.SilentArgs,
        DetectRegistryKey = p.DetectRegistryKey,
        DetectRegistryValue = p.DetectRegistryValue,
        MinVersion = p.MinVersion
    };

    private static UpdaterSettings CloneUpdater(UpdaterSettings u) => new()
    {
        Enabled = u.Enabled,
        CheckFrequencyDays = u.CheckFrequencyDays,
        ManifestUrl = u.ManifestUrl,
        Channel = u.Channel,
        AutoDownload = u.AutoDownload,
        CloseProcesses = u.CloseProcesses.ToList(),
        RequireSignedManifest = u.RequireSignedManifest
    };
}
