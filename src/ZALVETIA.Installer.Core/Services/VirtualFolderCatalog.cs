/*
 * Lists the predefined root folders a project can install into, each with an id, a path template
 * in [Token] form and display text for the UI. The templates use the tokens PathResolver defines.
 * Folder tokens already end in a backslash, so a template joins them to [Manufacturer] without a
 * separator. FindById and FindByTokenPath look entries up ignoring case, and UniqueRootId picks an
 * id that no existing root uses.
 */
namespace ZALVETIA.Installer.Core.Services;

/// <summary>
/// Virtual folder roots and typical sub-paths — like paths on an installation website.
/// Compose folder path as: ROOT_ID + ["\" + manufacturer] + ["\" + product] + ["\" + subfolder].
/// </summary>
public static class VirtualFolderCatalog
{
    /// <summary>
    /// List order matters because lookups return the first match. APPDIR and ProgramFiles64 share
    /// one template, so FindByTokenPath for that template finds APPDIR. Only APPDIR is flagged as
    /// the suggested default root.
    /// </summary>
    public static IReadOnlyList<Entry> All { get; } =
    [
        new(
            "APPDIR",
            "[ProgramFiles64Folder][Manufacturer]\\[ProductName]",
            "Pasta da aplicação (Program Files 64)",
            "Destino principal de instalação em 64 bits (por máquina).",
            SuggestedDefaultRoot: true),
        new(
            "ProgramFiles64",
            "[ProgramFiles64Folder][Manufacturer]\\[ProductName]",
            "Program Files (x64)",
            "C:\\Program Files\\… (ou LocalAppData\\Programs em instalação por utilizador)."),
        new(
            "ProgramFiles",
            "[ProgramFilesFolder][Manufacturer]\\[ProductName]",
            "Program Files (x86)",
            "C:\\Program Files (x86)\\…"),
        new(
            "CommonAppData",
            "[CommonAppDataFolder][Manufacturer]\\[ProductName]",
            "Dados de programa (comum)",
            "C:\\ProgramData\\… — partilhado por todos os utilizadores."),
        new(
            "AppData",
            "[AppDataFolder][Manufacturer]\\[ProductName]",
            "AppData (Roaming)",
            "%AppData%\\… — por utilizador, sincronizável."),
        new(
            "LocalAppData",
            "[LocalAppDataFolder][Manufacturer]\\[ProductName]",
            "AppData (Local)",
            "%LocalAppData%\\… — por utilizador, local."),
        new(
            "UserProfile",
            "[UserProfileFolder][Manufacturer]\\[ProductName]",
            "Perfil do utilizador",
            "%UserProfile%\\… — raiz do perfil de quem instala."),
        new(
            "LocalPrograms",
            "[LocalAppDataFolder]Programs\\[Manufacturer]\\[ProductName]",
            "Programas do utilizador",
            "%LocalAppData%\\Programs\\… — típico em instalação per-user."),
        new(
            "Desktop",
            "[DesktopFolder]",
            "Ambiente de trabalho",
            "Ambiente de trabalho do utilizador actual."),
        new(
            "ProgramMenu",
            "[ProgramMenuFolder][Manufacturer]\\[ProductName]",
            "Menu Iniciar",
            "Pasta no Menu Iniciar (Programas)."),
        new(
            "Startup",
            "[StartupFolder]",
            "Arranque (Startup)",
            "Pasta de arranque do Menu Iniciar."),
        new(
            "CommonFiles64",
            "[CommonFiles64Folder][Manufacturer]\\[ProductName]",
            "Ficheiros comuns (x64)",
            "Common Files 64 bits."),
        new(
            "Windows",
            "[WindowsFolder]",
            "Pasta do Windows",
            "C:\\Windows (use com cuidado)."),
        new(
            "System64",
            "[System64Folder]",
            "System32",
            "C:\\Windows\\System32 (use com cuidado)."),
        new(
            "Temp",
            "[TempFolder][ProductName]",
            "Temporária",
            "Pasta temporária do sistema.")
    ];

    public static Entry? FindById(string id) =>
        All.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whole templates are compared ignoring case but not spacing or slash direction, so a target
    /// must match a template exactly.
    /// </summary>
    public static Entry? FindByTokenPath(string target) =>
        All.FirstOrDefault(e => string.Equals(e.TokenPath, target, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the preferred id if no existing id matches it ignoring case. Otherwise it returns
    /// the first free id from preferred2 through preferred99; with "AppData" and "AppData2" taken,
    /// this gives "AppData3".
    /// </summary>
    public static string UniqueRootId(IEnumerable<string> existingIds, string preferred)
    {
        var set = new HashSet<string>(existingIds, StringComparer.OrdinalIgnoreCase);
        if (!set.Contains(preferred))
        {
            return preferred;
        }

        for (var i = 2; i < 100; i++)
        {
            var candidate = $"{preferred}{i}";
            if (!set.Contains(candidate))
            {
                return candidate;
            }
        }

        // When all 98 numbered ids are taken, six hex digits from a new GUID are appended instead.
        return preferred + Guid.NewGuid().ToString("N")[..6];
    }

    /// <summary>
    /// DisplayName and Description hold UI text, and SuggestedDefaultRoot is false unless set.
    /// </summary>
    public sealed record Entry(
        string Id,
        string TokenPath,
        string DisplayName,
        string Description,
        bool SuggestedDefaultRoot = false);
}
