using System.Diagnostics;
using System.Security.Principal;
using System.Threading;

namespace QuaroNex.ViewerCompanion;

/// <summary>
/// The name a running copy is found by. It carries the user and the session, so copies of other
/// users and sessions are never found.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class InstanceNames
{
    /// <summary>
    /// Example: "QuaroNex.ViewerCompanion.{sid}.1" in session 1. Without a SID the user name stands
    /// in, and the session id keeps two logons of one user apart.
    /// </summary>
    public static string ForCurrentSession()
    {
        string sid;
        try
        {
            sid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        }
        catch (NotImplementedException)
        {
            // Mono has no Windows identity.
            sid = Environment.UserName;
        }
        return $"QuaroNex.ViewerCompanion.{sid}.{Process.GetCurrentProcess().SessionId}";
    }
}

/// <summary>
/// Guarantees a single process owns the companion, so a stray double-click opens no second window.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class InstanceGate : IDisposable
{
    private readonly Mutex _mutex;

    private InstanceGate(Mutex mutex, bool isPrimary)
    {
        _mutex = mutex;
        IsPrimary = isPrimary;
    }

    public bool IsPrimary { get; }

    public static InstanceGate Acquire(string name)
    {
        // "Local\" keeps the name per session. When the name already exists, createdNew is false
        // and this thread does not get ownership, even though it asked for it.
        var mutex = new Mutex(initiallyOwned: true, @"Local\" + name, out bool createdNew);
        return new InstanceGate(mutex, createdNew);
    }

    public void Dispose()
    {
        // Only the creator holds the mutex. ReleaseMutex succeeds only on the thread that called
        // Acquire; on any other thread it throws.
        if (IsPrimary)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Never owned it, so there is nothing to release.
            }
        }

        _mutex.Dispose();
    }
}

/// <summary>
/// A per-user named pipe that carries one line of text between instances, so a second copy started
/// with a new link can hand its work to this one and exit straight away.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class PipeMessageServer : IDisposable
{
    /// <summary>The longest message the receiver will read.</summary>
    public const int MaxMessageChars = 2112;

    /// <summary>
    /// One client is served at a time, so a client that connects and sends no newline is dropped
    /// after 3 s instead of blocking later senders.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(3);

    private readonly string _pipeName;
    private readonly Action<string> _onMessage;
    private readonly ILaunchLog _log;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public PipeMessageServer(string pipeName, Action<string> onMessage, ILaunchLog? log = null)
    {
        _pipeName = pipeName;
        _onMessage = onMessage;
        _log = log ?? NullLaunchLog.Instance;
        // The loop runs on the thread pool, so _onMessage is called there and not on the thread
        // that built this server.
        _loop = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // A fresh instance each round, disposed after one message. -1 allows unlimited
                // instances, so creating the next one does not clash with one still closing.
                using var server = new System.IO.Pipes.NamedPipeServerStream(
                    _pipeName,
                    System.IO.Pipes.PipeDirection.In,
                    maxNumberOfServerInstances: -1,
                    System.IO.Pipes.PipeTransmissionMode.Byte,
                    System.IO.Pipes.PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                string? line = await ReadLineAsync(server, _stop.Token).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(line))
                {
                    _onMessage(line);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.Error("The instance pipe failed", ex);
                try
                {
                    await Task.Delay(250, _stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    private static async Task<string?> ReadLineAsync(System.IO.Stream stream, CancellationToken stop)
    {
        // Either Dispose or the 3 s timeout ends the read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        timeout.CancelAfter(ReadTimeout);

        var builder = new System.Text.StringBuilder();
        // The decoder keeps state between reads, so a UTF-8 character split across two 256-byte
        // reads still decodes whole. 512 chars is more than 256 bytes can yield.
        var decoder = System.Text.Encoding.UTF8.GetDecoder();
        var bytes = new byte[256];
        var chars = new char[512];

        try
        {
            while (true)
            {
                int read = await stream.ReadAsync(bytes, timeout.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                int charCount = decoder.GetChars(bytes, 0, read, chars, 0);
                for (int i = 0; i < charCount; i++)
                {
                    if (chars[i] == '\n')
                    {
                        // Only the first line counts; bytes after the newline are ignored. A
                        // trailing \r from a CRLF sender is removed.
                        return builder.ToString().TrimEnd('\r');
                    }

                    builder.Append(chars[i]);
                    // At 2113 characters the message is refused.
                    if (builder.Length > MaxMessageChars)
                    {
                        return null;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            return null;
        }

        // A sender that closes without a newline still delivers its text.
        return builder.Length == 0 ? null : builder.ToString().TrimEnd('\r');
    }

    public void Dispose()
    {
        _stop.Cancel();
        try
        {
            // Waits at most 2 s for the loop to end.
            _loop.Wait(System.TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
        }
        _stop.Dispose();
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class PipeMessageClient
{
    /// <summary>
    /// Carries one line to the named instance. Returns false when nobody is listening within the
    /// timeout, which is how a caller tells that no copy is open rather than treating silence as
    /// delivery.
    /// </summary>
    public static bool TrySend(string pipeName, string message,
                               System.TimeSpan timeout)
    {
        try
        {
            using var client = new System.IO.Pipes.NamedPipeClientStream(
                ".", pipeName, System.IO.Pipes.PipeDirection.Out);

            // Throws TimeoutException when no server accepts in time; it is caught below as false.
            client.Connect((int)timeout.TotalMilliseconds);

            // Newlines are the framing, so one in the message would deliver two of them.
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(
                message.Replace('\r', ' ').Replace('\n', ' ') + "\n");
            client.Write(payload, 0, payload.Length);
            client.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or System.IO.IOException
                                        or UnauthorizedAccessException)
        {
            // False on timeout, a broken pipe or refused access, so the caller treats the message
            // as undelivered.
            return false;
        }
    }
}
