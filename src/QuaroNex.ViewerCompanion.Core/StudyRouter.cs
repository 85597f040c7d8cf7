namespace QuaroNex.ViewerCompanion;

/// <summary>
/// Routes a launch to the launcher for the study it names, keeping one launcher per distinct
/// way of launching: one for Voyager, one per InteleViewer web address, and one per COM base URL
/// and user name. All are disposed together.
/// </summary>
public sealed class StudyRouter : IStudyLauncher
{
    private readonly CompanionSettings _settings;
    private readonly LauncherFactory _create;
    private readonly ILaunchLog _log;
    /// <summary>
    /// The string part of the key is "" for Voyager, the base URL plus "\n" plus the user name for
    /// COM, and the InteleBrowser address for the web mode.
    /// </summary>
    private readonly Dictionary<(ViewerKind, InteleViewerLaunchMode, string), IStudyLauncher> _launchers = new();

    public delegate IStudyLauncher LauncherFactory(ViewerKind viewer, CompanionSettings settings);

    /// <summary>How many launchers are cached. Visible so the per-key caching is testable.</summary>
    public int LauncherCount => _launchers.Count;

    public StudyRouter(CompanionSettings settings, LauncherFactory create, ILaunchLog? log = null)
    {
        _settings = settings;
        _create = create;
        _log = log ?? NullLaunchLog.Instance;
    }

    public Task<LaunchResult> LaunchAsync(string rawUrl)
    {
        var parsed = ViewerUrl.Parse(rawUrl);
        // The default launcher parses the link again and returns InvalidRequest with the parse
        // error.
        if (!parsed.IsValid)
            // No PACS to consult, and nothing to select on; the viewer named at the top level
            // decides, and its launcher reports the refusal.
            return LauncherFor(LauncherSelector.Default(_settings)).LaunchAsync(rawUrl);

        var request = parsed.Request!;
        // The request's viewer and PACS decide the launcher; a request that cannot be launched
        // is refused with the reason.
        var selection = LauncherSelector.Select(_settings, request);
        // Every refusal here is reported as ViewerUnavailable, including a pairing for a different
        // viewer.
        if (!selection.IsChosen)
        {
            _log.Error($"Refused a launch of {request.Accession}: {selection.Error}");
            return Task.FromResult(new LaunchResult(LaunchOutcome.ViewerUnavailable, selection.Error!, request));
        }
        // The chosen launcher parses rawUrl again itself. The selection only decides which
        // launcher gets it.
        return LauncherFor(selection.Choice!).LaunchAsync(rawUrl);
    }

    private IStudyLauncher LauncherFor(LauncherChoice choice)
    {
        // The key decides which launches share a launcher. COM is keyed by the base URL and user
        // name the helper is pointed at, the web mode by its InteleBrowser address.
        (ViewerKind, InteleViewerLaunchMode, string) key;
        CompanionSettings settings;
        if (choice.Viewer == ViewerKind.Voyager)
        {
            key = (ViewerKind.Voyager, InteleViewerLaunchMode.Web, "");
            // The InteleViewer values do not matter to Voyager, so every Voyager launch shares
            // this one launcher.
            settings = _settings with { Viewer = ViewerKind.Voyager, InteleBrowserUrl = "" };
        }
        else if (choice.InteleViewerLaunch == InteleViewerLaunchMode.Com)
        {
            // The separator keeps different pairs apart. For example, "ab" with user "c" gives
            // "ab\nc", and "a" with user "bc" gives "a\nbc".
            key = (ViewerKind.InteleViewer, InteleViewerLaunchMode.Com,
                choice.InteleViewerBaseUrl + "\n" + choice.InteleViewerUsername);
            // The launcher's settings carry only the values in its key, so launches that share a
            // launcher also share the same settings.
            settings = _settings with
            {
                Viewer = ViewerKind.InteleViewer,
                InteleBrowserUrl = "",
                InteleViewerLaunch = InteleViewerLaunchMode.Com,
                InteleViewerBaseUrl = choice.InteleViewerBaseUrl,
                InteleViewerUsername = choice.InteleViewerUsername,
            };
        }
        else
        {
            key = (ViewerKind.InteleViewer, InteleViewerLaunchMode.Web, choice.InteleBrowserUrl);
            // The COM values are blanked so that web launches with the same address but different
            // COM settings match the one launcher keyed by that address.
            settings = _settings with
            {
                Viewer = ViewerKind.InteleViewer,
                InteleBrowserUrl = choice.InteleBrowserUrl,
                InteleViewerLaunch = InteleViewerLaunchMode.Web,
                InteleViewerBaseUrl = "",
                InteleViewerUsername = "",
            };
        }

        // Each launcher is created once per key and kept until Dispose.
        if (!_launchers.TryGetValue(key, out var launcher))
        {
            launcher = _create(choice.Viewer, settings);
            _launchers[key] = launcher;
        }
        return launcher;
    }

    public void Dispose()
    {
        // A launcher that throws does not stop the others from being disposed. Clearing afterwards
        // makes a second Dispose do nothing.
        foreach (var launcher in _launchers.Values)
        {
            try { launcher.Dispose(); }
            catch (Exception error) { _log.Error("A launcher did not close cleanly", error); }
        }
        _launchers.Clear();
    }
}
