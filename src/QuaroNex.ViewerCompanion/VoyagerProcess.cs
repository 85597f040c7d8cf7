using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace QuaroNex.ViewerCompanion;

/// <summary>
/// Starts Voyager Workstation and waits until it is actually ready to open a study.
/// </summary>
/// <remarks>
/// A process existing is not the same as it being ready: Voyager reaches its own sign-in prompt
/// or the licence wizard some time after the window appears, and opening a study before then
/// does nothing at all while reporting success. So this watches the window only — it never types
/// into it.
/// </remarks>
internal sealed class VoyagerProcess : IViewerProcess
{
    private const string ProcessName = "VoyagerWorkstation";
    private const string ExeName = "VoyagerWorkstation.exe";

    // The uninstall key exists under both views on a 64-bit machine; matching its DisplayName is
    // the most durable way to find the install without guessing at locations.
    private const string UninstallDisplayName = "Voyager Diagnostic Workstation";

    /// <summary>
    /// Poll is how often the window is checked. Settle is how long a freshly started Voyager is
    /// watched for a sign-in box after its main window appears.
    /// </summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(2);

    private readonly CompanionSettings _settings;
    private readonly ILaunchLog _log;

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);

    public VoyagerProcess(CompanionSettings settings, ILaunchLog log)
    {
        _settings = settings;
        _log = log;
    }

    public ViewerProcessResult EnsureRunning(TimeSpan timeout)
    {
        Process[] running = Process.GetProcessesByName(ProcessName);
        // Only the first matching process is used; the others are released at once.
        Process? existing = running.FirstOrDefault();
        foreach (Process other in running.Skip(1))
            other.Dispose();

        bool startedByUs = false;
        if (existing is null)
        {
            string? exe = FindExecutable();
            if (exe is null)
                return new ViewerProcessResult(ViewerProcessState.NotInstalled, Messages.Get("vp_not_found"));

            try
            {
                existing = Process.Start(new ProcessStartInfo(exe)
                {
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                    UseShellExecute = false
                });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
            {
                _log.Error($"Could not start {exe}", ex);
                return new ViewerProcessResult(ViewerProcessState.FailedToStart, Messages.Get("vp_could_not_start_detail", ex.Message));
            }

            // Process.Start can return null without throwing.
            if (existing is null)
                return new ViewerProcessResult(ViewerProcessState.FailedToStart, Messages.Get("vp_could_not_start"));

            startedByUs = true;
            _log.Info($"Started Voyager Workstation ({exe})");
        }

        // The Process is disposed whether it was found or started here.
        using (existing)
            return WaitForWindow(existing, startedByUs, timeout);
    }

    private ViewerProcessResult WaitForWindow(Process process, bool startedByUs, TimeSpan timeout)
    {
        // The deadline bounds only the wait for a main window; the sign-in grace can add up to
        // Settle on top of it.
        DateTime deadline = DateTime.UtcNow + timeout;

        while (true)
        {
            // Process caches its main-window details; without Refresh the handle and title would
            // not change between polls.
            process.Refresh();
            // An exit while waiting is a failure, even when the viewer was already running.
            if (process.HasExited)
                return new ViewerProcessResult(ViewerProcessState.FailedToStart, Messages.Get("vp_closed_at_once"));

            string title = process.MainWindowTitle;
            // Checked before the main-window test, so a licence window is reported as such
            // whatever else is showing.
            if (ViewerWindowTitle.IndicatesLicenceProblem(title))
                return new ViewerProcessResult(ViewerProcessState.NotLicensed, Messages.Get("vp_licence", title));

            // It has to be *somebody's* main window, not a splash, and not a sign-in box.
            if (process.MainWindowHandle != IntPtr.Zero && title.Length > 0)
            {
                // Only a copy started here gets grace: it is checked about every 500 ms for 2 s,
                // roughly five looks, in case the sign-in box opens after the main window. An
                // already running copy is looked at once.
                DateTime signInGraceEnds = DateTime.UtcNow + (startedByUs ? Settle : TimeSpan.Zero);
                while (true)
                {
                    if (WaitingForSignIn(process))
                        return new ViewerProcessResult(ViewerProcessState.NeedsSignIn,
                            Messages.Get("vp_sign_in"));

                    if (DateTime.UtcNow >= signInGraceEnds) break;
                    Thread.Sleep(Poll);
                }

                return ViewerProcessResult.Running;
            }

            if (DateTime.UtcNow >= deadline)
                return new ViewerProcessResult(ViewerProcessState.FailedToStart, Messages.Get("vp_start_timeout"));

            Thread.Sleep(Poll);
        }
    }

    /// <summary>
    /// Whether Voyager is showing a sign-in box rather than its own window.
    /// </summary>
    // Looks at the titles of all of Voyager's *visible* top-level windows, not only the process's
    // main window title.
    private bool WaitingForSignIn(Process process)
    {
        // With automatic logon a sign-in box is never reported.
        if (_settings.Logon == LogonMode.Auto) return false;

        foreach (string title in VisibleWindowTitles(process.Id))
        {
            if (ViewerWindowTitle.IndicatesSignIn(title))
            {
                _log.Info($"Voyager is showing \"{title}\"");
                return true;
            }
        }

        return false;
    }

    private static List<string> VisibleWindowTitles(int processId)
    {
        var titles = new List<string>();
        // EnumWindows calls back synchronously, so the list is complete when it returns; returning
        // true keeps the enumeration going.
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out uint owner);
            if ((int)owner == processId && IsWindowVisible(hwnd))
            {
                int length = GetWindowTextLength(hwnd);
                if (length > 0)
                {
                    // One more than the length for the terminating null, which GetWindowText
                    // counts in maxCount.
                    var text = new StringBuilder(length + 1);
                    if (GetWindowText(hwnd, text, text.Capacity) > 0)
                        titles.Add(text.ToString());
                }
            }

            return true;
        }, IntPtr.Zero);
        return titles;
    }

    /// <summary>
    /// Where to start it from: the path the install recorded, else the uninstall entry's location,
    /// else the default install directory.
    /// </summary>
    private string? FindExecutable()
    {
        // A configured path is final: if its file is missing, the other places are not tried.
        if (_settings.VoyagerPath.Length > 0)
            return File.Exists(_settings.VoyagerPath) ? _settings.VoyagerPath : null;

        string? fromUninstall = InstallLocationFromUninstallKey();
        if (fromUninstall is not null)
        {
            string candidate = Path.Combine(fromUninstall, ExeName);
            if (File.Exists(candidate)) return candidate;
        }

        // ProgramFiles follows the process bitness, giving the 32-bit folder to a 32-bit process.
        string fallback = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Voyager PACS", ExeName);

        return File.Exists(fallback) ? fallback : null;
    }

    private static string? InstallLocationFromUninstallKey()
    {
        // The 64-bit view is tried first; the first match in either view wins.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using RegistryKey? uninstall = hive.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
            if (uninstall is null) continue;

            foreach (string name in uninstall.GetSubKeyNames())
            {
                using RegistryKey? entry = uninstall.OpenSubKey(name);
                if (entry?.GetValue("DisplayName") is not string display) continue;
                // A prefix match, ignoring case, so a name with a suffix after it still matches.
                if (!display.StartsWith(UninstallDisplayName, StringComparison.OrdinalIgnoreCase)) continue;

                // Entries with a blank location are skipped; the location is returned as stored,
                // untrimmed.
                if (entry.GetValue("InstallLocation") is string location && location.Trim().Length > 0)
                    return location;
            }
        }

        return null;
    }
}
