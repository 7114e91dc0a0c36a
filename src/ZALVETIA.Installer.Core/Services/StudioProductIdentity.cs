namespace ZALVETIA.Installer.Core.Services;

/// <summary>
/// Stable identity for the cAppStudio desktop MSI (same family on self-update and new installs).
/// </summary>
public static class StudioProductIdentity
{
    public const string Name = "cAppStudio";

    /// <summary>Product Code of one cAppStudio release: the same for a version, a new one for each version (as ProductIdentity.ShouldRegenerateProductCode says), so MajorUpgrade replaces the older release.</summary>
    public static Guid ProductCode(string version)
    {
        // The same version always gives the same code. The version is trimmed and upper-cased,
        // then prefixed with a fixed namespace and hashed with SHA-256. The first 16 bytes form
        // the Guid.
        using var sha = System.Security.Cryptography.SHA256.Create();
        var name = System.Text.Encoding.UTF8.GetBytes("7A1D2E90-5B44-4C8F-A3E1-0D9F6B2C5A18/" + version.Trim().ToUpperInvariant());
        return new Guid(sha.ComputeHash(name).Take(16).ToArray());
    }

    /// <summary>Stable Upgrade Code so MajorUpgrade works across cAppStudio releases.</summary>
    public static readonly Guid UpgradeCode = new("3E8B9F14-7C21-4A06-9D55-1B8E4C6A0F92");
}
