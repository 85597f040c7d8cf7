namespace QuaroNex.ViewerCompanion;

/// <summary>
/// The one place the install folder is named, so the installer and the code that asks whether
/// the program is already running from it cannot drift.
/// </summary>
public static class InstallLocation
{
    public const string ExeName = "QuaroNex.ViewerCompanion.exe";

    /// <summary>A fresh folder of our own, never the Downloads folder the user launched from.</summary>
    public static string Directory(string localAppData)
    {
        // Per user under LocalAppData, for example <LocalAppData>\QuaroNex\ViewerCompanion\app.
        return Path.Combine(localAppData, "QuaroNex", "ViewerCompanion", "app");
    }

    public static string ExePath(string localAppData)
    {
        return Path.Combine(Directory(localAppData), ExeName);
    }

    public static bool SamePath(string a, string b)
    {
        try
        {
            // Compares full paths ignoring case, so relative or differently cased paths to the
            // same file match. A path that cannot be resolved counts as different, which sends a
            // start with no arguments to install.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
