using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QuaroNex.ViewerCompanion;

/// <summary>
/// COM automation of the InteleViewer server interface (registered as InteleViewerServer.InteleViewerControl).
/// We use late binding here because the upstream COM API is ODL-ish and the call surface is tiny
/// compared to the risk of generating interop.
/// </summary>
internal sealed class InteleViewerComAutomation : IInteleViewerAutomation, IDisposable
{
    public const string ProgId = "InteleViewerServer.InteleViewerControl";
    public const string ProcessName = "InteleViewer";

    private dynamic? _com;

    /// <summary>
    /// Every failure to create the COM object ends as ViewerUnavailableException: an unregistered
    /// ProgID, a null instance, or an activation exception, which is kept as the inner one.
    /// </summary>
    public InteleViewerComAutomation()
    {
        var type = Type.GetTypeFromProgID(ProgId)
                   ?? throw new ViewerUnavailableException(Messages.Get("iv_com_not_installed"));

        try
        {
            _com = Activator.CreateInstance(type)
                   ?? throw new ViewerUnavailableException(Messages.Get("iv_com_not_installed"));
        }
        catch (Exception ex) when (ex is not ViewerUnavailableException)
        {
            throw new ViewerUnavailableException(Messages.Get("iv_com_not_installed"), ex);
        }
    }

    public static bool IsRegistered => Type.GetTypeFromProgID(ProgId) is not null;

    public static bool ProcessIsRunning()
    {
        var processes = Process.GetProcessesByName(ProcessName);
        try
        {
            using var current = Process.GetCurrentProcess();
            // Only a viewer in this process's own session counts, not one run by another user on
            // the same machine.
            return processes.Any(process => process.SessionId == current.SessionId);
        }
        finally
        {
            // Each Process holds a handle, so all are disposed, matched or not.
            foreach (var process in processes)
                process.Dispose();
        }
    }

    private dynamic Com => _com ?? throw new ObjectDisposedException(nameof(InteleViewerComAutomation));

    #region IInteleViewerAutomation

    public bool IsRunning()
    {
        try
        {
            // A missing member and disposal still propagate; any other failure is answered from
            // the process list.
            return Com.isRunning();
        }
        catch (Exception ex) when (ex is not (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or ObjectDisposedException))
        {
            // The RCW itself no longer answers: fall back to process name so the monitor
            // keeps reacting after the viewer was closed and the COM object is stale.
            return ProcessIsRunning();
        }
    }

    public bool TrySetWaitForLaunch(bool wait)
    {
        try
        {
            Com.waitForLaunch = wait;
            return true;
        }
        catch (Exception ex) when (ex is not ObjectDisposedException)
        {
            return false;
        }
    }

    public void SetBaseUrl(string baseUrl) => Com.baseUrl = baseUrl;

    public void SetUsername(string username) => Com.username = username;

    public void SetSessionId(string sessionId) => Com.sessionId = sessionId;

    public void Launch() => Com.launch();

    public void LoadOrder(string accession, string patientId) => Com.loadOrder(accession, patientId);

    public void LoadOrderByAccessionNum(string accession) => Com.loadOrderByAccessionNum(accession);

    public void Show(bool maximized) => Com.show(maximized);

    public (int Major, int Minor) GetInterfaceVersion()
    {
        // API version query.
        int major = Com.interfaceVersion;

        int minor;
        try
        {
            minor = Com.getInterfaceMinorVersion();
        }
        catch (Exception ex) when (ex is not ObjectDisposedException)
        {
            // -1 means the minor version could not be read; a failing major version read still
            // throws.
            minor = -1;
        }

        return (major, minor);
    }

    public void Dispose()
    {
        // Cleared before release, so a second Dispose does nothing and later calls throw
        // ObjectDisposedException.
        var com = _com;
        _com = null;
        if (com is not null && Marshal.IsComObject(com))
            Marshal.FinalReleaseComObject(com);
    }

    #endregion
}
