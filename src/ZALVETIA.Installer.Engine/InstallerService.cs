using System.Text.Json;
using Microsoft.Win32;
using ZALVETIA.Installer.Core.Models;
using ZALVETIA.Installer.Core.Packaging;
using ZALVETIA.Installer.Core.Services;
using ZALVETIA.Installer.Core.Util;

namespace ZALVETIA.Installer.Engine;

/// <summary>Running programs that hold files the install must replace.</summary>
public sealed class FileLockNotice
{
    public IReadOnlyList<string> AppNames { get; init; } = [];
    public IReadOnlyList<string> Files { get; init; } = [];
}

/// <summary>What an install wrote: install.json in its data folder. Uninstall undoes each part.</summary>
public sealed class InstallLog
{
    public Guid ProductCode { get; set; }
    public Guid UpgradeCode { get; set; }
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Version { get; set; } = "";
    public InstallScope Scope { get; set; }
    public string InstallDir { get; set; } = "";
    public List<string> Files { get; set; } = new();
    public List<string> Folders { get; set; } = new();
    public List<RegistryRecord> Registry { get; set; } = new();
    public List<string> Shortcuts { get; set; } = new();
    public List<string> Services { get; set; } = new();
    public List<CustomActionEntry> UninstallActions { get; set; } = new();
}

public sealed class RegistryRecord
{
    public RegistryRoot Root { get; set; }
    public string Key { get; set; } = "";
    public List<string> Values { get; set; } = new();
    public List<string> CreatedKeys { get; set; } = new();
}

/// <summary>Installs, repairs and uninstalls a package; Run gives the exit code.</summary>
public sealed partial class InstallerService
{
    private const string ArpKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
    private const string LogFileName = "install.json";

    private readonly PackageManifest _manifest;
    private readonly string _contentDir;
    private readonly string _selfExe;
    private readonly InstallArgs _args;
    private readonly InstallerLogger _log;
    private readonly Action<int, string>? _progress;
    private readonly Func<FileLockNotice, bool>? _confirmLockedApps;
    private PathResolver _resolver = null!;
    private InstallLog _record = null!;

    public InstallerService(PackageManifest manifest, string contentDir, string selfExe, InstallArgs args, InstallerLogger log,
        Action<int, string>? progress = null, Func<FileLockNotice, bool>? confirmLockedApps = null)
    {
        _manifest = manifest;
        _contentDir = contentDir;
        _selfExe = selfExe;
        _args = args;
        _log = log;
        _progress = progress;
        _confirmLockedApps = confirmLockedApps;
    }

    public string? FailureMessage { get; private set; }

    public int Run()
    {
        try
        {
            if (_args.Uninstall)
            {
                var product = _manifest.Product;
                var installed = TryLoadInstallLog(product.ProductCode)
                    ?? FindRelatedInstalls(product).OrderByDescending(r => r.Version, Comparer<string>.Create(InstallRelation.Compare)).FirstOrDefault()
                    ?? throw new InvalidOperationException(product.Name + " is not installed.");
                Uninstall(installed, 0, 100);
            }
            else
            {
                Install(_args.Repair);
            }

            Report(100, "Done.");
            return 0;
        }
        catch (Exception ex)
        {
            FailureMessage = ex.Message;
            _log.Error(ex, "Setup failed");
            return 1;
        }
    }

    public static InstallLog? TryLoadInstallLog(Guid productCode) =>
        new[] { InstallScope.PerUser, InstallScope.PerMachine }
            .Select(scope => ReadLog(Path.Combine(DataDir(scope, productCode), LogFileName)))
            .FirstOrDefault(log => log != null);

    /// <summary>Installs of either scope whose product is of the same family.</summary>
    public static List<InstallLog> FindRelatedInstalls(ProductInfo product) =>
        new[] { InstallScope.PerUser, InstallScope.PerMachine }
            .Select(scope => Path.GetDirectoryName(DataDir(scope, Guid.Empty))!)
            .Where(Directory.Exists)
            .SelectMany(root => Directory.GetDirectories(root))
            .Select(dir => ReadLog(Path.Combine(dir, LogFileName)))
            .OfType<InstallLog>()
            .Where(log => ProductIdentity.IsSameFamily(product.ProductCode, product.UpgradeCode, product.Name, product.Manufacturer,
                log.ProductCode, log.UpgradeCode, log.Name, log.Manufacturer))
            .ToList();

