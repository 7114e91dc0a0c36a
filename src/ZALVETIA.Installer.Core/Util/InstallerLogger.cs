namespace ZALVETIA.Installer.Core.Util;

/// <summary>The engine's log: timestamped lines appended to a file.</summary>
public sealed class InstallerLogger : IDisposable
{
    private readonly object _gate = new();
    private StreamWriter? _writer;

    public InstallerLogger(string logPath)
    {
        LogPath = Path.GetFullPath(logPath);
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        // The log is appended across runs. FileShare.ReadWrite lets another process open the file
        // while it is held here. AutoFlush puts each line on disk at once.
        _writer = new StreamWriter(new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
    }

    public string LogPath { get; }

    /// <summary>
    /// There is one file per product code, named in "N" format without braces or dashes.
    /// </summary>
    public static string DefaultLogPath(Guid productCode) =>
        Path.Combine(Path.GetTempPath(), "CS.Installer", $"install-{productCode:N}.log");

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message) => Write("ERROR", message);

    public void Error(Exception exception, string message) => Write("ERROR", message + ": " + exception);

    private void Write(string level, string message)
    {
        // The lock keeps lines from different threads whole and orders them against Dispose.
        lock (_gate)
        {
            _writer?.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }
    }

    public void Dispose()
    {
        // After Dispose, later writes are dropped without error.
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
