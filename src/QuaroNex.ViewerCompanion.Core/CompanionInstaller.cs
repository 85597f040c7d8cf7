/*
 * Runs an install as the ordered steps InstallPlan gives for a startup decision, stopping at the
 * first step that throws and returning a report of the steps that completed, the one that failed
 * and the self-test result. Stopping the old companion first sends a quit request, but only to
 * builds new enough to understand it, and falls back to killing it by its path. Copying retries
 * while the target file is locked, then clears the download mark. All file, registry and process
 * work goes through the injected interfaces.
 */
using System.Threading;

namespace QuaroNex.ViewerCompanion;

/// <summary>
/// Performs an install and nothing else.
/// </summary>
public sealed class CompanionInstaller
{
    /// <summary>
    /// The earliest build that defines the graceful exit. Asking an older one to quit sends a
    /// message it does not understand, logs a bad request and keeps running, which then looks
    /// like the copy failed.
    /// </summary>
    public static readonly Version FirstVersionThatQuitsOnRequest = new(0, 2, 0);

    /// <summary>
    /// QuitWait bounds the wait after a graceful quit request, and KillWait bounds the wait after
    /// Kill.
    /// </summary>
    public static readonly TimeSpan QuitWait = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan KillWait = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan CopyRetryDelay = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Counts every try, the first one included: 10 attempts with a 300 ms delay means at most 9
    /// sleeps, about 2.7 s, before the tenth failure propagates.
    /// </summary>
    public const int CopyAttempts = 10;

    public const string QuitMessage = "quaronex-companion-control:quit";

    private readonly IInstallFiles _files;
    private readonly ILinkRegistration _registration;
    private readonly ICompanionProcesses _processes;
    private readonly ILaunchLog _log;
    private readonly Action<TimeSpan> _sleep;

    public CompanionInstaller(IInstallFiles files, ILinkRegistration registration,
                              ICompanionProcesses processes, ILaunchLog log, Action<TimeSpan>? sleep = null)
    {
        _files = files;
        _registration = registration;
        _processes = processes;
        _log = log;
        // Defaults to a real blocking sleep; a caller can pass its own delegate to replace the
        // retry delay.
        _sleep = sleep ?? Thread.Sleep;
    }

    public static bool QuitsOnRequest(Version? installedVersion)
    {
        // A null version counts as too old, so StopRunning kills without asking. For example,
        // 0.1.9 gives false and 0.2.0 gives true.
        return installedVersion is not null && installedVersion >= FirstVersionThatQuitsOnRequest;
    }

    public InstallReport Run(StartupDecision decision, string sourceExePath, string installedExePath)
    {
        var plan = InstallPlan.For(decision);
        var completed = new List<InstallStep>();
        // Stays false unless the SelfTest step ran, and the report carries it even when a later
        // step fails.
        bool selfTestPassed = false;

        foreach (InstallStep step in plan)
        {
            try
            {
                switch (step)
                {
                    case InstallStep.StopRunning:
                        StopRunning(installedExePath);
                        break;
                    case InstallStep.CopyProgram:
                        Copy(sourceExePath, installedExePath);
                        break;
                    case InstallStep.RegisterLink:
                        _registration.Register(installedExePath);
                        _log.Info("Install: registered quaronex-viewer: for " + installedExePath);
                        break;
                    case InstallStep.TurnOnAutostart:
                        _registration.SetStartWithWindows(installedExePath, true);
                        _log.Info("Install: starts with Windows");
                        break;
                    case InstallStep.SelfTest:
                        selfTestPassed = _processes.RunSelfTest(installedExePath);
                        _log.Info("Install: self-test " + (selfTestPassed ? "passed" : "did not pass"));
                        break;
                    case InstallStep.StartTray:
                        _processes.StartTray(installedExePath);
                        _log.Info("Install: started the installed companion");
                        break;
                }

                // A step is recorded only after it returns, so the failed step never appears in
                // Completed.
                completed.Add(step);
            }
            catch (Exception ex)
            {
                _log.Error($"Install: step {step} failed", ex);
                // Returns at the first failure, so later steps never run. A failed copy, for
                // example, leaves the registration untouched.
                return new InstallReport(installedExePath, selfTestPassed, completed, step, ex);
            }
        }

        return new InstallReport(installedExePath, selfTestPassed, completed, null, null);
    }

    private void StopRunning(string installedExePath)
    {
        Version? version = _files.VersionOf(installedExePath);
        // Short-circuits, so AskToQuit is never called on an older build. If the request is
        // refused or the exit wait runs out, control falls through to Kill.
        if (QuitsOnRequest(version) && _processes.AskToQuit())
        {
            _log.Info($"Install: asked the running companion {version} to exit");
            if (_processes.WaitForExit(installedExePath, QuitWait))
            {
                return;
            }
        }

        _processes.Kill(installedExePath);
        if (!_processes.WaitForExit(installedExePath, KillWait))
        {
            // Carries on anyway: copying usually still succeeds once the file is released, and
            // refusing here would strand an upgrade behind a process that will never obey.
            _log.Error("Install: an older companion may still be running; copying anyway", null);
        }
    }

    private void Copy(string source, string target)
    {
        _files.CreateDirectory(Path.GetDirectoryName(target)!);

        for (int attempt = 1; ; attempt++)
        {
            try
            {
                _files.CopyOverwrite(source, target);
                break;
            }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException)
                                       && attempt < CopyAttempts)
            {
                // Reached only for lock-style errors before the last attempt. Other exception
                // types, or the final failure, leave the loop and reach Run's catch.
                _sleep(CopyRetryDelay);
            }
        }

        // Runs only after a copy has succeeded.
        _files.RemoveDownloadMark(target);
        _log.Info("Install: copied " + source + " to " + target);
    }
}
