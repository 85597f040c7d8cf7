/*
 * Checks that FileLaunchLog moves a full log to a ".1" file and starts a new one. Also checks that
 * Messages gives a translation where it has one, English where it has none, and the key itself for
 * an unknown message.
 */
namespace QuaroNex.ViewerCompanion.Tests;

public class LogAndMessagesTests
{
    [Fact]
    public void A_full_log_is_moved_aside_and_a_new_one_started()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        string path = Path.Combine(folder, "companion.log");
        // With maxBytes at 100, the first long line alone fills the log, so the lines after it
        // land in a new file while it sits in path + ".1".
        var log = new FileLaunchLog(path, maxBytes: 100);

        log.Info("first line, long enough to pass the limit of one hundred bytes on its own");
        log.Info("second");
        log.Error("third", new FileNotFoundException("gone", "a.exe"));

        Assert.Contains("first line", File.ReadAllText(path + ".1"));
        Assert.DoesNotContain("first line", File.ReadAllText(path));
        Assert.Contains("ERROR third (FileNotFoundException: gone [a.exe])", File.ReadAllText(path));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Messages_fall_back_to_English()
    {
        try
        {
            Messages.Language = "pt-BR";
            Assert.Equal("Sair", Messages.Get("tray_exit"));
            Messages.Language = "zh-TW";
            Assert.Equal("Exit", Messages.Get("tray_exit"));
            Messages.Language = "xx";
            Assert.Equal("en", Messages.Language);
            Assert.Equal("no_such_message", Messages.Get("no_such_message"));
        }
        finally
        {
            // Language is one setting for the whole process, so it is put back to "en" even when
            // an assertion fails.
            Messages.Language = "en";
        }
    }
}
