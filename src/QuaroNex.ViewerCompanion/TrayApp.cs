/*
 * Runs the tray-resident companion. The constructor builds a router that picks a launcher for each
 * viewer, wires a named-pipe server whose messages are moved onto the UI thread, and starts timed
 * update checks. Each launch URL goes through Handle, which counts in-flight launches, updates the
 * status item and tooltip, and shows a balloon on failure. An update found by the background check
 * waits in _readyUpdate and is applied only when no launch is in flight; otherwise a one-minute
 * timer retries. ExitThreadCore disposes the timers, pipe, launchers, COM thread and tray before
 * the base exit.
 */
using System.Diagnostics;
using QuaroNex.ViewerCompanion.UI;
using Microsoft.Win32;

namespace QuaroNex.ViewerCompanion;

/// <summary>
/// The part you see. A tray icon with a menu of the things an operator actually does —
/// start with Windows, open the log folder, exit. Each launch request goes to the viewer it is
/// for, and a downloaded update is applied once no launch is running.
/// </summary>
/// <remarks>
/// There is no app window: a half-empty window out of nowhere is its own kind of wrong.
/// Everything is from this menu.
/// </remarks>
internal sealed class TrayApp : ApplicationContext
{
    private readonly IStudyLauncher _launcher;
    private readonly ILaunchLog _log;
    private readonly string _exePath;

    // Control doesn't own a window until something asks for its handle, and BeginInvoke needs one —
    // so this is created eagerly, up front, and kept until the app exits.
    private readonly Control _ui = new();
    private readonly NotifyIcon _tray;
    private readonly ToolStripMenuItem _status;
    private readonly ToolStripMenuItem _startWithWindows;
    private readonly PipeMessageServer _pipe;
    private readonly Icon _icon;
    private readonly CompanionSettings _settings;

    // Launches in flight; an update waits until this is back to zero.
    private int _launchesRunning;
    private bool _updateChecking;
    private UpdateResult? _readyUpdate;

    private readonly ProtocolRegistrar _registrar = new ProtocolRegistrar(
        "Software\\Classes", "Software\\Microsoft\\Windows\\CurrentVersion\\Run");
    private readonly StaComThread _comThread = new StaComThread();
    private readonly System.Windows.Forms.Timer _updateTimer = new System.Windows.Forms.Timer
    {
        Interval = (int)UpdateConfig.CheckInterval.TotalMilliseconds
    };
    private readonly System.Windows.Forms.Timer _applyRetryTimer = new System.Windows.Forms.Timer
    {
        Interval = 60000
    };

