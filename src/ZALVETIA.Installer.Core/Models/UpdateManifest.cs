using System;
using System.Collections.Generic;

namespace ZALVETIA.Installer.Core.Models;

/// <summary>
/// Update manifest published for a product. The updater compares <see cref="Version"/> against the
/// installed version to decide whether to download <see cref="Url"/>, which is checked against
/// <see cref="Sha256"/>.
/// </summary>
public sealed class UpdateManifest
{
    /// <summary>Identifies the product this manifest belongs to.</summary>
    public string ProductId { get; set; } = "";

    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Sha256 { get; set; }

    /// <summary>Minimum currently-installed version that may upgrade directly.</summary>
    public string? MinVersion { get; set; }

    public string Channel { get; set; } = "stable";
    public string? ReleaseNotesUrl { get; set; }
    public string? ReleaseNotes { get; set; }
    public bool Mandatory { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }

    /// <summary>Signature over the manifest. Base64.</summary>
    public string? Signature { get; set; }
}

/// <summary>
/// Configuration loaded by an updater companion. <see cref="CurrentVersion"/> holds the installed
/// version so it can be compared against a manifest.
/// </summary>
public sealed class UpdaterLocalConfig
{
    public const string FileName = "updater.json";

    /// <summary>Stable identifier for the product this updater belongs to.</summary>
    public string ProductId { get; set; } = "";

    public string ProductName { get; set; } = "";
    public string CurrentVersion { get; set; } = "";
    public string ManifestUrl { get; set; } = "";

    public int CheckFrequencyDays { get; set; } = 1;

    /// <summary>Process names to close before replacing files.</summary>
    public List<string> CloseProcesses { get; set; } = new();

    public DateTimeOffset? LastCheckUtc { get; set; }
    public bool AutoDownload { get; set; }
    public string Channel { get; set; } = "stable";
    public string? InstallDir { get; set; }

    public bool RequireSignedManifest { get; set; }

    /// <summary>Base64 public key used to verify manifest signatures.</summary>
    public string? ManifestKey { get; set; }
}
