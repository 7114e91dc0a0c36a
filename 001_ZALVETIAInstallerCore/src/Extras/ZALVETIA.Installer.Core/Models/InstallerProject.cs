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
