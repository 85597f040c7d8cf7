namespace QuaroNex.ViewerCompanion;

/// <summary>Opens a study link in the configured viewer.</summary>
public interface IStudyLauncher : IDisposable
{
    /// <param name="rawUrl">The link exactly as the browser launched it.</param>
    Task<LaunchResult> LaunchAsync(string rawUrl);
}

/// <summary>Thrown by a launcher's automation when its COM object cannot be created or
/// reached at all. The launcher that catches it reports the viewer as not installed rather than
/// forwarding raw COM text. The cause is kept in <see cref="Exception.InnerException"/>.</summary>
public sealed class ViewerUnavailableException : Exception
{
    /// <summary>
    /// The launcher that catches this reports its own text, so this message only reaches the log.
    /// </summary>
    public ViewerUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}
