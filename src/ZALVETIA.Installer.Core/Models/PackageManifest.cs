namespace ZALVETIA.Installer.Core.Models;

/// <summary>manifest.json of a staged package: what the engine installs, and from where in the package.</summary>
public sealed class PackageManifest
{
    public int SchemaVersion { get; set; } = 1;
    public ProductInfo Product { get; set; } = new();
    public Dictionary<string, string> RootTargets { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<PackageFile> Files { get; set; } = new();
    public List<PackageFolder> EmptyFolders { get; set; } = new();
    public List<RegistryKeyEntry> Registry { get; set; } = new();
    public List<ShortcutEntry> Shortcuts { get; set; } = new();
    public List<ServiceEntry> Services { get; set; } = new();
    public List<CustomActionEntry> CustomActions { get; set; } = new();
    public List<PrerequisiteEntry> Prerequisites { get; set; } = new();
    public UpdaterSettings Updater { get; set; } = new();
    public PackageBuildOptions? Build { get; set; } = new();
    public UiSettings? Ui { get; set; } = new();
    public string? LogoResourceName { get; set; }
    public string? IconResourceName { get; set; }
    public string? EulaResourceName { get; set; }
}

public sealed class PackageFile
{
    /// <summary>Path inside the package, with '/' separators (files/ROOT/...).</summary>
    public string PackagePath { get; set; } = "";
    public string TargetRootId { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string? Condition { get; set; }
    public string? Feature { get; set; }
}

public sealed class PackageFolder
{
    public string TargetRootId { get; set; } = "";
    public string RelativePath { get; set; } = "";
}

public sealed class PackageBuildOptions
{
    public bool RequireAdmin { get; set; } = true;
}
