namespace QuaroNex.ViewerCompanion;

public sealed record StartupDecision(
    StartupAction Action,
    bool Autostart = false,
    bool FromInstallFolder = false,
    string? Url = null,
    bool Silent = false);

/// <summary>
/// Every state the program can be started in collapses to one decision here, so the argument
/// handling is a single pure function with a test for each row.
/// </summary>
public static class StartupDecider
{
    public const string InstallFlag = "--install";
    public const string NoAutostartFlag = "--no-autostart";
    public const string TrayFlag = "--tray";
    public const string SilentFlag = "--silent";

    public static StartupDecision Decide(IReadOnlyList<string> args, string currentExePath, string installedExePath)
    {
        // True when this process is the installed copy.
        bool running = InstallLocation.SamePath(currentExePath, installedExePath);

        if (args.Count == 0)
        {
            // With no arguments, the installed copy runs the tray, and a copy anywhere else
            // installs itself with autostart on.
            return running
                ? new StartupDecision(StartupAction.RunTray)
                : new StartupDecision(StartupAction.Install, Autostart: true);
        }

        // Only the first argument chooses the action. For a link, any further arguments are
        // ignored.
        string first = args[0];

        if (string.Equals(first, InstallFlag, StringComparison.OrdinalIgnoreCase))
        {
            bool noAutostart = false;
            bool silent = false;
            foreach (string arg in args.Skip(1))
            {
                // Each flag is accepted once. A repeat or any other argument turns the whole call
                // into a Command, so "--install --silent --silent" does not install.
                if (arg.Equals(NoAutostartFlag, StringComparison.OrdinalIgnoreCase) && !noAutostart)
                {
                    noAutostart = true;
                }
                else if (arg.Equals(SilentFlag, StringComparison.OrdinalIgnoreCase) && !silent)
                {
                    silent = true;
                }
                else
                {
                    return new StartupDecision(StartupAction.Command);
                }
            }

            // Only this path sets FromInstallFolder. A start with no arguments installs only from
            // elsewhere, so its default of false holds.
            return new StartupDecision(StartupAction.Install,
                                       Autostart: !noAutostart,
                                       FromInstallFolder: running,
                                       Silent: silent);
        }

        // "--tray" must stand alone. "--tray x" falls through to the flag check below and becomes
        // a Command.
        if (args.Count == 1 && string.Equals(first, TrayFlag, StringComparison.OrdinalIgnoreCase))
        {
            return new StartupDecision(StartupAction.RunTray);
        }

        if (first.StartsWith("--", StringComparison.Ordinal))
        {
            return new StartupDecision(StartupAction.Command);
        }

        // Anything that is not a flag is a link. The breadth is deliberate: the receiver decides
        // what the link is, so a malformed or hostile one has to reach it to be refused there.
        return new StartupDecision(StartupAction.OpenLink, Url: first);
    }
}
