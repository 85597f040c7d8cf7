namespace QuaroNex.ViewerCompanion;

/// <summary>
/// Where updates come from and how they are checked. The key is the public half: it can only
/// check a signature, so it is safe to compile in and cannot produce one.
/// </summary>
public static class UpdateConfig
{
    public const string DefaultBaseUrl = "https://api.viewer-updates.example";

    /// <summary>Public Ed25519 key for an update.</summary>
    public const string UpdatePublicKey = "yM3fb9Kgkt5Bozaf5cjSwRUdwnpp1wT9tGyeLS/f8xM=";

    /// <summary>
    /// Four checks a day.
    /// </summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// 200 MiB, which is 209,715,200 bytes.
    /// </summary>
    public const long MaxDownloadBytes = 200L * 1024 * 1024;

    /// <summary>
    /// An "updates" folder inside the log directory, resolved once when the class is first used.
    /// </summary>
    public static string DefaultDownloadDirectory { get; } =
        Path.Combine(FileLaunchLog.DefaultDirectory, "updates");
}
