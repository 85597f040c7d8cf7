namespace QuaroNex.ViewerCompanion;

/// <summary>
/// How an install ended, reported once. The shell writes it to the log and shows it; the
/// installer only decides and performs, so the same run can be re-displayed later without
/// running it a second time.
/// </summary>
public sealed record InstallReport(
    string InstalledExePath,
    bool SelfTestPassed,
    IReadOnlyList<InstallStep> Completed,
    InstallStep? FailedStep,
    Exception? Error)
{
    /// <summary>
    /// Depends only on Error, so an install whose self-test did not pass still succeeds. Read
    /// SelfTestPassed separately.
    /// </summary>
    public bool Succeeded => Error is null;
}
