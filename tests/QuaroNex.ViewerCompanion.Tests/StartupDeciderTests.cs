/*
 * Feeds argument lists and program paths to StartupDecider.Decide and compares the whole
 * StartupDecision record, so every field is checked at once.
 */
namespace QuaroNex.ViewerCompanion.Tests;

public class StartupDeciderTests
{
    private const string Installed = "/home/user/.local/share/QuaroNex/ViewerCompanion/app/QuaroNex.ViewerCompanion.exe";
    private const string Downloaded = "/home/user/Downloads/QuaroNex.ViewerCompanion.exe";

    /// <summary>
    /// The columns are the program's path, the arguments split on spaces, then the expected action,
    /// autostart, start from the install folder and silent. A plain start from Downloads installs
    /// with autostart, and flags match in any case. An unknown or repeated flag, and --self-test,
    /// become a Command for Program to handle.
    /// </summary>
    [Theory]
    [InlineData(Downloaded, "", StartupAction.Install, true, false, false)]
    [InlineData(Installed, "", StartupAction.RunTray, false, false, false)]
    [InlineData(Downloaded, "--install --no-autostart --silent", StartupAction.Install, false, false, true)]
    [InlineData(Installed, "--INSTALL", StartupAction.Install, true, true, false)]
    [InlineData(Downloaded, "--install --bogus", StartupAction.Command, false, false, false)]
    [InlineData(Downloaded, "--install --silent --silent", StartupAction.Command, false, false, false)]
    [InlineData(Downloaded, "--tray", StartupAction.RunTray, false, false, false)]
    [InlineData(Downloaded, "--self-test", StartupAction.Command, false, false, false)]
    public void Each_start_comes_to_one_decision(string exe, string args, StartupAction action,
                                                 bool autostart, bool fromInstallFolder, bool silent)
    {
        var decision = StartupDecider.Decide(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), exe, Installed);

        Assert.Equal(new StartupDecision(action, autostart, fromInstallFolder, null, silent), decision);
    }

    [Fact]
    public void Anything_but_a_flag_is_a_link_for_the_receiver_to_judge()
    {
        // A single argument that is not a flag gives OpenLink, with the text in Url and every
        // other field at its default.
        var decision = StartupDecider.Decide(new[] { "quaronex-viewer://open?accession=A1" }, Installed, Installed);

        Assert.Equal(new StartupDecision(StartupAction.OpenLink, Url: "quaronex-viewer://open?accession=A1"), decision);
    }
}
