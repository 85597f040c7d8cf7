using System.Diagnostics;
using QuaroNex.ViewerCompanion.UI;

namespace QuaroNex.ViewerCompanion;

/// <summary>
/// Starts the install for an update and remembers to tell the user it happened.
/// </summary>
/// <remarks>
/// The downloaded, verified installer is started with its silent-install arguments; a marker
/// file beside the launch log lets the next start say that the update went in.
/// </remarks>
internal static class UpdateRunner
{
    // Next to the launch log, so an operator gets one folder to look in before phoning.
    private static string MarkerPath => Path.Combine(FileLaunchLog.DefaultDirectory, "updated.txt");

    public static HttpClient NewHttpClient()
    {
        // Five minutes, well above HttpClient's default of 100 seconds, to leave room for the
        // installer download.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            "QuaroNex-ViewerCompanion/" + SelfInstaller.DisplayVersion());
        return client;
    }

    /// <summary>
    /// Throws if the marker cannot be written or the installer cannot be started; the installer is
    /// never waited on.
    /// </summary>
    public static void Apply(string verifiedFile, string version, ILaunchLog log)
    {
        // The note goes in the folder the launch log already uses.
        Directory.CreateDirectory(FileLaunchLog.DefaultDirectory);
        // The marker is written before the installer starts, so it exists even when the install
        // fails; TakeUpdatedMarker checks the version before believing it.
        File.WriteAllText(MarkerPath, version);

        log.Info($"Applying update {version} from {verifiedFile}");

        // Started directly, from the installer's own folder; nothing here waits on it.
        var start = new ProcessStartInfo(verifiedFile, "--install --silent --no-autostart")
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(verifiedFile)!
        };
        using Process process = Process.Start(start)
            ?? throw new InvalidOperationException("The update installer could not be started.");
    }

    /// <summary>If the last update left a note, says so — once, on the first launch afterwards.</summary>
    /// <remarks>
    /// Only says so when the running version is the one that was asked for: if the install
    /// failed or was cancelled, claiming an update would hide that something went wrong.
    /// </remarks>
    public static string? TakeUpdatedMarker(string runningVersion)
    {
        try
        {
            if (!File.Exists(MarkerPath)) return null;

            string asked = File.ReadAllText(MarkerPath).Trim();
            // Running 1.4.2 with a marker asking for 1.5.0 compares below zero: no message, and
            // the marker stays for a later start. An equal or newer version reports it.
            if (VersionOrder.Compare(runningVersion, asked) < 0) return null;

            // Deleted so the message is shown only once.
            File.Delete(MarkerPath);
            return asked;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A marker that cannot be read or deleted just means no message.
            return null;
        }
    }
}
