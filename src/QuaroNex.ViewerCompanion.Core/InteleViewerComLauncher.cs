namespace QuaroNex.ViewerCompanion;

/// <summary>
/// Opens a study in InteleViewer through its COM automation server, InteleViewerHelper.
///
/// The helper is created on first use inside the injected STA and reused for later launches.
/// When the link carries an IntelePACS session, the helper is pointed at the configured address
/// with SetBaseUrl, given the link's user name, and handed the session with SetSessionId. A link
/// that carries a session while no address is configured is refused. Without a session, a newly
/// created helper takes the configured address and user name, if any.
///
/// A viewer that is not running is launched first, waiting for its window where the helper
/// supports that. The study is then ordered, by accession and patient where the patient is known,
/// and the viewer is shown. A helper that will not open a viewer without a session (0x80042003)
/// is reported as such. Any failure discards the helper, so the next launch creates a new one.
/// </summary>
public sealed class InteleViewerComLauncher : IStudyLauncher
{
    /// <summary>The HRESULT the helper returns when it will not open the viewer without an
    /// IntelePACS session.</summary>
    public const int MissingSessionHResult = unchecked((int)0x80042003);

    private readonly Func<IInteleViewerAutomation> _create;
    private readonly IStaRunner _sta;
    private readonly CompanionSettings _settings;
    private readonly ILaunchLog _log;

    /// <summary>The helper, created on first use and kept until a launch fails or the launcher
    /// is disposed.</summary>
    private IInteleViewerAutomation? _automation;

    public InteleViewerComLauncher(Func<IInteleViewerAutomation> create, IStaRunner sta,
        CompanionSettings settings, ILaunchLog? log = null)
    {
        _create = create;
        _sta = sta;
        _settings = settings;
        _log = log ?? NullLaunchLog.Instance;
    }

    /// <summary>
    /// Parsing and the session check run on the caller's thread, and a refusal returns a completed
    /// task. Only the COM work is sent to the STA.
    /// </summary>
    public Task<LaunchResult> LaunchAsync(string rawUrl)
    {
        var parsed = ViewerUrl.Parse(rawUrl);
        if (!parsed.IsValid)
        {
            var url = ViewerUrl.ForLog(rawUrl, 200);
            _log.Error($"Refused a launch: {parsed.Error} [{url}]");
            return Task.FromResult(new LaunchResult(LaunchOutcome.InvalidRequest, parsed.Error, null));
        }

        var request = parsed.Request!;

        // A link that carries a session needs the address of the PACS the session belongs to;
        // without one the helper would take the session to its own default server.
        if (request.PacsSession != null && _settings.InteleViewerBaseUrl.Length == 0)
        {
            var code = request.PacsCode;
            var reason = code != null
                ? Messages.Get("iv_session_no_base_url", code)
                : Messages.Get("iv_session_no_base_url_default");
            _log.Error($"Refused a launch of {request.Accession}: {reason}");
            return Task.FromResult(new LaunchResult(LaunchOutcome.ViewerUnavailable, reason, request));
        }

        // Open runs on the STA, where the helper is created, used and released.
        return _sta.RunAsync(() => Open(request));
    }

    private LaunchResult Open(ViewerLaunchRequest request)
    {
        IInteleViewerAutomation automation;
        var created = false;
        try
        {
            // created is true only for the launch that made the helper. The configured options are
            // therefore applied once per helper, not on every reuse.
            if (_automation == null) { _automation = _create(); created = true; }
            automation = _automation;
        }
        catch (ViewerUnavailableException error)
        {
            _log.Error($"InteleViewer's automation server is not available; {request.Accession} was not sent", error);
            return new LaunchResult(LaunchOutcome.ViewerUnavailable, Messages.Get("iv_com_not_installed"), request);
        }
        catch (Exception error)
        {
            // Anything else a creator throws, or that its object construction surfaces, is still a
            // failure to reach the viewer and not a reason to close the dialog as though the study
            // had opened.
            _log.Error($"InteleViewer's automation server could not be created; {request.Accession} was not sent", error);
            return new LaunchResult(LaunchOutcome.ViewerUnavailable, Messages.Get("iv_com_not_installed"), request);
        }

        // With a session, the address, user name and session are sent on every launch, whether the
        // helper is new or reused.
        var hasSession = request.PacsSession != null;
        if (hasSession)
        {
            // TrySetSession has already discarded the helper and logged the failure.
            if (!TrySetSession(automation, request)) return Failed(request);
        }
        else if (created)
        {
            // Without a session, a helper created here is pointed at the configured address and
            // user name, if any.
            ApplyConfiguredOptions(automation);
        }

        try
        {
            // If IsRunning itself throws, the catches below discard the helper like any other
            // failure.
            if (!automation.IsRunning())
            {
                // Waiting makes Launch return once the viewer window is up, so the order below is
                // not sent to a viewer that is still starting. A helper without the option says so,
                // and the viewer is launched anyway.
                if (!automation.TrySetWaitForLaunch(true))
                {
                    _log.Info("InteleViewer's automation server has no waitForLaunch; launching without it");
                }
                _log.Info("InteleViewer is not running; starting it");
                automation.Launch();
            }

            string order;
            // Without a patient, the order goes by accession alone.
            if (request.PatientId != null) { automation.LoadOrder(request.Accession, request.PatientId); order = "loadOrder"; }
            else { automation.LoadOrderByAccessionNum(request.Accession); order = "loadOrderByAccessionNum"; }

            automation.Show(false);

            var extra = request.Priors.Count > 0
                ? $" ({request.Priors.Count} prior(s) not sent; InteleViewer loads priors itself)" : "";
            var carrying = hasSession ? " with an IntelePACS session" : "";
            _log.Info($"Opened {request.Accession} in InteleViewer through COM ({order}){carrying}{extra}");
            return new LaunchResult(LaunchOutcome.Opened,
                Messages.Get("launch_opened", request.Accession), request);
        }
        catch (Exception error) when (!hasSession && HasHResult(error, MissingSessionHResult))
        {
            // The helper refuses to open the viewer without a session, and the link carried none.
            Discard();
            _log.Error($"InteleViewer would not open {request.Accession} without an IntelePACS session (0x80042003); the link carried none", error);
            return new LaunchResult(LaunchOutcome.ViewerError, Messages.Get("iv_com_needs_session"), request);
        }
        catch (Exception error)
        {
            Discard();
            _log.Error($"InteleViewer failed while opening {request.Accession}" + (hasSession ? " with an IntelePACS session" : ""), error);
            return Failed(request);
        }
    }

