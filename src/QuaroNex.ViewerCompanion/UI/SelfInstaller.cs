/*
 * Install builds a CompanionInstaller from the file, registry and process helpers, runs it once,
 * and shows the result in one message box unless the start was silent. SelfTest runs in the
 * installed copy when it is started with SelfTestFlag. It chooses its check from the settings'
 * Viewer and InteleViewerLaunch, logs what it found, and returns 0 or 1, and the install reads
 * that code as the check's result.
 */
namespace QuaroNex.ViewerCompanion.UI;

/// <summary>
/// The program as it installs and names itself: the install with its one report, and the
/// self-test the install runs.
/// </summary>
internal static class SelfInstaller
{
    public const string SelfTestFlag = "--self-test";

    private const string Title = "QuaroNex Viewer Companion";

    /// <summary>This build's version, as the dotted number <see cref="VersionOrder"/> compares.</summary>
    public static string DisplayVersion() => typeof(SelfInstaller).Assembly.GetName().Version!.ToString(3);

    /// <summary>Installs the running program and reports once; the exit code says whether it
    /// installed.</summary>
    public static int Install(StartupDecision decision, string sourceExePath, string installedExePath, ILaunchLog log)
    {
        // The tests build CompanionInstaller themselves, with a registrar under a test registry
        // key and recorded processes; this line uses the helpers that act on the machine.
        var installer = new CompanionInstaller(new InstallFiles(), new ProtocolRegistrar(), new CompanionProcesses(), log);
        InstallReport report = installer.Run(decision, sourceExePath, installedExePath);

        if (!decision.Silent)
        {
            // There are three outcomes: installed and checked, installed with a failed check, or
            // not installed. The second and third point to the log, and only the first gets the
            // Information icon.
            string text = report.Succeeded
                ? Messages.Get("install_done", DisplayVersion()) + "\n\n" + Messages.Get("install_opens_studies") + "\n\n"
                  + (report.SelfTestPassed
                      ? Messages.Get("install_check_passed")
                      : Messages.Get("install_check_failed", FileLaunchLog.DefaultPath))
                : Messages.Get("install_failed", FileLaunchLog.DefaultPath);
            MessageBox.Show(text, Title, MessageBoxButtons.OK,
                report.Succeeded && report.SelfTestPassed ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        // The exit code follows the install alone, so a failed self-test still returns 0.
        return report.Succeeded ? 0 : 1;
    }

    /// <summary>Checks that the configured viewer is there: 0 when it is, 1 when not.</summary>
    public static int SelfTest(CompanionSettings settings, ILaunchLog log)
    {
        try
        {
            // For ViewerKind.Voyager, creating the control and reading its version is the whole
            // check. Every other viewer goes on to the launch-mode checks below.
            if (settings.Viewer == ViewerKind.Voyager)
            {
                using var voyager = new VoyagerAxClient();
                log.Info($"Self-test: Voyager's control answers, version {voyager.GetVersion()}");
                return 0;
            }

            if (settings.InteleViewerLaunch == InteleViewerLaunchMode.Com)
            {
                if (!InteleViewerComAutomation.IsRegistered)
                {
                    log.Error($"Self-test: InteleViewer's automation server {InteleViewerComAutomation.ProgId} is not registered");
                    return 1;
                }

                using var inteleViewer = new InteleViewerComAutomation();
                var (major, minor) = inteleViewer.GetInterfaceVersion();
                log.Info($"Self-test: InteleViewer's automation server answers, interface {major}.{minor}");
                return 0;
            }

            // The browser launch has nothing to create here, so its only check is that
            // InteleBrowserUrl is set.
            if (settings.InteleBrowserUrl.Length == 0)
            {
                log.Error("Self-test: InteleViewer in the browser has no InteleBrowser address (inteleBrowserUrl)");
                return 1;
            }

            log.Info("Self-test: InteleViewer opens through " + settings.InteleBrowserUrl);
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception from creating or asking the viewer's control is logged with its error
            // and ends the check as a failure.
            log.Error("Self-test: the viewer is not there", ex);
            return 1;
        }
    }
}
