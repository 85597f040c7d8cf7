/*
 * Test doubles for the interfaces the companion works through: the viewer client and process, the
 * browser opener, the automation server, the companion's own processes, and the update server,
 * played through HttpClient's handler. Most of them keep an ordered list of the calls they get,
 * and tests compare that list. Some can be set to throw from one call so that failure paths can be
 * tested.
 */
namespace QuaroNex.ViewerCompanion.Tests;

// Stand-ins for the viewers, which cannot be had here. Each records what it was asked to do.

internal sealed class FakeViewerClient : IViewerClient
{
    public List<string> Calls { get; } = new();
    /// <summary>
    /// When set, OpenStudy throws this before it records anything, so a failed open leaves no
    /// OpenStudy entry.
    /// </summary>
    public Exception? FailOpen { get; set; }

    public float GetVersion() => 1f;
    public void Logon(string userName, string password) => Calls.Add("Logon");
    public void Show() => Calls.Add("Show");

    public void OpenStudy(string accessionList, string location)
    {
        if (FailOpen != null) throw FailOpen;
        Calls.Add($"OpenStudy {accessionList} {location}");
    }

    public void Dispose() => Calls.Add("Dispose");
}

internal sealed class FakeViewerProcess : IViewerProcess
{
    public ViewerProcessResult Result { get; set; } = ViewerProcessResult.Running;
    public ViewerProcessResult EnsureRunning(TimeSpan timeout) => Result;
}

internal sealed class FakeUrlOpener : IUrlOpener
{
    public List<Uri> Opened { get; } = new();
    public void Open(Uri address) => Opened.Add(address);
}

internal sealed class FakeAutomation : IInteleViewerAutomation
{
    public List<string> Calls { get; } = new();
    public Exception? FailLoad { get; set; }

    /// <summary>
    /// Each call notes whether it ran on a single-threaded apartment, so a test can see which
    /// thread the automation calls were made on.
    /// </summary>
    private void Record(string call) =>
        Calls.Add(call + (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA ? "" : " (not on an STA)"));

    /// <summary>
    /// IsRunning always answers false, so callers take their path for a viewer that is not yet
    /// running.
    /// </summary>
    public bool IsRunning() { Record("IsRunning"); return false; }
    public bool TrySetWaitForLaunch(bool wait) { Record("WaitForLaunch"); return true; }
    public void SetBaseUrl(string baseUrl) => Record("BaseUrl " + baseUrl);
    public void SetUsername(string username) => Record("Username " + username);
    public void SetSessionId(string sessionId) => Record("Session " + sessionId);
    public void Launch() => Record("Launch");
    public void LoadOrder(string accession, string patientId) => Record($"LoadOrder {accession} {patientId}");

    public void LoadOrderByAccessionNum(string accession)
    {
        if (FailLoad != null) throw FailLoad;
        Record("LoadOrderByAccessionNum " + accession);
    }

    public void Show(bool maximized) => Record("Show");
    /// <summary>
    /// Dispose is recorded without the apartment note.
    /// </summary>
    public void Dispose() => Calls.Add("Dispose");
}

/// <summary>InteleViewer's COM server object, as InteleViewerComAutomation calls it late-bound.
/// Public, so that those calls can bind to it.</summary>
public sealed class FakeInteleViewerServer
{
    public List<string> Calls { get; } = new();
    public bool Running { get; set; }

    /// <summary>
    /// The lower-case names are the members the late-bound calls ask for by name. isRunning answers
    /// whatever Running is set to.
    /// </summary>
    public bool isRunning() => Running;
    public void launch() => Calls.Add("launch");
    public void loadOrderByAccessionNum(string accession) => Calls.Add("loadOrderByAccessionNum " + accession);
    public void show(bool maximized) => Calls.Add("show");
}

/// <summary>The companion's own processes, recorded rather than started.</summary>
internal sealed class RecordingProcesses : ICompanionProcesses
{
    public List<string> Calls { get; } = new();
    public Exception? FailStart { get; set; }

    public bool AskToQuit() { Calls.Add("AskToQuit"); return true; }
    public bool WaitForExit(string exePath, TimeSpan timeout) { Calls.Add("WaitForExit"); return true; }
    public void Kill(string exePath) => Calls.Add("Kill");
    /// <summary>
    /// The call gets " (no program)" when nothing is at the path, which shows whether the program
    /// had been copied before its self-test.
    /// </summary>
    public bool RunSelfTest(string exePath) { Calls.Add("RunSelfTest" + (File.Exists(exePath) ? "" : " (no program)")); return true; }

    public void StartTray(string exePath)
    {
        if (FailStart != null) throw FailStart;
        Calls.Add("StartTray");
    }
}

/// <summary>The update server, played by the HttpClient's handler: the check answers with the
/// offer (204 without one), and the file is served at its address.</summary>
internal sealed class FakeUpdateServer : HttpMessageHandler
{
    public const string FileUrl = "https://api.viewer-updates.example/files/QuaroNex.ViewerCompanion.exe";

    public string? Offer { get; set; }
    public byte[] File { get; set; } = new byte[0];
    public List<Uri> Asked { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        Asked.Add(request.RequestUri);
        // Any address that is neither a check nor FileUrl gets 404.
        var response = new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
        if (request.RequestUri.AbsolutePath.EndsWith("/check", StringComparison.Ordinal))
        {
            // A null Offer means no update and gives 204 with no body. Otherwise the answer is 200
            // with the offer as text.
            response.StatusCode = Offer == null ? System.Net.HttpStatusCode.NoContent : System.Net.HttpStatusCode.OK;
            response.Content = Offer == null ? null : new StringContent(Offer);
        }
        else if (request.RequestUri.AbsoluteUri == FileUrl)
        {
            response.StatusCode = System.Net.HttpStatusCode.OK;
            response.Content = new ByteArrayContent(File);
        }

        return Task.FromResult(response);
    }
}
