/*
 * Declares the contracts the companion uses to reach the outside world: viewer processes and the
 * tray, install files, automation and client objects for the two viewers, logging, link
 * registration, work on an STA thread, and opening web addresses. Only signatures are declared
 * here. ViewerProcessState lists the outcomes of trying to bring a viewer up, and
 * IViewerProcess.EnsureRunning reports its outcome within a caller-given timeout.
 */
namespace QuaroNex.ViewerCompanion;

public enum ViewerProcessState { Running, NotInstalled, FailedToStart, NotLicensed, NeedsSignIn }

public interface ICompanionProcesses
{
    bool AskToQuit();
    bool WaitForExit(string exePath, TimeSpan timeout);
    void Kill(string exePath);
    bool RunSelfTest(string exePath);
    void StartTray(string exePath);
}

public interface IInstallFiles
{
    void CreateDirectory(string path);
    void CopyOverwrite(string source, string target);
    void RemoveDownloadMark(string path);
    Version? VersionOf(string path);
}

public interface IInteleViewerAutomation : IDisposable
{
    bool IsRunning();

    bool TrySetWaitForLaunch(bool wait);

    void SetBaseUrl(string baseUrl);
    void SetUsername(string username);
    void SetSessionId(string sessionId);
    void Launch();
    void LoadOrder(string accession, string patientId);

    void LoadOrderByAccessionNum(string accession);
    void Show(bool maximized);
}

public interface ILaunchLog
{
    void Info(string message);
    void Error(string message, Exception? error = null);
}

public interface ILinkRegistration
{
    void Register(string exePath);
    void SetStartWithWindows(string exePath, bool enabled);
}

public interface IStaRunner
{
    /// <summary>
    /// Runs work and hands back its return value through the task, so callers can await a result
    /// computed on the runner's thread.
    /// </summary>
    Task<T> RunAsync<T>(Func<T> work);
}

public interface IUrlOpener
{
    void Open(Uri address);
}

public interface IViewerClient : IDisposable
{
    float GetVersion();

    void Logon(string userName, string password);

    void Show();

    void OpenStudy(string accessionList, string location);
}

public interface IViewerProcess
{
    ViewerProcessResult EnsureRunning(TimeSpan timeout);
}
