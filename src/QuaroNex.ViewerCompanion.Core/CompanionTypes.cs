/*
 * Enumerations naming the supported viewers, InteleViewer launch and logon modes, startup actions
 * and update outcomes.
 */
namespace QuaroNex.ViewerCompanion;

public enum ViewerKind
{
    Voyager,
    InteleViewer
}

public enum InteleViewerLaunchMode
{
    Web = 0,
    Com = 1,
}

public enum LogonMode
{
    Never = 0,
    Auto = 1,
}

public enum StartupAction
{
    RunTray,
    OpenLink,
    Install,
    Command,
}

public enum UpdateStatus
{
    UpToDate,
    Failed,
    ReportOnly,
    Ready,
}