    public TrayApp(string pipeName, string exePath, CompanionSettings settings, ILaunchLog log, string firstUrl)
    {
        _exePath = exePath;
        _log = log;
        _settings = settings;
        // The factory gives InteleViewer the COM launcher, which shares the single _comThread,
        // when its mode is Com, and the URL-opening launcher otherwise. Every other viewer kind
        // gets the Voyager ActiveX launcher, paired with VoyagerProcess to start the viewer and
        // wait for it.
        _launcher = new StudyRouter(settings, (viewer, viewerSettings) =>
        {
            if (viewer == ViewerKind.InteleViewer)
            {
                if (viewerSettings.InteleViewerLaunch == InteleViewerLaunchMode.Com)
                    return new InteleViewerComLauncher(() => new InteleViewerComAutomation(), _comThread, viewerSettings, log);

                return new InteleViewerLauncher(viewerSettings, new ShellUrlOpener(), log);
            }

            return new ViewerLauncher(() => new VoyagerAxClient(), viewerSettings, log,
                new VoyagerProcess(viewerSettings, log));
        }, log);
        // Reading Handle creates the window now, on the constructing thread. BeginInvoke from the
        // pipe's thread then has a target and marshals back to this thread.
        _ = _ui.Handle;

        _icon = BuildIcon();

        _status = new ToolStripMenuItem(Messages.Get("tray_waiting")) { Enabled = false };

        // CheckOnClick is off so the check mark changes only after ToggleStartWithWindows has
        // written the setting without throwing.
        _startWithWindows = new ToolStripMenuItem(Messages.Get("tray_start_with_windows"))
        {
            Checked = _registrar.StartsWithWindows,
            CheckOnClick = false
        };
        _startWithWindows.Click += (_, _) => ToggleStartWithWindows();

        var menu = new ContextMenuStrip();
        menu.Items.Add(_status);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_startWithWindows);
        menu.Items.Add(Messages.Get("tray_open_log_folder"), null, (_, _) => OpenLogFolder());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Messages.Get("tray_exit"), null, (_, _) => ExitThread());

        _tray = new NotifyIcon
        {
            Icon = _icon,
            Text = "QuaroNex Viewer Companion",
            ContextMenuStrip = menu,
            Visible = true
        };

        // The pipe callback can arrive on another thread. Every message, the quit message
        // included, is posted to the UI thread before it is compared or handled.
        _pipe = new PipeMessageServer(pipeName, message => PostToUi(() =>
        {
            // The control message asks us to end, so an install can take over.
            // Anything else is a launch request.
            if (message == CompanionInstaller.QuitMessage)
            {
                _log.Info("Asked to exit by an install");
                ExitThread();
                return;
            }

            Handle(message);
        }), log);

        // Posted rather than run inline, so the startup URL is handled once the message loop is
        // pumping, after the constructor has finished.
        if (!string.IsNullOrWhiteSpace(firstUrl))
            PostToUi(() => Handle(firstUrl));

        ShowUpdatedBalloonIfJustUpdated();

        _updateTimer.Tick += (_, _) => StartUpdateCheck();
        _applyRetryTimer.Tick += (_, _) => TryApplyUpdate();
        _updateTimer.Start();
        // The first check is posted so it runs soon after startup instead of a full interval
        // later.
        PostToUi(StartUpdateCheck);
    }

    private void ShowUpdatedBalloonIfJustUpdated()
    {
        string? version = UpdateRunner.TakeUpdatedMarker(SelfInstaller.DisplayVersion());
        if (version is not null)
        {
            _tray.ShowBalloonTip(6000, "QuaroNex Viewer Companion",
                Messages.Get("balloon_updated", version), ToolTipIcon.Info);
        }
    }

    private async void StartUpdateCheck()
    {
        // A check already in flight, or an update already found and waiting, makes the call a
        // no-op. _readyUpdate is cleared only when starting the installer throws, so a found
        // update stops further checks.
        if (_updateChecking || _readyUpdate is not null) return;

        _updateChecking = true;
        try
        {
            // The check runs synchronously on a pool thread with its own HttpClient, which is
            // disposed when the lambda returns. Cleanup is called with the result's file path
            // before the result comes back.
            UpdateResult result = await Task.Run(() =>
            {
                using HttpClient http = UpdateRunner.NewHttpClient();
                var checker = new UpdateChecker(http, _log, _settings, SelfInstaller.DisplayVersion());
                UpdateResult checkResult = checker.CheckAsync().GetAwaiter().GetResult();
                checker.Cleanup(checkResult.FilePath);
                return checkResult;
            });

            _log.Info($"Check for updates: {result.Status}: {result.Message}");

            if (result.Status == UpdateStatus.Ready)
            {
                _readyUpdate = result;
                // Applied at once if possible; if a launch is running, the retry timer takes over
                // from here.
                TryApplyUpdate();
            }
        }
        catch (Exception ex)
        {
            _log.Error("The update check failed unexpectedly", ex);
        }
        finally
        {
            _updateChecking = false;
        }
    }

    private void TryApplyUpdate()
    {
        // Both Offer and FilePath must be non-null. If either is missing, nothing happens and the
        // retry timer is left as it is.
        if (_readyUpdate is not { Offer: { } offer, FilePath: { } file }) return;

        // Never in the middle of opening a study: try again in a minute.
        if (_launchesRunning > 0)
        {
            // Starting a timer that is already running leaves it running. Each minute's tick comes
            // back here until the launch count reaches zero.
            _applyRetryTimer.Start();
            return;
        }

        _applyRetryTimer.Stop();
        try
        {
            UpdateRunner.Apply(file, offer.Version, _log);
        }
        catch (Exception ex)
        {
            _log.Error("Could not start the update", ex);
            // Clearing the ready update lets the next scheduled tick run a fresh check.
            _readyUpdate = null;
        }
    }

    /// <summary>The host can call this from another thread, on purpose.</summary>
    private void PostToUi(Action action)
    {
        try
        {
            _ui.BeginInvoke(action);
        }
        catch (InvalidOperationException)
        {
            // The UI has been disposed, which only happens while we're on the way out.
        }
    }

    private async void Handle(string url)
    {
        // The count goes up before the first await and down in finally, so it covers the whole
        // launch, including one that throws. For example, two overlapping launches take it to 2,
        // then 1, then 0, and an update waits for both to finish.
        _launchesRunning++;
        try
        {
            LaunchResult result = await _launcher.LaunchAsync(url);
            SetStatus(result);

            if (!result.Succeeded)
            {
                // The balloon title follows the outcome: licence, sign-in, or a general message.
                // The icon is Error only for ViewerError and Warning for every other failure.
                _tray.ShowBalloonTip(8000,
                    result.Outcome == LaunchOutcome.ViewerNotLicensed ? Messages.Get("balloon_licence")
                    : result.Outcome == LaunchOutcome.ViewerNeedsSignIn ? Messages.Get("balloon_sign_in")
                    : Messages.Get("balloon_could_not_open"),
                    result.Message,
                    result.Outcome == LaunchOutcome.ViewerError ? ToolTipIcon.Error : ToolTipIcon.Warning);
            }

#pragma warning disable CA1031 // this is the boundary between the host and our code
        }
        catch (Exception ex)
#pragma warning restore CA1031
        {
            _log.Error("A launch failed unexpectedly", ex);
            _tray.ShowBalloonTip(6000, Messages.Get("balloon_could_not_open"),
                Messages.Get("balloon_something_wrong"), ToolTipIcon.Error);
        }
        finally
        {
            _launchesRunning--;
        }
    }

    private void SetStatus(LaunchResult result)
    {
        string when = DateTime.Now.ToString("HH:mm");
        string text = result.Succeeded
            ? Messages.Get("tray_opened_at", result.Request?.Accession ?? "", when)
            : Messages.Get("tray_could_not_open_at", when);

        _status.Text = text;
        // The prefix is 28 characters, so a status text of up to 35 characters fits within 63. A
        // 36-character text leaves the tooltip as the bare name.
        _tray.Text = ("QuaroNex Viewer Companion - " + text).Length <= 63
            ? "QuaroNex Viewer Companion - " + text
            : "QuaroNex Viewer Companion";
    }

    private void ToggleStartWithWindows()
    {
        try
        {
            // The registry state is read, not the menu check, so the toggle follows the real
            // setting even if it changed outside this menu.
            bool turnOn = !_registrar.StartsWithWindows;
            _registrar.SetStartWithWindows(_exePath, turnOn);
            _startWithWindows.Checked = turnOn;
        }
        catch (Exception ex)
        {
            _log.Error("Could not change the start-with-Windows setting", ex);
            _tray.ShowBalloonTip(4000, "QuaroNex Viewer Companion",
                Messages.Get("balloon_setting_not_changed"), ToolTipIcon.Warning);
        }
    }

    private void OpenLogFolder()
    {
        try
        {
            Directory.CreateDirectory(FileLaunchLog.DefaultDirectory);
            // The folder is created first so Explorer always has a folder to open. The path is
            // quoted so a folder with spaces reaches explorer.exe as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{FileLaunchLog.DefaultDirectory}\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _log.Error("Could not open the log folder", ex);
        }
    }

    protected override void ExitThreadCore()
    {
        // The icon is hidden first so it leaves the notification area before the objects behind it
        // are disposed.
        _tray.Visible = false;
        _updateTimer.Dispose();
        _applyRetryTimer.Dispose();
        _pipe.Dispose();
        _launcher.Dispose();
        _comThread.Dispose();
        _tray.Dispose();
        _icon.Dispose();
        // After this point, a late PostToUi call throws InvalidOperationException, which PostToUi
        // swallows.
        _ui.Dispose();
        base.ExitThreadCore();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint handle);

    private static Icon BuildIcon()
    {
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using var fill = new SolidBrush(Color.FromArgb(37, 99, 235));
            g.FillEllipse(fill, 1, 1, 30, 30);
            using var pen = new Pen(Color.White, 4f)
            {
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };
            g.DrawLines(pen, [new Point(9, 10), new Point(16, 23), new Point(23, 10)]);
        }

        // GetHicon creates an unmanaged icon that the caller must free. An Icon made with
        // FromHandle does not own it, so a clone that owns its own copy is returned and the
        // original handle is destroyed in finally.
        nint handle = bitmap.GetHicon();
        try
        {
            using Icon borrowed = Icon.FromHandle(handle);
            return (Icon)borrowed.Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }
}
