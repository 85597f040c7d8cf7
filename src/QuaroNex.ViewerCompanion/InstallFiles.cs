using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QuaroNex.ViewerCompanion;

/// <summary>
/// The file system as the install uses it.
/// </summary>
internal sealed class InstallFiles : IInstallFiles
{
    /// <summary>The stream Windows adds to a downloaded file, which makes it ask before it runs.</summary>
    public const string DownloadMarkStream = ":Zone.Identifier";

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    /// <summary>
    /// An existing target is replaced.
    /// </summary>
    public void CopyOverwrite(string source, string target) => File.Copy(source, target, overwrite: true);

    /// <summary>Deletes the download mark where there is one; a file without one is left as it is.</summary>
    public void RemoveDownloadMark(string path)
    {
        try
        {
            // .NET Framework's file methods refuse a stream name, so this goes to Windows itself.
            DeleteFile(path + DownloadMarkStream);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Not Windows (Mono): files carry no download mark.
        }
    }

    /// <summary>The file's version, or null when there is no file or it names none.</summary>
    public Version? VersionOf(string path)
    {
        if (!File.Exists(path)) return null;
        return VersionOrder.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out Version version) ? version : null;
    }

    [DllImport("kernel32.dll", EntryPoint = "DeleteFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool DeleteFile(string path);
}
