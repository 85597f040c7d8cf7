using QuaroNex.ViewerCompanion.UI;

namespace QuaroNex.ViewerCompanion;

internal static class Program
{
    /// <summary>How long a link waits for a running copy to take it.</summary>
    private static readonly TimeSpan HandOverTimeout = TimeSpan.FromSeconds(2);

    [STAThread]
    private static int Main(string[] args)
    {
        Messages.Language = Messages.FromWindows();
        var log = new FileLaunchLog(FileLaunchLog.DefaultPath);

        // Under Mono the process's main module is mono itself, so the path comes from here.
        string exePath = Application.ExecutablePath;
        string installedExePath = InstallLocation.ExePath(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        StartupDecision decision = StartupDecider.Decide(args, exePath, installedExePath);

        switch (decision.Action)
        {
            case StartupAction.Install:
                return SelfInstaller.Install(decision, exePath, installedExePath, log);
            // The self-test is the only command handled here; any other command exits with 2.
            case StartupAction.Command when args[0] == SelfInstaller.SelfTestFlag:
                return SelfInstaller.SelfTest(CompanionSettings.Load(log), log);
            case StartupAction.Command:
                log.Error("Unknown command: " + string.Join(" ", args));
                return 2;
        }

        // The pipe is tried first: a running copy takes the link, and this one is done. It writes
        // nothing to the log, since the tray is writing there what came of the link.
        string pipeName = InstanceNames.ForCurrentSession();
        // Only a link is handed over; a plain start goes straight to the gate.
        if (decision.Action == StartupAction.OpenLink
            && PipeMessageClient.TrySend(pipeName, decision.Url!, HandOverTimeout))
        {
            return 0;
        }

        using InstanceGate gate = InstanceGate.Acquire(pipeName);
        if (!gate.IsPrimary)
        {
            log.Info("The companion is already running");
            return 0;
        }

        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A start without a link passes an empty string, which the tray skips.
            var tray = new TrayApp(pipeName, exePath, CompanionSettings.Load(log), log, decision.Url ?? "");
            log.Info($"Viewer Companion {SelfInstaller.DisplayVersion()} is waiting for studies to open");
            Application.Run(tray);
            log.Info("Viewer Companion stopped");
            return 0;
        }
        catch (Exception ex)
        {
            log.Error("Viewer Companion stopped on an error", ex);
            // Exit codes: 0 for a normal end, 1 when the tray stopped on an exception, 2 for an
            // unknown command.
            return 1;
        }
    }
}
