/*
 * Sends over a real named pipe under a random name. A message must arrive as one line, and a send
 * to a name with no server must return false within its timeout.
 */
using System.Collections.Concurrent;

namespace QuaroNex.ViewerCompanion.Tests;

public class PipeTests
{
    [Fact]
    public void A_link_is_handed_over_the_pipe_as_one_line()
    {
        string name = "QuaroNex.Tests." + Guid.NewGuid().ToString("N");
        var received = new BlockingCollection<string>();
        using var server = new PipeMessageServer(name, received.Add);

        Assert.True(PipeMessageClient.TrySend(name, "quaronex-viewer://open?accession=A1\nquaronex-companion-control:quit", TimeSpan.FromSeconds(5)));

        Assert.True(received.TryTake(out string? message, TimeSpan.FromSeconds(5)));
        // The newline inside the message arrives as a space, so the message cannot be split into
        // two.
        Assert.Equal("quaronex-viewer://open?accession=A1 quaronex-companion-control:quit", message);
    }

    [Fact]
    public void Nobody_listening_means_no_copy_is_open()
    {
        Assert.False(PipeMessageClient.TrySend("QuaroNex.Tests." + Guid.NewGuid().ToString("N"), "x", TimeSpan.FromMilliseconds(500)));
    }
}
