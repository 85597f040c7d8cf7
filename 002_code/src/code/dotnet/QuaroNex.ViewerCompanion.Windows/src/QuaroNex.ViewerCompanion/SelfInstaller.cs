namespace QuaroNex.ViewerCompanion.UI;

/// <summary>
/// The program as it installs and names itself.
/// </summary>
internal static class SelfInstaller
{
    /// <summary>This build's version, as the dotted number <see cref="VersionOrder"/> compares.</summary>
    public static string DisplayVersion() => typeof(SelfInstaller).Assembly.GetName().Version!.ToString(3);
}
