namespace QuaroNex.ViewerCompanion;

/// <summary>
/// The result of checking that the viewer is running.
/// </summary>
public sealed record ViewerProcessResult(ViewerProcessState State, string Message = "")
{
    /// <summary>True when the viewer is running.</summary>
    public static ViewerProcessResult Running { get; } = new(ViewerProcessState.Running);
}

/// <summary>
/// Recognises the states the viewer can be left in by its window title.
/// </summary>
public static class ViewerWindowTitle
{
    /// <summary>True when the title says the viewer is asking for a sign-in.</summary>
    public static bool IndicatesSignIn(string title) =>
        !string.IsNullOrWhiteSpace(title)
        && (title.Contains("authentication", StringComparison.OrdinalIgnoreCase)
            || title.Contains("log in", StringComparison.OrdinalIgnoreCase)
            || title.Contains("login", StringComparison.OrdinalIgnoreCase)
            || title.Contains("logon", StringComparison.OrdinalIgnoreCase)
            || title.Contains("sign in", StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the title says the viewer has stopped on a licence problem.</summary>
    public static bool IndicatesLicenceProblem(string title) =>
        !string.IsNullOrWhiteSpace(title)
        && (title.Contains("dongle", StringComparison.OrdinalIgnoreCase)
            || title.Contains("licence", StringComparison.OrdinalIgnoreCase)
            || title.Contains("license", StringComparison.OrdinalIgnoreCase));
}
