namespace QuaroNex.ViewerCompanion;

/// <summary>
/// How one request is launched: the viewer, the InteleBrowser address, the PACS it names, and
/// for InteleViewer the launch mode, base URL and user name the launcher is set up with.
/// </summary>
public sealed record LauncherChoice(
    ViewerKind Viewer,
    string InteleBrowserUrl,
    string? PacsCode,
    InteleViewerLaunchMode InteleViewerLaunch = InteleViewerLaunchMode.Web,
    string InteleViewerBaseUrl = "",
    string InteleViewerUsername = "");

/// <summary>The chosen launch, or the reason the request cannot be launched.</summary>
public readonly record struct LauncherSelection(LauncherChoice? Choice, string? Error)
{
    /// <summary>
    /// Chosen and Refused each set exactly one of Choice and Error.
    /// </summary>
    public bool IsChosen => Choice != null;
}

public static class LauncherSelector
{
    /// <summary>How one study is launched. A request that names no viewer is decided by the
    /// top-level viewer. Otherwise the PACS pairing it names decides, and must be for the same
    /// viewer; a PACS with no pairing goes to Voyager when the request names Voyager, and to the
    /// top-level InteleViewer settings when those can launch anything.</summary>
    public static LauncherSelection Select(CompanionSettings settings, ViewerLaunchRequest request)
    {
        // A request with no viewer never consults the PACS pairings, even when it names a PACS
        // code.
        if (request.Viewer is not { } requestViewer) return new(Default(settings), null);

        if (settings.FindPacs(request.PacsCode) is { } pairing)
        {
            // A pairing for another viewer is refused, not redirected to that viewer.
            if (pairing.Viewer != requestViewer)
                return Refused(Messages.Get("pacs_other_viewer", pairing.Code, pairing.Viewer, requestViewer));
            // Voyager needs no address, so a matching Voyager pairing is always chosen.
            if (requestViewer == ViewerKind.Voyager)
                return Chosen(new LauncherChoice(ViewerKind.Voyager, "", pairing.Code));
            if (!Usable(pairing.InteleViewerLaunch, pairing.InteleBrowserUrl))
                return Refused(Messages.Get("iv_not_configured_for_pacs", pairing.Code));

            // The pairing's launch mode is what opens it; a base URL the pairing leaves empty falls
            // back to the top-level one.
            return Chosen(new LauncherChoice(ViewerKind.InteleViewer, pairing.InteleBrowserUrl, pairing.Code,
                pairing.InteleViewerLaunch, pairing.InteleViewerBaseUrl.Length > 0
                    ? pairing.InteleViewerBaseUrl : settings.InteleViewerBaseUrl, pairing.InteleViewerUsername));
        }

        // An unpaired Voyager request is chosen without looking at the top-level viewer.
        if (requestViewer == ViewerKind.Voyager)
            return Chosen(new LauncherChoice(ViewerKind.Voyager, "", request.PacsCode));
        // An unpaired InteleViewer request is launched only when the top-level viewer is
        // InteleViewer. Otherwise it is refused, even if the InteleViewer settings are filled in.
        if (settings.Viewer == ViewerKind.InteleViewer && Usable(settings.InteleViewerLaunch, settings.InteleBrowserUrl))
            return Chosen(TopLevelInteleViewer(settings, request.PacsCode));
        return Refused(request.PacsCode == null
            ? Messages.Get("iv_not_configured")
            : Messages.Get("iv_not_configured_for_pacs", request.PacsCode));
    }

    /// <summary>How a string that is not a study request is opened. There is no request to
    /// name a PACS, so the top-level viewer decides.</summary>
    public static LauncherChoice Default(CompanionSettings settings) =>
        settings.Viewer == ViewerKind.InteleViewer
            ? TopLevelInteleViewer(settings, null)
            : new LauncherChoice(ViewerKind.Voyager, "", null);

    /// <summary>InteleViewer with the top-level settings, for the given PACS code if any.</summary>
    private static LauncherChoice TopLevelInteleViewer(CompanionSettings settings, string? code) =>
        new(ViewerKind.InteleViewer, settings.InteleBrowserUrl, code, settings.InteleViewerLaunch,
            settings.InteleViewerBaseUrl, settings.InteleViewerUsername);

    /// <summary>COM needs no InteleBrowser address; the web mode does.</summary>
    private static bool Usable(InteleViewerLaunchMode mode, string inteleBrowserUrl) =>
        mode == InteleViewerLaunchMode.Com || inteleBrowserUrl.Length > 0;

    private static LauncherSelection Chosen(LauncherChoice choice) => new(choice, null);

    private static LauncherSelection Refused(string reason) => new(null, reason);
}
