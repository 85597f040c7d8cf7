using Microsoft.Win32;

namespace QuaroNex.ViewerCompanion;

/// <summary>
/// Registers Viewer Companion under the current user with no administrator rights. The link
/// returned by the viewer backend is a simple https address that would open anything, so the
/// handler is registered on its own <c>quaronex-viewer:</c> scheme and nothing else. Registering
/// https instead would hijack every link the user clicks in a browser.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ProtocolRegistrar : ILinkRegistration
{
    private readonly string _classesRoot;
    private readonly string _runKeyPath;

    /// <summary>
    /// Both paths are under HKEY_CURRENT_USER.
    /// </summary>
    public ProtocolRegistrar(string classesRoot = @"Software\Classes",
                             string runKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run")
    {
        _classesRoot = classesRoot;
        _runKeyPath = runKeyPath;
    }

    private string ProtocolKeyPath => _classesRoot + @"\" + ViewerUrl.Scheme;

    public void Register(string exePath)
    {
        // A relative path would be resolved against whatever directory Windows starts the handler
        // in.
        if (string.IsNullOrWhiteSpace(exePath) || !Path.IsPathRooted(exePath))
        {
            throw new ArgumentException("The program path must be absolute.", nameof(exePath));
        }

        using var classKey = Registry.CurrentUser.CreateSubKey(ProtocolKeyPath, writable: true)
                             ?? throw new InvalidOperationException("Could not create the protocol registry key.");
        classKey.SetValue("", "URL:QuaroNex Viewer Companion");
        // The empty "URL Protocol" value is what makes Windows treat the key as a URL scheme.
        classKey.SetValue("URL Protocol", "");

        using (var icon = classKey.CreateSubKey("DefaultIcon"))
        {
            // ",0" picks the first icon resource in the program.
            icon.SetValue("", $"\"{exePath}\",0");
        }

        using var command = classKey.CreateSubKey(@"shell\open\command");
        // Windows replaces %1 with the whole clicked link.
        command.SetValue("", CommandFor(exePath));
    }

    public void Unregister()
    {
        // Removes the whole scheme key. An absent key is no error, and the Run entry is left
        // alone.
        Registry.CurrentUser.DeleteSubKeyTree(ProtocolKeyPath, throwOnMissingSubKey: false);
    }

    /// <summary>The command a registered scheme launches, or null when missing.</summary>
    public string? GetRegisteredCommand()
    {
        using var command = Registry.CurrentUser.OpenSubKey(ProtocolKeyPath + @"\shell\open\command");
        return command?.GetValue("") as string;
    }

    /// <summary>
    /// Any command value counts, whatever program it names.
    /// </summary>
    public bool IsRegistered => GetRegisteredCommand() is not null;

    public void SetStartWithWindows(string exePath, bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(_runKeyPath, writable: true)
                        ?? throw new InvalidOperationException("Could not open the Run registry key.");
        if (enabled)
        {
            // Quoted so a path with spaces survives. No arguments are passed.
            key.SetValue(RunValueName, $"\"{exePath}\"");
        }
        else
        {
            key.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
    }

    /// <summary>
    /// Any string value counts, even one naming another path.
    /// </summary>
    public bool StartsWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(_runKeyPath);
            return key?.GetValue(RunValueName) is string;
        }
    }

    /// <summary>The exact command the scheme launches, quoted so a path with spaces survives.</summary>
    public static string CommandFor(string exePath) => $"\"{exePath}\" \"%1\"";

    public const string RunValueName = "QuaroNexViewerCompanion";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
}
