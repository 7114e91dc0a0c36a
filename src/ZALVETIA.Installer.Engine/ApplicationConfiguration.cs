namespace ZALVETIA.Installer.Engine;

/// <summary>The net48 form of the startup that the .NET 6+ WinForms SDK generates.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // This must run before the first window is created, or WinForms throws.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
