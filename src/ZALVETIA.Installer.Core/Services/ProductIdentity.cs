namespace ZALVETIA.Installer.Core.Services;

/// <summary>
/// Product Code / Upgrade Code rules.
/// </summary>
public static class ProductIdentity
{
    /// <summary>
    /// Mudar APENAS o Product Code quando a versão realmente mudou (actualização → instalação lado a lado).
    /// Manter Product Code estável quando abre o projecto e só grava (mesma versão).
    /// </summary>
    public static bool ShouldRegenerateProductCode(string? previousVersion, string? newVersion)
    {
        var prev = (previousVersion ?? "").Trim();
        var next = (newVersion ?? "").Trim();
        // A missing or blank new version never regenerates, even when a previous version existed,
        // so saving without a version keeps the current Product Code.
        if (string.IsNullOrEmpty(next))
        {
            return false;
        }

        // Both sides are trimmed and compared ignoring case, so " 1.0.0" matches "1.0.0"; a null
        // previous version with a non-blank new one returns true.
        return !string.Equals(prev, next, StringComparison.OrdinalIgnoreCase);
    }

    public static Guid NewProductCode() => Guid.NewGuid();

    public static string FormatGuid(Guid g) => g.ToString("D");

    /// <summary>
    /// The Upgrade Code defines the "product family"; Windows Installer treats
    /// two MSIs with the same Upgrade Code as versions of the same product.
    /// </summary>
    public static bool IsSameFamily(Guid productCode, Guid upgradeCode, string? productName,
        string? manufacturer, Guid otherProductCode, Guid otherUpgradeCode,
        string? otherName, string? otherManufacturer)
    {
        // Guid.Empty counts as unset, so two products with no codes never match on the codes
        // alone.
        if (productCode != Guid.Empty && productCode == otherProductCode)
        {
            return true;
        }

        // Same Upgrade Code = intentional "major upgrade" relationship — OK.
        if (upgradeCode != Guid.Empty && upgradeCode == otherUpgradeCode)
        {
            return true;
        }

        // Fallback: same product name and manufacturer.
        var name = (productName ?? "").Trim();
        var maker = (manufacturer ?? "").Trim();
        // The name fallback needs both name and manufacturer non-blank; if either is missing, only
        // the codes can match.
        if (name.Length > 0 && maker.Length > 0 &&
            string.Equals(name, (otherName ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(maker, (otherManufacturer ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