    private static string DataDir(InstallScope scope, Guid productCode) => Path.Combine(
        Environment.GetFolderPath(scope == InstallScope.PerMachine
            ? Environment.SpecialFolder.CommonApplicationData
            : Environment.SpecialFolder.LocalApplicationData),
        "ZALVETIA.Installer",
        productCode.ToString("B").ToUpperInvariant());

    private static InstallLog? ReadLog(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<InstallLog>(File.ReadAllText(path), JsonOptions.Default) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    private static string ArpEntry(Guid productCode) => ArpKey + productCode.ToString("B").ToUpperInvariant();

    private static RegistryKey Hive(InstallScope scope) => scope == InstallScope.PerMachine ? Registry.LocalMachine : Registry.CurrentUser;

    private void Install(bool repair)
    {
        var product = _manifest.Product;
        var existing = repair ? TryLoadInstallLog(product.ProductCode) : null;
        var scope = existing?.Scope ?? _args.Scope ?? product.InstallScope;
        var installDir = existing?.InstallDir ?? _args.InstallDir;
        _resolver = new PathResolver(product, scope, installDir);
        _resolver.ApplyRootTargets(_manifest.RootTargets, installDir);
        _record = existing ?? new InstallLog
        {
            ProductCode = product.ProductCode,
            UpgradeCode = product.UpgradeCode,
            Name = product.Name,
            Manufacturer = product.Manufacturer,
            Scope = scope
        };
        _record.Version = product.Version;
        _record.InstallDir = _resolver.Expand("[APPDIR]").TrimEnd('\\', '/');
        _log.Info($"{(repair ? "Repair" : "Install")} of {product.Name} {product.Version} ({scope}) into {_record.InstallDir}");

        var replaced = new List<InstallLog>();
        if (!repair)
        {
            var related = FindRelatedInstalls(product);
            if (InstallRelation.Decide(product.Version, related.Select(r => r.Version), out var installed) == InstallRelation.Kind.Newer)
            {
                throw new InvalidOperationException($"Version {installed} of {product.Name} is already installed; this version ({product.Version}) does not replace it.");
            }

            replaced = related.Where(r => InstallRelation.Compare(r.Version, product.Version) <= 0).ToList();
            Report(2, "Checking prerequisites…");
            InstallPrerequisites();
        }

        var copies = _manifest.Files
            .Select(f => (Source: Path.Combine(_contentDir, f.PackagePath), Target: Path.Combine(RootPath(f.TargetRootId), f.RelativePath.Replace('/', '\\'))))
            .ToList();
        var updaterDir = Path.Combine(_contentDir, PackageConstants.UpdaterFolder);
        if (Directory.Exists(updaterDir))
        {
            var target = Path.Combine(RootPath(_manifest.RootTargets.Keys.FirstOrDefault() ?? "APPDIR"), PackageConstants.UpdaterFolder);
            copies.AddRange(Directory.GetFiles(updaterDir).Select(f => (f, Path.Combine(target, Path.GetFileName(f)))));
        }

        CloseLockedApps(copies.Select(c => c.Target));
        foreach (var old in replaced)
        {
            Report(5, $"Removing {old.Name} {old.Version}…");
            Uninstall(old, 5, 10);
        }

        if (!repair)
        {
            RunActions(_manifest.CustomActions.Where(a => a.When == CustomActionWhen.BeforeInstall).Select(Expanded));
        }

        for (var i = 0; i < copies.Count; i++)
        {
            Report(10 + 70 * i / copies.Count, "Copying " + Path.GetFileName(copies[i].Target));
            EnsureDirectory(Path.GetDirectoryName(copies[i].Target)!);
            File.Copy(copies[i].Source, copies[i].Target, true);
            if (!_record.Files.Contains(copies[i].Target, StringComparer.OrdinalIgnoreCase))
            {
                _record.Files.Add(copies[i].Target);
            }
        }

        foreach (var folder in _manifest.EmptyFolders)
        {
            EnsureDirectory(Path.Combine(RootPath(folder.TargetRootId), folder.RelativePath.Replace('/', '\\')));
        }

        if (!repair)
        {
            Report(82, "Writing registry values…");
            WriteRegistry();
            Report(86, "Creating shortcuts…");
            CreateShortcuts();
            Report(90, "Installing services…");
            InstallServices();
            _record.UninstallActions = _manifest.CustomActions
                .Where(a => a.When is CustomActionWhen.BeforeUninstall or CustomActionWhen.AfterUninstall)
                .Select(Expanded).ToList();
        }

        Report(95, "Registering " + product.Name);
        Register();
        if (!repair)
        {
            RunActions(_manifest.CustomActions.Where(a => a.When == CustomActionWhen.AfterInstall).Select(Expanded));
        }
    }

    private string RootPath(string rootId) => _resolver.Expand($"[{rootId}]");

    private void EnsureDirectory(string dir)
    {
        var missing = new List<string>();
        for (var d = dir; !string.IsNullOrEmpty(d) && !Directory.Exists(d); d = Path.GetDirectoryName(d))
        {
            missing.Add(d);
        }

        Directory.CreateDirectory(dir);
        _record.Folders.AddRange(missing.Where(d => !_record.Folders.Contains(d, StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>Writes the install log, the cached uninstaller with the manifest, and the Add/Remove Programs entry.</summary>
    private void Register()
    {
        var product = _manifest.Product;
        var dataDir = DataDir(_record.Scope, product.ProductCode);
        var content = Path.Combine(dataDir, "content");
        var uninstaller = Path.Combine(dataDir, PackageConstants.UninstallerFileName);
        Directory.CreateDirectory(content);
        if (!SamePath(_selfExe, uninstaller))
        {
            File.Copy(_selfExe, uninstaller, true);
        }

        if (!SamePath(_contentDir, content))
        {
            // The whole package stays here: Repair from this entry copies from it, and a Setup.exe's unpacked copy is deleted.
            ManifestBuilder.CopyDirectory(_contentDir, content);
        }

        File.WriteAllText(Path.Combine(dataDir, LogFileName), JsonSerializer.Serialize(_record, JsonOptions.Default));

        var uninstall = $"\"{uninstaller}\" /uninstall /content=\"{content}\"";
        var icon = Path.Combine(content, PackageConstants.AssetsFolder, PackageConstants.IconFileName);
        using var key = Hive(_record.Scope).CreateSubKey(ArpEntry(product.ProductCode));
        key.SetValue("DisplayName", product.Name);
        key.SetValue("DisplayVersion", product.Version);
        key.SetValue("Publisher", product.Manufacturer);
        key.SetValue("InstallLocation", _record.InstallDir);
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        key.SetValue("DisplayIcon", File.Exists(icon) ? icon : uninstaller);
        key.SetValue("UninstallString", uninstall);
        key.SetValue("QuietUninstallString", uninstall + " /quiet");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        foreach (var (name, value) in new[]
                 {
                     ("Comments", product.Description), ("URLInfoAbout", product.ManufacturerUrl), ("URLUpdateInfo", product.ProductUrl),
                     ("HelpLink", product.SupportUrl), ("HelpTelephone", product.HelpTelephone)
                 })
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                key.SetValue(name, value!);
            }
        }
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Removes all that an install wrote, as its log records it.</summary>
    private void Uninstall(InstallLog installed, int from, int to)
    {
        _log.Info($"Uninstall of {installed.Name} {installed.Version} ({installed.Scope}) from {installed.InstallDir}");
        RunActions(installed.UninstallActions.Where(a => a.When == CustomActionWhen.BeforeUninstall));
        Report(from, "Removing services and shortcuts…");
        RemoveServices(installed);
        RemoveShortcuts(installed);
        RemoveRegistry(installed);
        for (var i = 0; i < installed.Files.Count; i++)
        {
            Report(from + (to - from) * i / installed.Files.Count, "Removing " + Path.GetFileName(installed.Files[i]));
            if (File.Exists(installed.Files[i]))
            {
                File.Delete(installed.Files[i]);
            }
        }

        foreach (var folder in installed.Folders.OrderByDescending(f => f.Length))
        {
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }

        Hive(installed.Scope).DeleteSubKeyTree(ArpEntry(installed.ProductCode), false);
        RunActions(installed.UninstallActions.Where(a => a.When == CustomActionWhen.AfterUninstall));
        try
        {
            Directory.Delete(DataDir(installed.Scope, installed.ProductCode), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("Could not remove the install data folder: " + ex.Message);
        }
    }

    private void Report(int percent, string message)
    {
        _log.Info(message);
        _progress?.Invoke(percent, message);
    }
}
