namespace QuaroNex.ViewerCompanion;

/// <summary>
/// Opens a study in InteleViewer by opening the PACS's InteleBrowser link in the browser:
///
///   {InteleBrowserUrl}/InteleBrowser/ViewPatientImages?patientId=...&amp;accessionNumber=...&amp;clientId=QuaroNex-ViewerCompanion
///
/// The request must name the patient, and the InteleBrowser address must be configured.
/// Priors are not sent; when the request carries any, the log says so.
/// </summary>
public sealed class InteleViewerLauncher : IStudyLauncher
{
    private readonly CompanionSettings _settings;
    private readonly IUrlOpener _opener;
    private readonly ILaunchLog _log;

    public InteleViewerLauncher(CompanionSettings settings, IUrlOpener opener, ILaunchLog? log = null)
    {
        _settings = settings;
        _opener = opener;
        _log = log ?? NullLaunchLog.Instance;
    }

    /// <summary>
    /// All the work is synchronous. An exception outside the opener's try is thrown from
    /// LaunchAsync itself, not carried in the task.
    /// </summary>
    public Task<LaunchResult> LaunchAsync(string rawUrl) => Task.FromResult(Launch(rawUrl));

    private LaunchResult Launch(string rawUrl)
    {
        var parsed = ViewerUrl.Parse(rawUrl);
        if (!parsed.IsValid)
        {
            var url = ViewerUrl.ForLog(rawUrl, 200);
            _log.Error($"Refused a launch: {parsed.Error} [{url}]");
            return new LaunchResult(LaunchOutcome.InvalidRequest, parsed.Error, null);
        }

        var request = parsed.Request!;
        // This launcher requires the patient. The COM launcher falls back to the accession alone.
        if (request.PatientId == null)
        {
            var reason = Messages.Get("url_no_patient");
            _log.Error($"Refused a launch of {request.Accession}: {reason}");
            return new LaunchResult(LaunchOutcome.InvalidRequest, reason, request);
        }
        // This is checked after the patient, so a request lacking both is reported as missing the
        // patient.
        if (_settings.InteleBrowserUrl.Length == 0)
        {
            var reason = Messages.Get("iv_not_configured");
            _log.Error($"InteleViewer is not set up; {request.Accession} was not sent.");
            return new LaunchResult(LaunchOutcome.ViewerUnavailable, reason, request);
        }

        var link = InteleViewerLink.Build(_settings.InteleBrowserUrl, request.PatientId, request.Accession);
        try
        {
            // Only the opener's own failure is caught here and reported as ViewerUnavailable.
            _opener.Open(link);
        }
        catch (Exception error)
        {
            _log.Error($"The browser could not be started for {request.Accession}", error);
            return new LaunchResult(LaunchOutcome.ViewerUnavailable,
                Messages.Get("iv_could_not_open"), request);
        }

        var extra = request.Priors.Count > 0
            ? $" ({request.Priors.Count} prior(s) not sent; InteleViewer loads priors itself)" : "";
        _log.Info($"Opened {request.Accession} in InteleViewer{extra}");
        return new LaunchResult(LaunchOutcome.Opened,
            Messages.Get("launch_opened", request.Accession), request);
    }

    /// <summary>
    /// Holds nothing that needs releasing.
    /// </summary>
    public void Dispose() { }
}

public static class InteleViewerLink
{
    public const string LaunchPath = "/InteleBrowser/ViewPatientImages";

    /// <summary>Sent as clientId in every link. It names this program; it is not a credential,
    /// since anything that can build the link can claim the name.</summary>
    public const string ClientId = "QuaroNex-ViewerCompanion";

    public static Uri Build(string inteleBrowserUrl, string patientId, string accession)
    {
        // Each value is escaped on its own, e.g. a patient "A B/1" is sent as "A%20B%2F1".
        var query = $"patientId={Uri.EscapeDataString(patientId)}" +
                    $"&accessionNumber={Uri.EscapeDataString(accession)}" +
                    $"&clientId={Uri.EscapeDataString(ClientId)}";
        return new Uri(inteleBrowserUrl.TrimEnd('/') + LaunchPath + "?" + query, UriKind.Absolute);
    }
}
