using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALVETIA.Installer.Core.Services;

/// <summary>JSON settings shared by project files, manifests and install logs.</summary>
public static class JsonOptions
{
    public static JsonSerializerOptions Default { get; } = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
