/*
 * Entry point of the installer engine. It parses the command line, handles help, and handles the
 * uninstaller's relaunch from a temp copy. It then shows a splash and locates the package content
 * in one of three places: a /content= folder, a payload embedded in this EXE, or a content folder
 * near the EXE. With the manifest loaded, it opens a log, settles the install scope (for
 * uninstall, taken from the existing install), relaunches elevated when required, and hands off to
 * InstallerService in quiet mode or to the wizard form otherwise. Failures are appended to a crash
 * log in the temp folder and reported through Fail. A payload extracted under the temp folder is
 * deleted before the process returns.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using ZALVETIA.Installer.Core.Models;
using ZALVETIA.Installer.Core.Packaging;
using ZALVETIA.Installer.Core.Services;
using ZALVETIA.Installer.Core.Util;
using ZALVETIA.Installer.UI;

namespace ZALVETIA.Installer.Engine;

internal static class Program
{
    /// <summary>
    /// Lets a windowed process write to the console of the process that started it; ShowHelpAndExit
    /// passes -1, which the Win32 API defines as the parent process.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    [STAThread]
    private static int Main(string[] args)
    {
        // Must run before any form is created, so it comes ahead of the splash, the wizard and any
        // message box from Fail.
        ApplicationConfiguration.Initialize();
        var installArgs = InstallArgs.Parse(args);

        if (installArgs.ShowHelp)
        {
            // Help returns before any package lookup, elevation or UI, so /help works even where
            // no content can be found.
            return ShowHelpAndExit();
        }

        var selfExe = Application.ExecutablePath;

        // Runs before the splash and package lookup, so the cached uninstaller exits at once with
        // 0 after its temp copy has started.
        if (TryRelaunchCachedUninstallerFromTemp(selfExe, args, installArgs))
        {
            return 0;
        }

        if (!installArgs.Quiet)
        {
            // Show the splash with the product name and logo read from the package metadata.
            var earlyDisplayName = ResolveSplashName(installArgs, selfExe);
            // ShowDialog blocks until the splash closes, so content lookup starts only afterwards;
            // the name may be null when no source yields one.
            using var splash = new SplashForm(earlyDisplayName, ResolveSplashLogo(installArgs, selfExe));
            splash.ShowDialog();
        }

        // Declared outside the try so the finally block can see extractRoot and remove the
        // extracted payload.
        string? contentDir = null;
        PackageManifest? manifest = null;
        string? extractRoot = null;

        try
        {
            // Content sources are tried in this priority: an explicit /content= folder, then a
            // payload appended to this EXE (detected by its footer), then a content folder near
            // the EXE.
            if (!string.IsNullOrWhiteSpace(installArgs.ContentDir))
            {
                contentDir = Path.GetFullPath(installArgs.ContentDir!);
                if (!Directory.Exists(contentDir))
                {
                    return Fail(installArgs, "Content directory not found: " + contentDir);
                }

                manifest = SelfExtractingPackage.LoadManifest(contentDir);
            }
            else if (SelfExtractingPackage.TryReadFooter(selfExe, out _, out _, out _))
            {
                // Production: single-file EXE with embedded payload.
                contentDir = SelfExtractingPackage.ExtractPayloadToDirectory(selfExe);
                // The parent of the extracted content folder is kept so that finally deletes the
                // whole extraction tree, not only the content subfolder.
                extractRoot = Directory.GetParent(contentDir)?.FullName;
                manifest = SelfExtractingPackage.LoadManifest(contentDir);
            }
            else
            {
                // DEV: engine.exe next to extracted content.
                contentDir = TryFindNearbyContent(selfExe);
                if (contentDir == null)
                {
                    return Fail(installArgs, "No installer package footer found on this EXE, and no /content= directory was provided.\nDEV mode: pass /content=\"path\\to\\extracted\\content\" or place a content folder next to the engine.");
                }

                manifest = SelfExtractingPackage.LoadManifest(contentDir);
            }

            var logPath = installArgs.LogPath;
            if (string.IsNullOrWhiteSpace(logPath))
            {
                // Without /log=, the default log location is derived from the product code.
                logPath = InstallerLogger.DefaultLogPath(manifest.Product.ProductCode);
            }

            using var log = new InstallerLogger(logPath);
            log.Info($"CS Installer Engine starting. Quiet={installArgs.Quiet} Uninstall={installArgs.Uninstall} Repair={installArgs.Repair}");
            log.Info("Self EXE: " + selfExe);
            log.Info("Content: " + contentDir);
            log.Info($"Product: {manifest.Product.Name} {manifest.Product.Version} ({manifest.Product.ProductCode})");

            // A /scope= argument overrides the scope declared in the manifest.
            var scope = installArgs.Scope ?? manifest.Product.InstallScope;
            if (installArgs.Uninstall)
            {
                // Uninstall: use the scope of the existing install log, else of the newest related install.
                var arpInstall = InstallerService.TryLoadInstallLog(manifest.Product.ProductCode)
                    ?? InstallerService.FindRelatedInstalls(manifest.Product)
                        .OrderByDescending(r => r.Version, Comparer<string>.Create(InstallRelation.Compare))
                        .FirstOrDefault();
                // With neither an install log nor a related install, the scope from the arguments
                // or manifest is kept.
                if (arpInstall != null)
                {
                    scope = arpInstall.Scope;
                }
            }

            // Scope must be final before this check, because a per-machine scope found for an
            // uninstall forces elevation.
            var needsElevation = NeedsElevation(manifest, scope, installArgs);
            log.Info($"Scope={scope} RequireAdmin={manifest.Build?.RequireAdmin ?? true} NeedsElevation={needsElevation}");

            if (needsElevation && !ElevationHelper.IsAdministrator())
            {
                log.Info("Elevation required (RequireAdmin / per-machine); relaunching with runas…");
                // The original arguments are passed on. If the elevated copy starts, this process
                // exits with 0 and leaves the work to it; if it doesn't start, the run fails with
                // 1.
                if (ElevationHelper.RelaunchElevated(args))
                {
                    return 0;
                }

                return Fail(installArgs, "São necessários privilégios de administrador para esta instalação.", log);
            }

            if (installArgs.Quiet)
            {
                // Quiet mode runs synchronously on this thread, and the service's result becomes
                // the process exit code unchanged.
                var svc = new InstallerService(manifest, contentDir, selfExe, installArgs, log);
                var code = svc.Run();
                log.Info($"Quiet mode finished with exit code {code}");
                return code;
            }

            using var wizard = new WizardForm(manifest, contentDir, selfExe, installArgs, log);
            Application.Run(wizard);
            // Negative wizard results map to 1, so callers never see a negative code; for example
            // -1 gives 1, while 0 or 3010 pass through as they are.
            return wizard.ExitCodeResult < 0 ? 1 : wizard.ExitCodeResult;
        }
        catch (Exception ex)
        {
            try
            {
                // Written with plain file calls because the logger may not exist yet; errors here
                // are swallowed so Fail still reports the original exception.
                var logPath = Path.Combine(Path.GetTempPath(), "CS.Installer", "engine-crash.log");
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                File.AppendAllText(logPath, $"{DateTimeOffset.Now:O} {ex}\n");
            }
            catch
            {
            }

            // No logger is passed because one may never have been created, or has already been
            // disposed by the time the catch runs.
            return Fail(installArgs, ex.Message);
        }
        finally
        {
            // Only an extraction root under the temp folder is removed, compared
            // case-insensitively; with /content= or nearby content, extractRoot stays null and
            // nothing is deleted.
            if (extractRoot != null && extractRoot.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    if (Directory.Exists(extractRoot))
                    {
                        Directory.Delete(extractRoot, recursive: true);
                    }
                }
                catch
                {
                    // Best-effort; child processes may still be releasing handles.
                    try
                    {
                        // Fallback: clears attributes such as read-only that make a delete fail,
                        // deletes files one by one, then retries the directory; every failure is
                        // ignored.
                        foreach (var f in Directory.EnumerateFiles(extractRoot, "*", SearchOption.AllDirectories))
                        {
                            try
                            {
                                File.SetAttributes(f, FileAttributes.Normal);
                                File.Delete(f);
                            }
                            catch
                            {
                            }
                        }

                        Directory.Delete(extractRoot, recursive: true);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns true when the manifest requires admin (a missing Build section counts as requiring
    /// it) or when the resolved scope is per-machine. It also returns true when a product whose
    /// manifest defaults to per-machine is installed under a per-user scope. For example,
    /// RequireAdmin=false with manifest PerMachine and /scope=user gives true for an install, and
    /// false for an uninstall whose resolved scope is per-user.
    /// </summary>
    internal static bool NeedsElevation(PackageManifest manifest, InstallScope scope, InstallArgs installArgs)
    {
        if (manifest.Build?.RequireAdmin ?? true)
        {
            return true;
        }

        if (scope == InstallScope.PerMachine)
        {
            return true;
        }

        // Product defaults to per-machine but user forced per-user install.
        if (!installArgs.Uninstall && manifest.Product.InstallScope == InstallScope.PerMachine)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Looks for a product name in the same order Main uses for content, but without extracting
    /// anything: the /content= manifest (only if the manifest file exists), a name peeked from the
    /// EXE footer, then a nearby manifest. Blank names and any exception yield null.
    /// </summary>
    private static string? ResolveSplashName(InstallArgs installArgs, string selfExe)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(installArgs.ContentDir))
            {
                var dir = Path.GetFullPath(installArgs.ContentDir!);
                if (File.Exists(Path.Combine(dir, PackageConstants.ManifestFileName)))
                {
                    return BlankToNull(SelfExtractingPackage.LoadManifest(dir).Product?.Name);
                }
            }

            if (SelfExtractingPackage.TryPeekProductName(selfExe, out var footerName))
            {
                return footerName;
            }

            var nearby = TryFindNearbyContent(selfExe);
            if (nearby != null)
            {
                return BlankToNull(SelfExtractingPackage.LoadManifest(nearby).Product?.Name);
            }
        }
        catch
        {
            // Splash is best-effort; installation continues without a product name.
        }

        return null;
    }

    /// <summary>
    /// Prefers the package icon converted to PNG and falls back to the logo asset when there is no
    /// icon or the conversion fails.
    /// </summary>
    private static byte[]? ResolveSplashLogo(InstallArgs installArgs, string selfExe)
    {
        var icoBytes = ReadPackagedAsset(installArgs, selfExe, PackageConstants.IconFileName);
        var pngBytes = IconToPng(icoBytes);
        if (pngBytes is { Length: > 0 })
        {
            return pngBytes;
        }

        return ReadPackagedAsset(installArgs, selfExe, PackageConstants.LogoFileName);
    }

    private static byte[]? IconToPng(byte[]? ico)
    {
        if (ico is not { Length: > 0 })
        {
            return null;
        }

        try
        {
            using var ms = new MemoryStream(ico);
            // Asks for the 256x256 image; when the .ico lacks that size, Icon picks the closest
            // one it contains.
            using var icon = new Icon(ms, new Size(256, 256));
            using var bitmap = icon.ToBitmap();
            using var output = new MemoryStream();
            bitmap.Save(output, System.Drawing.Imaging.ImageFormat.Png);
            return output.ToArray();
        }
        catch
        {
            // Any decoding failure yields null so ResolveSplashLogo goes on to try the logo asset.
            return null;
        }
    }

    /// <summary>
    /// Reads a file from the assets folder of the same three sources, in the same order as content
    /// lookup; bytes peeked from the footer count only when non-empty.
    /// </summary>
    private static byte[]? ReadPackagedAsset(InstallArgs installArgs, string selfExe, string fileName)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(installArgs.ContentDir))
            {
                var assetPath = Path.Combine(Path.GetFullPath(installArgs.ContentDir!), PackageConstants.AssetsFolder, fileName);
                if (File.Exists(assetPath))
                {
                    return File.ReadAllBytes(assetPath);
                }
            }

            if (SelfExtractingPackage.TryPeekAsset(selfExe, fileName, out var fromFooter) && fromFooter is { Length: > 0 })
            {
                return fromFooter;
            }

            var nearby = TryFindNearbyContent(selfExe);
            if (nearby != null)
            {
                var path = Path.Combine(nearby, PackageConstants.AssetsFolder, fileName);
                if (File.Exists(path))
                {
                    return File.ReadAllBytes(path);
                }
            }
        }
        catch
        {
            // Splash is best-effort; installation continues without the custom logo.
        }

        return null;
    }

    /// <summary>
    /// Trims the name; null, empty or whitespace-only names become null.
    /// </summary>
    private static string? BlankToNull(string? name)
    {
        name = name?.Trim();
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// Probes four candidate folders in order and accepts the first that holds the manifest:
    /// content and payload\content beside the EXE, content in its parent, then content under the
    /// working directory. Finally, the EXE folder itself counts when the manifest sits beside the
    /// engine. GetFullPath normalises the ".." candidate, and the method returns null when nothing
    /// matches.
    /// </summary>
    private static string? TryFindNearbyContent(string selfExe)
    {
        var dir = Path.GetDirectoryName(selfExe) ?? Environment.CurrentDirectory;
        var candidates = new[]
        {
            Path.Combine(dir, "content"),
            Path.Combine(dir, "payload", "content"),
            Path.Combine(dir, "..", "content"),
            Path.Combine(Environment.CurrentDirectory, "content")
        };

        foreach (var candidate in candidates)
        {
            var full = Path.GetFullPath(candidate);
            if (File.Exists(Path.Combine(full, PackageConstants.ManifestFileName)))
            {
                return full;
            }
        }

        if (File.Exists(Path.Combine(dir, PackageConstants.ManifestFileName)))
        {
            return dir;
        }

        return null;
    }

    /// <summary>
    /// When the cached uninstaller runs an uninstall, relaunches a copy of it from %TEMP%
    /// so the cached binary is not locked by itself and can be removed.
    /// </summary>
    private static bool TryRelaunchCachedUninstallerFromTemp(string selfExe, string[] args, InstallArgs installArgs)
    {
        // The /from-temp flag added to the child below makes this check false in the copy, which
        // stops it from relaunching itself again.
        if (!installArgs.Uninstall || installArgs.FromTemp)
        {
            return false;
        }

        // Only a binary carrying the uninstaller file name is relaunched; a setup EXE run with
        // /uninstall works in place.
        if (!string.Equals(Path.GetFileName(selfExe), PackageConstants.UninstallerFileName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // A fresh GUID in "N" form (32 hex digits, no hyphens) gives each run its own folder,
            // so the copy never collides with an earlier one.
            var temp = Path.Combine(Path.GetTempPath(), "CS.Installer", "unst-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            var copy = Path.Combine(temp, PackageConstants.UninstallerFileName);
            File.Copy(selfExe, copy, overwrite: true);
            var childArgs = new List<string>(args.Length + 1);
            childArgs.AddRange(args);
            childArgs.Add("/from-temp");
            return ElevationHelper.Relaunch(copy, childArgs);
        }
        catch
        {
            // On any failure, false lets the uninstall continue from the cached binary itself.
            return false;
        }
    }

    private static int ShowHelpAndExit()
    {
        var attached = false;
        try
        {
            // Success means help goes to the parent console and no message box is needed.
            attached = AttachConsole(-1);
            try
            {
                // UTF-8 output keeps the accented characters of the help text intact; a console
                // that rejects the change still gets the text.
                Console.OutputEncoding = System.Text.Encoding.UTF8;
            }
            catch
            {
            }

            Console.WriteLine(
                "CS Installer\n\n" +
                "Setup.exe [opções]\n\n" +
                "  /quiet, /S, /silent     Instalação silenciosa (sem assistente)\n" +
                "  /uninstall, /x          Desinstalar\n" +
                "  /repair, /f             Reparar: volta a copiar ficheiros e a repor ARP\n" +
                "  /scope=user             Forçar instalação per-user\n" +
                "  /scope=machine          Forçar per-machine (requer administrador)\n" +
                "  /dir=PASTA              Pasta de instalação (também /installdir, /targetdir)\n" +
                "  /log=FICHEIRO           Ficheiro de log\n" +
                "  /norestart              Não reiniciar após pré-requisitos\n" +
                "  /content=PASTA          DEV: usar conteúdo já extraído\n" +
                "  /launch                 Após instalar com UI, abrir a aplicação\n" +
                "  /help, /?               Mostra esta ajuda e termina (não abre o assistente)");
            Console.Out.Flush();
        }
        catch
        {
        }

        var redirected = false;
        try
        {
            redirected = Console.IsOutputRedirected;
        }
        catch
        {
        }

        // The message box appears only when there is neither a parent console nor redirected
        // output, as when started by double-click, so help is not shown twice.
        if (!attached && !redirected)
        {
            try
            {
                MessageBox.Show(
                    "CS Installer\n\n" +
                    "Setup.exe [opções]\n\n" +
                    "  /quiet, /S, /silent     Instalação silenciosa (sem assistente)\n" +
                    "  /uninstall, /x          Desinstalar\n" +
                    "  /repair, /f             Reparar: volta a copiar ficheiros e a repor ARP\n" +
                    "  /scope=user             Forçar instalação per-user\n" +
                    "  /scope=machine          Forçar per-machine (requer administrador)\n" +
                    "  /dir=PASTA              Pasta de instalação (também /installdir, /targetdir)\n" +
                    "  /log=FICHEIRO           Ficheiro de log\n" +
                    "  /norestart              Não reiniciar após pré-requisitos\n" +
                    "  /content=PASTA          DEV: usar conteúdo já extraído\n" +
                    "  /launch                 Após instalar com UI, abrir a aplicação\n" +
                    "  /help, /?               Mostra esta ajuda e termina (não abre o assistente)",
                    "CS Installer",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch
            {
            }
        }

        // Help always exits with 0, whichever way it was shown.
        return 0;
    }

    /// <summary>
    /// Logs the message when a logger is given. Unless quiet, it shows an error box, falling back
    /// to standard error if the box throws; in quiet mode it writes to standard error only. The
    /// result is always exit code 1.
    /// </summary>
    private static int Fail(InstallArgs args, string message, InstallerLogger? log = null)
    {
        log?.Error(message);
        if (!args.Quiet)
        {
            try
            {
                MessageBox.Show(message, "CS Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch
            {
                Console.Error.WriteLine(message);
            }
        }
        else
        {
            Console.Error.WriteLine(message);
        }

        return 1;
    }
}
