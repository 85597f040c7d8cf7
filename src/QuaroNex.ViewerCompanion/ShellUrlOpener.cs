using System.Diagnostics;

namespace QuaroNex.ViewerCompanion;

/// <summary>Opens an address in the user's default browser.</summary>
internal sealed class ShellUrlOpener : IUrlOpener
{
    /// <summary>
    /// Shell execute lets the default browser take the address; nothing waits on it.
    /// </summary>
    public void Open(Uri address)
    {
        using Process? browser = Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
    }
}
