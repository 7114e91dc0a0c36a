/*
 * Names shared by packaging code for the entries of a package: the manifest, payload, files and
 * assets folders, fixed asset file names, the uninstaller and updater folder, and a footer marker.
 */
using System.Text;

namespace ZALVETIA.Installer.Core.Packaging;

public static class PackageConstants
{
    public const string ManifestFileName = "manifest.json";
    public const string PayloadZipName = "payload.zip";
    public const string FilesFolder = "files";
    public const string AssetsFolder = "assets";
    public const string LogoFileName = "logo.bin";
    public const string IconFileName = "icon.ico";
    public const string UninstallerFileName = "ZALVETIA.Uninstall.exe";
    public const string EulaFileName = "eula.txt";
    public const string UpdaterFolder = "updater";
    public const string PublisherCertFileName = "publisher.cer";

    /// <summary>
    /// Eight ASCII bytes; the array is readonly but its contents can still be changed by any code
    /// that uses it.
    /// </summary>
    public static readonly byte[] FooterMagic = Encoding.ASCII.GetBytes("CSIPKG01");
}
