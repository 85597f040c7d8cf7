/*
 * Drives StudyRouter with launch links and checks, through recording fakes, which viewer each link
 * reaches and what outcome it gets. The router is built with a launcher factory that picks a
 * launcher from the viewer kind and, for InteleViewer, the pairing's launch mode, so routing,
 * launcher reuse and refusals run as in the app. Each test calls Launch, then compares the
 * outcome, message and the calls the fakes recorded. xUnit builds a fresh instance per test, so
 * fakes and router state never carry over, and Dispose releases the router before the STA thread.
 */
namespace QuaroNex.ViewerCompanion.Tests;

public sealed class StudyRouterTests : IDisposable
{
    /// <summary>
    /// Fakes recording calls; the factory closures hand these same instances to every launcher they
    /// build, so a test can read the calls afterwards.
    /// </summary>
    private readonly FakeViewerClient _voyager = new();
    private readonly FakeViewerProcess _voyagerProcess = new();
    private readonly FakeUrlOpener _browser = new();
    private readonly FakeAutomation _inteleViewer = new();
    private readonly StaComThread _sta = new();
    private readonly StudyRouter _router;

    public StudyRouterTests()
    {
        // ROOM1 shows up as the last argument of every Voyager OpenStudy call. Pairing "web" sets
        // no launch mode, so it takes the default and reaches InteleBrowser; "com" launches over
        // COM with a default user name of "reader".
        var settings = new CompanionSettings
        {
            AcquisitionLocation = "ROOM1",
            Pacs = new[]
            {
                new PacsPairing { Code = "web", Viewer = ViewerKind.InteleViewer, InteleBrowserUrl = "https://ib.test/" },
                new PacsPairing
                {
                    Code = "com", Viewer = ViewerKind.InteleViewer, InteleViewerLaunch = InteleViewerLaunchMode.Com,
                    InteleViewerBaseUrl = "https://iv.test", InteleViewerUsername = "reader"
                },
            },
        };

        // Joined as TrayApp joins it, with the viewers faked.
        _router = new StudyRouter(settings, (viewer, viewerSettings) =>
        {
            // Every kind other than InteleViewer falls through to the Voyager launcher.
            if (viewer == ViewerKind.InteleViewer)
            {
                // Only the COM launcher is given the STA thread, and it gets the automation
                // through a lambda.
                if (viewerSettings.InteleViewerLaunch == InteleViewerLaunchMode.Com)
                    return new InteleViewerComLauncher(() => _inteleViewer, _sta, viewerSettings);

                return new InteleViewerLauncher(viewerSettings, _browser);
            }

            return new ViewerLauncher(() => _voyager, viewerSettings, null, _voyagerProcess);
        });
    }

    public void Dispose()
    {
        // The router goes first because it owns the launchers built with _sta, so they are
        // released while that thread still runs.
        _router.Dispose();
        _sta.Dispose();
    }

    /// <summary>
    /// Prepends the scheme and action, then blocks on the task so each test reads as plain
    /// sequential steps.
    /// </summary>
    private LaunchResult Launch(string query) => _router.LaunchAsync("quaronex-viewer://open?" + query).GetAwaiter().GetResult();

    [Fact]
    public void A_link_without_a_viewer_opens_in_Voyager_which_is_logged_on_to_once()
    {
        // The first link names no viewer and goes to Voyager; the second names a PACS with no
        // pairing and still opens, since Voyager is not bound to one.
        Assert.Equal(LaunchOutcome.Opened, Launch("accession=A1&prior=P1").Outcome);
        Assert.Equal(LaunchOutcome.Opened, Launch("accession=A2&viewer=voyager&pacs=other").Outcome);

        // One Logon serves both links, a Show precedes each OpenStudy, and the priors follow the
        // accession as a comma list: accession=A1&prior=P1 becomes "A1,P1".
        Assert.Equal(new[] { "Logon", "Show", "OpenStudy A1,P1 ROOM1", "Show", "OpenStudy A2 ROOM1" }, _voyager.Calls);
        // Both launches reused the same Voyager launcher.
        Assert.Equal(1, _router.LauncherCount);
    }

    [Fact]
    public void A_web_pairing_opens_InteleBrowser_in_the_browser()
    {
        var result = Launch("accession=A2&patient=PAT1&viewer=inteleviewer&pacs=web");

        Assert.Equal(LaunchOutcome.Opened, result.Outcome);
        // The pairing's base URL is joined to the ViewPatientImages path, with the patient, the
        // accession and a fixed client ID as query values.
        Assert.Equal("https://ib.test/InteleBrowser/ViewPatientImages?patientId=PAT1&accessionNumber=A2&clientId=QuaroNex-ViewerCompanion",
                     Assert.Single(_browser.Opened).AbsoluteUri);
    }

