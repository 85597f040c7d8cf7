/*
 * Checks CompanionSettings.Load against real files in a temporary folder that is new for each test
 * and deleted by Dispose. A full file must be read with its camel-case keys and enum names in any
 * case. A file that cannot be read must give the defaults and put a line in the log.
 */
namespace QuaroNex.ViewerCompanion.Tests;

public sealed class CompanionSettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Settings_are_read_from_settings_json()
    {
        string path = Path.Combine(_folder, "settings.json");
        // "inteleviewer", "COM" and "never" bind despite their case because of the string enum
        // converter. The TimeSpan is written as "hh:mm:ss". inteleBrowserUrl is left out, so it
        // keeps its empty default.
        File.WriteAllText(path, @"{
            ""viewer"": ""inteleviewer"", ""inteleViewerLaunch"": ""COM"", ""inteleViewerBaseUrl"": ""https://iv.test"",
            ""logon"": ""never"", ""startTimeout"": ""00:00:45"", ""voyagerPath"": ""C:\\Voyager\\VoyagerWorkstation.exe"",
            ""pacs"": [ { ""code"": ""north"", ""viewer"": ""Voyager"" } ] }");

        var settings = CompanionSettings.Load(NullLaunchLog.Instance, path);

        Assert.Equal(ViewerKind.InteleViewer, settings.Viewer);
        Assert.Equal(InteleViewerLaunchMode.Com, settings.InteleViewerLaunch);
        Assert.Equal("https://iv.test", settings.InteleViewerBaseUrl);
        Assert.Equal(LogonMode.Never, settings.Logon);
        Assert.Equal(TimeSpan.FromSeconds(45), settings.StartTimeout);
        Assert.Equal(@"C:\Voyager\VoyagerWorkstation.exe", settings.VoyagerPath);
        Assert.Equal("", settings.InteleBrowserUrl);
        Assert.Equal(ViewerKind.Voyager, settings.FindPacs("north")!.Viewer);
        Assert.Null(settings.FindPacs("south"));
        Assert.Null(settings.FindPacs(null));
    }

    [Fact]
    public void A_file_that_cannot_be_read_is_logged_and_the_defaults_used()
    {
        string path = Path.Combine(_folder, "settings.json");
        // An enum name that matches no value makes the deserializer throw JsonException, one of
        // the errors Load catches and logs.
        File.WriteAllText(path, "{ \"viewer\": \"nonesuch\" }");
        var log = new FileLaunchLog(Path.Combine(_folder, "companion.log"));

        var settings = CompanionSettings.Load(log, path);

        Assert.Equal(new CompanionSettings().Viewer, settings.Viewer);
        Assert.Equal(LogonMode.Auto, settings.Logon);
        Assert.Contains("could not be read; using the defaults", File.ReadAllText(Path.Combine(_folder, "companion.log")));
    }
}
