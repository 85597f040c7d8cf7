/*
 * Runs CompanionInstaller through its steps against a temporary folder and a key of its own under
 * the current user's registry. The test assembly's file is copied into a Downloads folder as the
 * program to install. Each test reads back the report's steps, the recorded process calls, the
 * installed file and the registry values. Dispose removes both the key tree and the folder.
 */
using Microsoft.Win32;
using QuaroNex.ViewerCompanion.UI;

namespace QuaroNex.ViewerCompanion.Tests;

public sealed class InstallTests : IDisposable
{
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// A GUID-named key for each test keeps runs from seeing each other's link and Run values. The
    /// registrar is pointed at Classes and Run keys beneath it.
    /// </summary>
    private readonly string _registryRoot = @"Software\QuaroNex.Tests\" + Guid.NewGuid().ToString("N");
    private readonly RecordingProcesses _processes = new();
    private readonly ProtocolRegistrar _registrar;
    private readonly string _download;
    private readonly string _installed;

    public InstallTests()
    {
        _registrar = new ProtocolRegistrar(_registryRoot + @"\Classes", _registryRoot + @"\Run");
        _download = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "Downloads")).FullName, InstallLocation.ExeName);
        File.Copy(typeof(SelfInstaller).Assembly.Location, _download);
        _installed = InstallLocation.ExePath(_folder);
    }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(_registryRoot, throwOnMissingSubKey: false);
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Passing a different from path changes what StartupDecider sees, so one helper covers starts
    /// from Downloads and from the install folder. The default sleep returns at once, so retries
    /// take no time.
    /// </summary>
    private InstallReport Install(string[] args, Action<TimeSpan>? sleep = null, string? from = null) =>
        new CompanionInstaller(new InstallFiles(), _registrar, _processes, NullLaunchLog.Instance, sleep ?? (_ => { }))
            .Run(StartupDecider.Decide(args, from ?? _download, _installed), from ?? _download, _installed);

    [Fact]
    public void From_a_download_folder_the_program_is_stopped_copied_registered_checked_and_started()
    {
        var report = Install(new string[0]);

        Assert.True(report.Succeeded);
        Assert.Equal(new[]
        {
            InstallStep.StopRunning, InstallStep.CopyProgram, InstallStep.RegisterLink, InstallStep.TurnOnAutostart,
            InstallStep.SelfTest, InstallStep.StartTray,
        }, report.Completed);
        // With no installed program yet, the running copy is killed rather than asked to quit, and
        // then waited for.
        Assert.Equal(new[] { "Kill", "WaitForExit", "RunSelfTest", "StartTray" }, _processes.Calls);
        Assert.Equal(File.ReadAllBytes(_download), File.ReadAllBytes(_installed));
        Assert.Equal($"\"{_installed}\" \"%1\"", _registrar.GetRegisteredCommand());
        Assert.True(_registrar.StartsWithWindows);
    }

    [Fact]
    public void From_the_install_folder_without_autostart_nothing_is_stopped_or_copied()
    {
        var report = Install(new[] { "--install", "--no-autostart" }, from: _installed);

        Assert.Equal(new[] { InstallStep.RegisterLink, InstallStep.SelfTest, InstallStep.StartTray }, report.Completed);
        // The self-test runs with no file at the installed path, which shows that a start from the
        // install folder copies nothing.
        Assert.Equal(new[] { "RunSelfTest (no program)", "StartTray" }, _processes.Calls);
        Assert.False(_registrar.StartsWithWindows);
    }

    [Fact]
    public void A_running_copy_is_asked_to_quit_only_when_its_version_understands_it()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_installed)!);
        File.Copy(_download, _installed);
        Install(new[] { "--install" });
        // The first install meets an installed copy of the same build and asks it to quit. The
        // second meets a different program file at that path and kills it instead.
        var current = _processes.Calls.Take(2).ToArray();

        _processes.Calls.Clear();
        File.Copy(typeof(InstallTests).Assembly.Location, _installed, overwrite: true);
        Install(new[] { "--install" });

        Assert.Equal(new[] { "AskToQuit", "WaitForExit" }, current);
        Assert.Equal(new[] { "Kill", "WaitForExit" }, _processes.Calls.Take(2));
    }

    [Fact]
    public void A_copy_that_fails_for_a_moment_is_tried_again()
    {
        // The old program held open, as a copy still running holds it, until the installer waits.
        Directory.CreateDirectory(Path.GetDirectoryName(_installed)!);
        // FileShare.None makes the first copy fail. The sleep callback closes the stream, so the
        // retry after one wait succeeds, and waits counts the waits.
        var held = new FileStream(_installed, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        int waits = 0;

        var report = Install(new string[0], _ => { waits++; held.Dispose(); });

        Assert.True(report.Succeeded);
        Assert.Equal(1, waits);
        Assert.Equal(File.ReadAllBytes(_download), File.ReadAllBytes(_installed));
    }

    [Fact]
    public void A_failing_step_is_reported_with_the_steps_done_before_it()
    {
        _processes.FailStart = new InvalidOperationException("no tray");

        var report = Install(new string[0]);

        Assert.False(report.Succeeded);
        Assert.Equal(InstallStep.StartTray, report.FailedStep);
        Assert.Equal(InstallStep.SelfTest, report.Completed.Last());
        Assert.Equal("no tray", report.Error!.Message);
        // The self-test result is kept in the report even though a later step failed.
        Assert.True(report.SelfTestPassed);
    }

    [Fact]
    public void The_link_command_is_quoted_and_the_Run_value_set_and_removed()
    {
        string exe = Path.Combine(_folder, "Program Files", InstallLocation.ExeName);

        _registrar.Register(exe);
        _registrar.SetStartWithWindows(exe, true);
        bool started = _registrar.StartsWithWindows;
        _registrar.SetStartWithWindows(exe, false);

        // The open command is read back from the key itself, to confirm that the path, which
        // contains a space, is quoted and followed by a quoted %1.
        using (var command = Registry.CurrentUser.OpenSubKey(_registryRoot + @"\Classes\quaronex-viewer\shell\open\command"))
            Assert.Equal($"\"{exe}\" \"%1\"", command!.GetValue(""));
        Assert.True(started);
        Assert.False(_registrar.StartsWithWindows);
    }
}
