namespace QuaroNex.ViewerCompanion;

/// <summary>
/// What came of asking the viewer to open a study.
/// </summary>
public enum LaunchOutcome
{
    /// <summary>The study is open.</summary>
    Opened,

    /// <summary>The link could not be understood.</summary>
    InvalidRequest,

    /// <summary>The viewer could not be reached.</summary>
    ViewerUnavailable,

    /// <summary>The viewer has stopped on a licence problem.</summary>
    ViewerNotLicensed,

    /// <summary>The viewer is waiting for someone to sign in.</summary>
    ViewerNeedsSignIn,

    /// <summary>The viewer refused the request.</summary>
    ViewerError
}

/// <summary>
/// The outcome of a launch attempt.
/// </summary>
public sealed record LaunchResult(
    LaunchOutcome Outcome,
    string Message,
    ViewerLaunchRequest? Request = null)
{
    /// <summary>True when the study is open.</summary>
    public bool Succeeded => Outcome == LaunchOutcome.Opened;
}

/// <summary>
/// Sends a study to the viewer.  It reuses one viewer session.  The first
/// launch asks the viewer to log on; the launches after that do not.
/// </summary>
public sealed class ViewerLauncher : IStudyLauncher, IDisposable
{
    private readonly Func<IViewerClient> _createClient;
    private readonly CompanionSettings _settings;
    private readonly ILaunchLog _log;
    /// <summary>
    /// Null means the viewer process is not checked and launches go straight to the client.
    /// </summary>
    private readonly IViewerProcess? _process;
    private IViewerClient? _client;
    /// <summary>
    /// True only while _client holds the session it was set for; Discard clears both together.
    /// </summary>
    private bool _loggedOn;

    public ViewerLauncher(
        Func<IViewerClient> createClient,
        CompanionSettings settings,
        ILaunchLog? log = null,
        IViewerProcess? process = null)
    {
        _createClient = createClient;
        _settings = settings;
        _log = log ?? NullLaunchLog.Instance;
        _process = process;
    }

    /// <inheritdoc />
    public async Task<LaunchResult> LaunchAsync(string rawUrl)
    {
        var parsed = ViewerUrl.Parse(rawUrl);

        if (!parsed.IsValid)
        {
            // The URL is not logged whole: it carries patient and study
            // identifiers, which do not belong in a log.
            var location = ViewerUrl.ForLog(rawUrl, 200);
            _log.Error($"Refused a launch: {parsed.Error} [{location}]");
            return new LaunchResult(LaunchOutcome.InvalidRequest, parsed.Error!);
        }

        var request = parsed.Request!;

        if (_process is not null)
        {
            var timeout = _settings.StartTimeout;
            // EnsureRunning is synchronous and is given the start timeout, so it runs on the
            // thread pool to keep the caller free while it waits.
            var ensured = await Task.Run(() => _process.EnsureRunning(timeout));

            // Running, and any state not listed here, falls through to sending the study.
            switch (ensured.State)
            {
                case ViewerProcessState.NotLicensed:
                    _log.Error(
                        $"The viewer is stopped on a licence problem; {request.AccessionList} was not sent. {ensured.Message}");
                    return new LaunchResult(
                        LaunchOutcome.ViewerNotLicensed, ensured.Message, request);

                case ViewerProcessState.NeedsSignIn:
                    _log.Error(
                        $"The viewer is waiting for someone to sign in; {request.AccessionList} was not sent");
                    return new LaunchResult(
                        LaunchOutcome.ViewerNeedsSignIn, ensured.Message, request);

                case ViewerProcessState.NotInstalled:
                case ViewerProcessState.FailedToStart:
                    _log.Error($"The viewer program is not available: {ensured.Message}");
                    return new LaunchResult(
                        LaunchOutcome.ViewerUnavailable, ensured.Message, request);
            }
        }

        try
        {
            // Created on the first launch and kept for later ones until Discard drops it.
            var client = _client ?? (_client = _createClient());

            if (_settings.Logon == LogonMode.Auto && !_loggedOn)
            {
                client.Logon(string.Empty, string.Empty);
                // Set only after Logon returns, so a logon that throws is discarded with the
                // client and tried again on the next launch.
                _loggedOn = true;
            }

            client.Show();
            client.OpenStudy(request.AccessionList, _settings.AcquisitionLocation);

            _log.Info($"Opened {request.AccessionList}");
            return new LaunchResult(
                LaunchOutcome.Opened,
                Messages.Get("launch_opened", request.AccessionList),
                request);
        }
        catch (ViewerUnavailableException ex)
        {
            // Caught ahead of the general handler so an unreachable viewer reports
            // ViewerUnavailable, not ViewerError.
            Discard();
            _log.Error("The viewer is not available", ex);
            return new LaunchResult(LaunchOutcome.ViewerUnavailable, ex.Message, request);
        }
        catch (Exception ex)
        {
            // The session may be broken; the next launch starts a fresh one.
            Discard();
            _log.Error($"The viewer failed while opening {request.AccessionList}", ex);
            return new LaunchResult(
                LaunchOutcome.ViewerError, Messages.Get("launch_rejected", ex.Message), request);
        }
    }

    private void Discard()
    {
        try
        {
            // A failing Dispose must not stop the reset below.
            _client?.Dispose();
        }
        catch
        {
            // Being discarded is enough.
        }

        _client = null;
        // Cleared with the client so that a new session is logged on again when Logon is Auto.
        _loggedOn = false;
    }

    public void Dispose() => Discard();
}
