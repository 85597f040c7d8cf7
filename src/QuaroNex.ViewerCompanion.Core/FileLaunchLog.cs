namespace QuaroNex.ViewerCompanion;

/// <summary>A log that discards everything, for callers that are given none.</summary>
public sealed class NullLaunchLog : ILaunchLog
{
    /// <summary>
    /// Holds no state, so this one instance can serve every caller.
    /// </summary>
    public static readonly NullLaunchLog Instance = new();
    public void Info(string message) { }
    public void Error(string message, Exception? error = null) { }
}

/// <summary>
/// A small diagnostics log, kept under %LOCALAPPDATA%. When the file grows past its limit it
/// is moved aside to a ".1" copy and a new one is started.
/// </summary>
public sealed class FileLaunchLog : ILaunchLog
{
    public static string DefaultDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaroNex", "ViewerCompanion");

    public static string DefaultPath { get; } = Path.Combine(DefaultDirectory, "companion.log");

    private readonly string _path;
    private readonly long _maxBytes;
    private readonly object _gate = new();

    /// <summary>
    /// The default limit is 512 * 1024 = 524,288 bytes. At most two files exist at a time: the
    /// current one and its ".1" copy.
    /// </summary>
    public FileLaunchLog(string path, long maxBytes = 512 * 1024)
    {
        _path = path;
        _maxBytes = maxBytes;
    }

    public void Info(string message) => Write("INFO ", message);

    /// <summary>
    /// Only the exception's type and message are written, not its stack trace or inner exception. A
    /// FileNotFoundException also gets its file name in brackets.
    /// </summary>
    public void Error(string message, Exception? error = null) =>
        Write("ERROR", error == null ? message : $"{message} ({error.GetType().Name}: {error.Message}" +
            (error is FileNotFoundException fnf ? $" [{fnf.FileName}]" : "") + ")");

    private void Write(string level, string message)
    {
        // Any failure here is swallowed, whether creating the folder, moving the file or appending
        // to it, so a write never throws into the caller.
        try
        {
            lock (_gate)
            {
                // The directory is created on every write, so a log whose folder was removed
                // starts again.
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var info = new FileInfo(_path);
                // The size is checked before appending, so the file can pass the limit by one
                // line. The move overwrites any earlier ".1", so only one older copy is kept.
                if (info.Exists && info.Length > _maxBytes)
                    File.Move(_path, _path + ".1", overwrite: true);
                // Line breaks are flattened so that each entry stays on a single line of the file.
                var line = message.Replace('\r', ' ').Replace('\n', ' ');
                File.AppendAllText(_path,
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {level} {line}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }
}
