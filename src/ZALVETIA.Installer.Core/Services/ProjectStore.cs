/*
 * Loads and saves installer projects as JSON, and converts source paths between absolute form and
 * form relative to the project folder. After a successful Load or Save, the project records the
 * file's full path.
 */
using System.Text.Json;
using ZALVETIA.Installer.Core.Models;

namespace ZALVETIA.Installer.Core.Services;

public static class ProjectStore
{
    public static InstallerProject Load(string path)
    {
        var json = File.ReadAllText(path);
        // A file whose JSON body is null deserializes to null and is reported as invalid.
        var project = JsonSerializer.Deserialize<InstallerProject>(json, JsonOptions.Default)
            ?? throw new InvalidDataException("Invalid project file.");
        project.ProjectFilePath = Path.GetFullPath(path);
        return project;
    }

    public static void Save(InstallerProject project, string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var json = JsonSerializer.Serialize(project, JsonOptions.Default);
        File.WriteAllText(path, json);
        // The path is set only after the write succeeds, so a failed save leaves the previous path
        // in place.
        project.ProjectFilePath = Path.GetFullPath(path);
    }

    public static string ResolveSourcePath(InstallerProject project, string source)
    {
        if (Path.IsPathRooted(source))
        {
            return Path.GetFullPath(source);
        }

        // A relative source resolves against the project folder, or against the current directory
        // when the project has none.
        return Path.GetFullPath(Path.Combine(project.ProjectDirectory ?? Environment.CurrentDirectory, source));
    }

    /// <summary>
    /// Caminho no formato CPROD: relativo à pasta do .cprod sempre que o ficheiro está dentro do projecto.
    /// </summary>
    public static string ToProjectRelative(InstallerProject project, string absoluteOrRelative)
    {
        if (string.IsNullOrWhiteSpace(absoluteOrRelative))
        {
            return absoluteOrRelative;
        }

        if (!Path.IsPathRooted(absoluteOrRelative))
        {
            return absoluteOrRelative.Replace('/', '\\');
        }

        var full = Path.GetFullPath(absoluteOrRelative);
        var baseDir = project.ProjectDirectory;
        if (string.IsNullOrEmpty(baseDir))
        {
            return full;
        }

        baseDir = Path.GetFullPath(baseDir);
        var rel = Path.GetRelativePath(baseDir, full);
        // A result that climbs out ("..") or stays rooted, as for a file on another drive, is kept
        // absolute. Otherwise "C:\Proj\bin\a.dll" under "C:\Proj" gives "bin\a.dll".
        if (rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel))
        {
            return full;
        }

        return rel.Replace('/', '\\');
    }
}
