namespace ZALVETIA.Installer.Core.Services;

/// <summary>
/// Stable identity for the cAppStudio desktop MSI (same family on self-update and new installs).
/// </summary>
public static class StudioProductIdentity
{
    public const string Name = "cAppStudio";

    /// <summary>Stable Product Code for the cAppStudio MSI.</summary>
    public static readonly Guid ProductCode = new("7A1D2E90-5B44-4C8F-A3E1-0D9F6B2C5A18");

    /// <summary>Stable Upgrade Code so MajorUpgrade works across cAppStudio releases.</summary>
    public static readonly Guid UpgradeCode = new("3E8B9F14-7C21-4A06-9D55-1B8E4C6A0F92");
}