    /// <summary>
    /// Builds the result only. The caller has already discarded the helper and written the log.
    /// </summary>
    private static LaunchResult Failed(ViewerLaunchRequest request) =>
        new(LaunchOutcome.ViewerError, Messages.Get("iv_com_could_not_open", request.Accession), request);

    /// <summary>Points the helper at the configured address, the link's user name and its
    /// session. A failure discards the helper and the study is not sent.</summary>
    private bool TrySetSession(IInteleViewerAutomation automation, ViewerLaunchRequest request)
    {
        try
        {
            // If any of the three calls fails, the helper's state is unknown, so it is discarded.
            // All three are sent again on the next launch that has a session.
            automation.SetBaseUrl(_settings.InteleViewerBaseUrl);
            automation.SetUsername(request.PacsUser);
            automation.SetSessionId(request.PacsSession!);
            return true;
        }
        catch (Exception error)
        {
            // Discarded, so a helper left half pointed at the server is not reused.
            Discard();
            _log.Error($"InteleViewer did not take the IntelePACS address, user name and session; " +
                       $"{request.Accession} was not sent", error);
            return false;
        }
    }

    private void ApplyConfiguredOptions(IInteleViewerAutomation automation)
    {
        // Each option is tried on its own. A failure is logged, the helper keeps its own value,
        // and the launch goes on.
        if (_settings.InteleViewerBaseUrl.Length > 0)
        {
            try { automation.SetBaseUrl(_settings.InteleViewerBaseUrl); }
            catch (Exception error) { _log.Error($"InteleViewer did not take the base URL {_settings.InteleViewerBaseUrl}; using its own", error); }
        }
        if (_settings.InteleViewerUsername.Length > 0)
        {
            try { automation.SetUsername(_settings.InteleViewerUsername); }
            catch (Exception error)
            {
                // The user name is not written to the log. Only the base URL is.
                _log.Error("InteleViewer did not take the configured user name; using its own", error);
            }
        }
    }

    /// <summary>True if the exception, or anything it wraps, carries the given HRESULT. COM wraps
    /// a failure the caller did not expect, so the refusal is not at the top of the chain.</summary>
    private static bool HasHResult(Exception ex, int hresult)
    {
        // Only the InnerException chain is walked. The other inner exceptions of an
        // AggregateException are not checked.
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e.HResult == hresult) return true;
        return false;
    }

    /// <summary>Releases the helper and forgets it, so it is not reused and is not released a
    /// second time on shutdown.</summary>
    private bool Discard()
    {
        // A failure to release is ignored. The reference is cleared anyway, so the next launch
        // creates a new helper.
        try { _automation?.Dispose(); } catch (Exception) { }
        _automation = null;
        // Always true. It gives RunAsync a result to carry.
        return true;
    }

    /// <summary>Runs inside the STA: releasing a COM object belongs to the thread that created
    /// it, the same as using it. Waited on, so the helper is released before the thread ends.</summary>
    public void Dispose()
    {
        // With no helper, nothing needs releasing and the STA is not asked.
        if (_automation == null) return;
        // The wait is at most 5 seconds. If it runs out, Wait returns false and nothing is logged.
        // Exceptions of any type not listed below propagate.
        try { _sta.RunAsync(Discard).Wait(TimeSpan.FromSeconds(5)); }
        catch (Exception error) when (error is AggregateException or ObjectDisposedException or InvalidOperationException)
        { _log.Error("InteleViewer's automation server did not close cleanly", error); }
    }
}
