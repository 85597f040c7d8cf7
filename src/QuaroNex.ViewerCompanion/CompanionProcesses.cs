using System.ComponentModel;
using System.Diagnostics;
using QuaroNex.ViewerCompanion.UI;

namespace QuaroNex.ViewerCompanion;

/// <summary>
/// The companion's own processes as the install sees them: the running copy of the installed
/// program, found by its path, and the installed program started for its self-test and its tray.
/// </summary>
internal sealed class CompanionProcesses : ICompanionProcesses
{
    private static readonly TimeSpan QuitRequestTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SelfTestTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ExitPoll = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// True means only that the quit message was delivered within 2 s.
    /// </summary>
    public bool AskToQuit() =>
        PipeMessageClient.TrySend(InstanceNames.ForCurrentSession(), CompanionInstaller.QuitMessage, QuitRequestTimeout);

    public bool WaitForExit(string exePath, TimeSpan timeout)
    {
        // One deadline is shared by all matching processes, so the whole wait is at most timeout,
        // not timeout per process.
        DateTime deadline = DateTime.UtcNow + timeout;
        bool allExited = true;
        foreach (Process process in RunningFrom(exePath))
        {
            using (process)
            {
                // Polled: Mono's WaitForExit does not wait for a process that it did not start.
                while (!process.HasExited && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(ExitPoll);
                }

                // A single copy still running makes the result false.
                allExited &= process.HasExited;
            }
        }

        return allExited;
    }

    public void Kill(string exePath)
    {
        foreach (Process process in RunningFrom(exePath))
        {
            using (process)
            {
                Kill(process);
            }
        }
    }

    private static void Kill(Process process)
    {
        try
        {
            // Kill does not wait for the exit; WaitForExit does.
            process.Kill();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Already gone, or not ours to end; waiting for it says which.
        }
    }

    public bool RunSelfTest(string exePath)
    {
        using Process process = Start(exePath, SelfInstaller.SelfTestFlag);
        // A pass is exit code 0 within 30 s.
        if (process.WaitForExit((int)SelfTestTimeout.TotalMilliseconds))
            return process.ExitCode == 0;

        // A check that does not finish has not passed, and is not left running.
        Kill(process);
        return false;
    }

    public void StartTray(string exePath)
    {
        using Process process = Start(exePath, StartupDecider.TrayFlag);
    }

    private static Process Start(string exePath, string arguments) =>
        Process.Start(new ProcessStartInfo(exePath, arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exePath)!
        }) ?? throw new InvalidOperationException("Could not start " + exePath);

    private static List<Process> RunningFrom(string exePath)
    {
        var found = new List<Process>();
        foreach (Process process in Process.GetProcesses())
        {
            // Processes that do not match are disposed here; the caller disposes those returned.
            if (ProgramOf(process) is { } program && InstallLocation.SamePath(program, exePath))
                found.Add(process);
            else
                process.Dispose();
        }

        return found;
    }

    /// <summary>The program a process runs, or null when that cannot be read.</summary>
    private static string? ProgramOf(Process process)
    {
        try
        {
            // MainModule throws for processes it cannot read, such as those of other users; they
            // count as null and are skipped.
            string main = process.MainModule!.FileName;

            // Under Mono the main module is the runtime, and the program is its first argument.
            string commandLine = $"/proc/{process.Id}/cmdline";
            if (Path.GetFileName(main).StartsWith("mono", StringComparison.Ordinal) && File.Exists(commandLine))
                return File.ReadAllText(commandLine).Split('\0').Skip(1).FirstOrDefault(argument => !argument.StartsWith("-"));

            return main;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException
                                       or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