    [Fact]
    public void A_COM_pairing_hands_the_session_to_InteleViewer_on_the_STA()
    {
        var result = Launch("accession=A3&viewer=inteleviewer&pacs=com&user=bob&session=abcdef01");

        Assert.Equal(LaunchOutcome.Opened, result.Outcome);
        // The link's user "bob" replaces the pairing's "reader". Base URL, user and session are
        // set before IsRunning is read, and the study is loaded only after Launch.
        Assert.Equal(new[]
        {
            "BaseUrl https://iv.test", "Username bob", "Session abcdef01", "IsRunning", "WaitForLaunch", "Launch",
            "LoadOrderByAccessionNum A3", "Show",
        }, _inteleViewer.Calls);
    }

    [Fact]
    public void InteleViewer_over_COM_is_launched_only_when_its_server_says_it_is_not_running()
    {
        // No COM here: the program's automation is made without its constructor and given the server.
        var server = new FakeInteleViewerServer();
        // Skipping the constructor avoids creating a real COM object; the private _com field is
        // then set by reflection to the fake server.
        var automation = (InteleViewerComAutomation)System.Runtime.Serialization.FormatterServices
            .GetUninitializedObject(typeof(InteleViewerComAutomation));
        typeof(InteleViewerComAutomation).GetField("_com", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(automation, server);
        // Plain settings suffice, since the automation is supplied directly and not built from
        // them.
        using var launcher = new InteleViewerComLauncher(() => automation, _sta, new CompanionSettings());

        launcher.LaunchAsync("quaronex-viewer://open?accession=A7").GetAwaiter().GetResult();
        // The first launch ran while the server reported not running, so "launch" was recorded;
        // the second must skip it.
        server.Running = true;
        launcher.LaunchAsync("quaronex-viewer://open?accession=A8").GetAwaiter().GetResult();

        Assert.Equal(new[] { "launch", "loadOrderByAccessionNum A7", "show", "loadOrderByAccessionNum A8", "show" }, server.Calls);
    }

    [Fact]
    public void Refusals_reach_no_viewer()
    {
        // Pairing "web" is set up for InteleViewer, so a Voyager request for it is refused.
        var otherViewer = Launch("accession=A4&viewer=voyager&pacs=web");
        // The InteleBrowser URL needs a patient ID, and this link has none.
        var noPatient = Launch("accession=A5&viewer=inteleviewer&pacs=web");
        var unpaired = Launch("accession=A6&patient=PAT1&viewer=inteleviewer&pacs=south");

        Assert.Equal(LaunchOutcome.ViewerUnavailable, otherViewer.Outcome);
        Assert.Equal("This computer has PACS web set up for InteleViewer, not Voyager.", otherViewer.Message);
        Assert.Equal(LaunchOutcome.InvalidRequest, noPatient.Outcome);
        Assert.Equal("InteleViewer needs the patient ID, and the launch URL has none.", noPatient.Message);
        Assert.Equal(LaunchOutcome.ViewerUnavailable, unpaired.Outcome);
        Assert.StartsWith("InteleViewer is not set up for PACS south on this computer.", unpaired.Message);
        // None of the refusals reached a fake viewer.
        Assert.Empty(_voyager.Calls);
        Assert.Empty(_browser.Opened);
    }

    [Fact]
    public void Voyager_stopped_on_its_licence_is_not_sent_the_study()
    {
        // The process check runs before logon; its message is passed through unchanged as the
        // result message.
        _voyagerProcess.Result = new ViewerProcessResult(ViewerProcessState.NotLicensed, "dongle");

        var result = Launch("accession=A1");

        Assert.Equal(LaunchOutcome.ViewerNotLicensed, result.Outcome);
        Assert.Equal("dongle", result.Message);
        Assert.Empty(_voyager.Calls);
    }

    [Fact]
    public void A_Voyager_failure_discards_the_session_so_the_next_launch_logs_on_again()
    {
        // OpenStudy throws, so the fake does not record that call; the launcher disposes the
        // session, and the next link logs on again.
        _voyager.FailOpen = new InvalidOperationException("busy");
        var failed = Launch("accession=A1");
        _voyager.FailOpen = null;
        Launch("accession=A2");

        Assert.Equal(LaunchOutcome.ViewerError, failed.Outcome);
        Assert.Equal("The viewer did not accept the request: busy", failed.Message);
        Assert.Equal(new[] { "Logon", "Show", "Dispose", "Logon", "Show", "OpenStudy A2 ROOM1" }, _voyager.Calls);
    }

    [Fact]
    public void InteleViewer_that_wants_a_session_is_reported_and_released()
    {
        // This HRESULT is the one the launcher maps to a missing-session message, and the
        // automation must still be disposed last.
        _inteleViewer.FailLoad = new System.Runtime.InteropServices.COMException("refused", InteleViewerComLauncher.MissingSessionHResult);

        var result = Launch("accession=A3&viewer=inteleviewer&pacs=com");

        Assert.Equal(LaunchOutcome.ViewerError, result.Outcome);
        Assert.StartsWith("InteleViewer would not open the study without an IntelePACS session.", result.Message);
        Assert.Equal("Dispose", _inteleViewer.Calls.Last());
    }
}
