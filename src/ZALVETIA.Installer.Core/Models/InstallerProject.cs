/*
 * Models describing an installer project as it is stored in a JSON project file. InstallerProject
 * is the root, and it holds the product metadata, the file roots, the registry keys, shortcuts,
 * services, custom actions, prerequisites, and the updater, build and UI settings. Each list and
 * nested object starts as a new instance, so a freshly constructed project has empty sections
 * rather than null ones. Members marked JsonIgnore exist only at runtime and are derived from
 * other state, and they are never written to the file.
 */
namespace ZALVETIA.Installer.Core.Models;

public enum OutputFormat { Exe, Msi, Msix }
public enum InstallScope { PerMachine, PerUser }

/// <summary>A framework the installer can optionally bundle and check for at launch.</summary>
public enum PrerequisiteId
{
    /// <summary>.NET 8 Desktop Runtime.</summary>
    Net8DesktopX64,
    /// <summary>.NET 6 Desktop Runtime.</summary>
    Net6DesktopX64,
    /// <summary>Visual C++ Redistributable (x64).</summary>
    VcRedistX64
}

public enum CustomActionType { Exe, Batch, PowerShell }
public enum CustomActionRunAs { CurrentUser, Elevated }

/// <summary>Lifecycle point at which a custom action runs.</summary>
public enum CustomActionWhen
{
    BeforeInstall,
    AfterInstall,
    BeforeUninstall,
    AfterUninstall
}

public enum ShortcutLocation { Desktop, ProgramMenu, Startup }

public enum RegistryRoot { HKLM, HKCU, HKCR, HKU }

public enum RegistryValueType { String, ExpandString, MultiString, DWord, QWord, Binary }

public enum ServiceStartType { Automatic, Manual, Disabled }

/// <summary>An installer project file (JSON): the product, its files and every install section.</summary>
public sealed class InstallerProject
{
    /// <summary>
    /// A new project starts at schema version 1, and a value read from the file replaces it.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public ProductInfo Product { get; set; } = new();
    public ProjectFiles Files { get; set; } = new();
    public List<RegistryKeyEntry> Registry { get; set; } = new();
    public List<ShortcutEntry> Shortcuts { get; set; } = new();
    public List<ServiceEntry> Services { get; set; } = new();
    public List<CustomActionEntry> CustomActions { get; set; } = new();
    public List<PrerequisiteEntry> Prerequisites { get; set; } = new();
    public UpdaterSettings Updater { get; set; } = new();
    public BuildSettings Build { get; set; } = new();
    public UiSettings Ui { get; set; } = new();

    /// <summary>Full path of the file the project was loaded from or saved to.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? ProjectFilePath { get; set; }

    /// <summary>
    /// Derived from ProjectFilePath on each read. It is null until a path is set, and otherwise it
    /// is the containing folder, so C:\work\app.json gives C:\work.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? ProjectDirectory => string.IsNullOrEmpty(ProjectFilePath) ? null : Path.GetDirectoryName(ProjectFilePath);
}

public sealed class ProductInfo
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "1.0.0";
    public string Manufacturer { get; set; } = "";
    public string? Description { get; set; }
    public string? ProductUrl { get; set; }
    public string? SupportUrl { get; set; }
    public string? ManufacturerUrl { get; set; }
    public string? HelpTelephone { get; set; }
    public string? IconPath { get; set; }
    public string? LogoPath { get; set; }
    public string? EulaPath { get; set; }
    /// <summary>
    /// Each construction generates new random codes. A project keeps stable codes across sessions
    /// only because deserialization overwrites these with the saved values.
    /// </summary>
    public Guid ProductCode { get; set; } = Guid.NewGuid();
    public Guid UpgradeCode { get; set; } = Guid.NewGuid();
    public InstallScope InstallScope { get; set; } = InstallScope.PerMachine;
    public bool AllowScopeChoice { get; set; }
    /// <summary>
    /// The bracketed names are stored here as literal text, and nothing in this model expands them.
    /// </summary>
    public string InstallDirDefault { get; set; } = "[ProgramFiles64Folder][Manufacturer]\\[ProductName]";
    public bool AllUsers { get; set; }
}

public sealed class ProjectFiles
{
    public List<FileRoot> Roots { get; set; } = new();
}

/// <summary>A target root (see VirtualFolderCatalog) with the files and empty folders installed under it.</summary>
public sealed class FileRoot
{
    /// <summary>
    /// A root with no Id in the file falls back to APPDIR.
    /// </summary>
    public string Id { get; set; } = "APPDIR";
    public string? Target { get; set; }
    /// <summary>
    /// Unlike Entries, this list is nullable, so code reading Folders has to handle null.
    /// </summary>
    public List<string>? Folders { get; set; } = new();
    public List<FileEntry> Entries { get; set; } = new();
}

