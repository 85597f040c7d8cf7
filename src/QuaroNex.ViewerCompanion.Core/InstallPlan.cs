namespace QuaroNex.ViewerCompanion;

/// <summary>
/// What an install does, as an ordered list. Held as data so the test can say what running from
/// Downloads, from the install folder, or from a stale copy does, without a GUI or a registry.
/// </summary>
public enum InstallStep
{
    StopRunning,
    CopyProgram,
    RegisterLink,
    TurnOnAutostart,
    SelfTest,
    StartTray
}

public static class InstallPlan
{
    public static IReadOnlyList<InstallStep> For(StartupDecision decision)
    {
        if (decision.Action != StartupAction.Install)
        {
            // Callers must check the action first.
            throw new ArgumentException("Only an install has a plan.", nameof(decision));
        }

        var steps = new List<InstallStep>();
        // When running from the install folder, source and target are the same file, so there is
        // nothing to stop or copy.
        if (!decision.FromInstallFolder)
        {
            // Stopping comes first because an older companion may still hold the folder's files,
            // and copying over them fails. Only the installed copy is stopped, by its own path,
            // so a second, unrelated QuaroNex program on the machine is left alone.
            steps.Add(InstallStep.StopRunning);
            steps.Add(InstallStep.CopyProgram);
        }

        steps.Add(InstallStep.RegisterLink);
        if (decision.Autostart)
        {
            steps.Add(InstallStep.TurnOnAutostart);
        }
        // Self-test and tray start always come last, after the link is registered. From Downloads
        // with autostart this gives all six steps. From the install folder with --no-autostart it
        // gives RegisterLink, SelfTest and StartTray.
        steps.Add(InstallStep.SelfTest);
        steps.Add(InstallStep.StartTray);
        return steps;
    }
}
