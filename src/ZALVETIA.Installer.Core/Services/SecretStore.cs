/*
 * Keeps named secrets under the local application data folder, one file per name, each encrypted
 * with ProtectedData for the current Windows user. Save writes a secret and TryLoad reads it back.
 * ResolveSigningPassword prefers a password given inline over a stored one.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZALVETIA.Installer.Core.Services;

/// <summary>
/// Stores Authenticode passwords outside the project file (DPAPI, current Windows user).
/// Avoids writing signtool passwords into JSON where sync/git could leak them.
/// </summary>
public static class SecretStore
{
    private static string RootDir =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZALVETIA.Installer",
            "secrets");

    public static string GetPath(string secretName)
    {
        // Names are sanitized, so names that differ only in invalid characters, such as "a:b" and
        // "a?b", share one file.
        var safe = SanitizeName(secretName);
        return Path.Combine(RootDir, safe + ".bin");
    }

    public static void Save(string secretName, string plainText)
    {
        if (string.IsNullOrWhiteSpace(secretName))
        {
            throw new ArgumentException("Secret name is required.", nameof(secretName));
        }

        Directory.CreateDirectory(RootDir);
        // No extra entropy is used, and a null text is stored as an empty string.
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText ?? ""), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(GetPath(secretName), data);
    }

    public static string? TryLoad(string secretName)
    {
        if (string.IsNullOrWhiteSpace(secretName))
        {
            return null;
        }

        var path = GetPath(secretName);
        if (!File.Exists(path))
        {
            return null;
        }

        // Data written by another Windows user, or damaged on disk, fails to decrypt and yields
        // null. Other exceptions, such as read errors, propagate.
        try
        {
            var data = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public static string LoadOrEmpty(string secretName) => TryLoad(secretName) ?? "";

    /// <summary>
    /// This checks only that the file exists, not that it can be decrypted.
    /// </summary>
    public static bool Exists(string secretName)
        => !string.IsNullOrWhiteSpace(secretName) && File.Exists(GetPath(secretName));

    public static void Delete(string secretName)
    {
        if (string.IsNullOrWhiteSpace(secretName))
        {
            return;
        }

        var path = GetPath(secretName);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>Resolves signing password: inline value wins, else DPAPI secret by name.</summary>
    public static string? ResolveSigningPassword(string? plainPassword, string? secretName)
    {
        // Any non-empty inline value wins, even one made only of whitespace.
        if (!string.IsNullOrEmpty(plainPassword))
        {
            return plainPassword;
        }

        if (!string.IsNullOrWhiteSpace(secretName))
        {
            return TryLoad(secretName);
        }

        return null;
    }

    private static string SanitizeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // A name that trims to nothing maps to "default".
        return string.IsNullOrWhiteSpace(safe) ? "default" : safe;
    }
}