public sealed class FileEntry
{
    public string Source { get; set; } = "";
    public string? TargetName { get; set; }
    public string? RelativeDir { get; set; }
    public string? Condition { get; set; }
    public string? Feature { get; set; }
}

public sealed class RegistryKeyEntry
{
    public RegistryRoot Root { get; set; } = RegistryRoot.HKCU;
    public string Key { get; set; } = "";
    public List<RegistryValueEntry> Values { get; set; } = new();
}

public sealed class RegistryValueEntry
{
    public string Name { get; set; } = "";
    /// <summary>
    /// With no initializer, Type defaults to String, the first enum member.
    /// </summary>
    public RegistryValueType Type { get; set; }
    public string Data { get; set; } = "";
}

public sealed class ShortcutEntry
{
    public string Name { get; set; } = "";
    public string Target { get; set; } = "";
    /// <summary>
    /// Without an initializer, an entry that omits Location gets Desktop.
    /// </summary>
    public ShortcutLocation Location { get; set; }
    public string? IconPath { get; set; }
    public string? Args { get; set; }
    public string? WorkingDir { get; set; }
    public string? Description { get; set; }
}

public sealed class ServiceEntry
{
    public string Name { get; set; } = "";
    public string? DisplayName { get; set; }
    public string Executable { get; set; } = "";
    /// <summary>
    /// With no initializer, StartType defaults to Automatic, the first member.
    /// </summary>
    public ServiceStartType StartType { get; set; }
    public string? Account { get; set; }
    public string? Args { get; set; }
    public string? Description { get; set; }
}

public sealed class CustomActionEntry
{
    public string Id { get; set; } = "";
    /// <summary>
    /// When is given an explicit default of AfterInstall rather than the enum's first member,
    /// BeforeInstall.
    /// </summary>
    public CustomActionWhen When { get; set; } = CustomActionWhen.AfterInstall;
    /// <summary>
    /// Type and RunAs have no initializers, so they default to Exe and CurrentUser.
    /// </summary>
    public CustomActionType Type { get; set; }
    public string Path { get; set; } = "";
    public string? Args { get; set; }
    /// <summary>
    /// Wait defaults to true, unlike IgnoreExitCode, which defaults to false.
    /// </summary>
    public bool Wait { get; set; } = true;
    public bool IgnoreExitCode { get; set; }
    public CustomActionRunAs RunAs { get; set; }
    public string? WorkingDirectory { get; set; }
}

public sealed class PrerequisiteEntry
{
    /// <summary>
    /// With no initializer, Id defaults to Net8DesktopX64, the first member.
    /// </summary>
    public PrerequisiteId Id { get; set; }
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// A prerequisite is enabled unless the file says otherwise.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string? DownloadUrl { get; set; }
    /// <summary>SHA-256 (hex) of the file at DownloadUrl; a download that does not match is not run.</summary>
    public string? Sha256 { get; set; }
    public string? SilentArgs { get; set; }
    public string? DetectRegistryKey { get; set; }
    public string? DetectRegistryValue { get; set; }
    public string? MinVersion { get; set; }
}

public sealed class UpdaterSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// These defaults are a one-day check interval and the stable channel, matching the defaults in
    /// UpdaterLocalConfig.
    /// </summary>
    public int CheckFrequencyDays { get; set; } = 1;
    public string ManifestUrl { get; set; } = "";
    public string Channel { get; set; } = "stable";
    public bool AutoDownload { get; set; }
    public List<string> CloseProcesses { get; set; } = new();
    public bool RequireSignedManifest { get; set; }
}

public sealed class BuildSettings
{
    /// <summary>
    /// RequireAdmin defaults to true, while IncludeSymbols defaults to false.
    /// </summary>
    public bool RequireAdmin { get; set; } = true;
    public bool IncludeSymbols { get; set; }
    public string? OutputFileName { get; set; }
}

/// <summary>Wizard options; unset values show the page or option.</summary>
public sealed class UiSettings
{
    /// <summary>
    /// Nullable so the file can tell an unset option apart from an explicit false.
    /// </summary>
    public bool? ShowInstallPath { get; set; }
    public bool? ShowLaunchAfterInstall { get; set; }

    /// <summary>
    /// Maps unset to true, so null gives true, true gives true and false gives false. It is
    /// excluded from JSON so that only the raw nullable value is saved.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowInstallPathOrDefault => ShowInstallPath ?? true;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool ShowLaunchAfterInstallOrDefault => ShowLaunchAfterInstall ?? true;
}
