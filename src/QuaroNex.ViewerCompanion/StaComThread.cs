using System.Collections.Concurrent;

namespace QuaroNex.ViewerCompanion;

/// <summary>
/// One single-threaded apartment for COM. A COM object belongs to the thread that created it, so
/// all the work given here runs on this one thread, a piece at a time and in order.
/// </summary>
internal sealed class StaComThread : IStaRunner, IDisposable
{
    private readonly BlockingCollection<Action> _work = new();
    private readonly Thread _thread;

    public StaComThread()
    {
        _thread = new Thread(() =>
        {
            foreach (Action work in _work.GetConsumingEnumerable())
            {
                // Work queued by RunAsync catches its own exceptions, so one failure never ends
                // this loop.
                work();
            }
        })
        {
            // A background thread does not keep the process alive on exit.
            IsBackground = true,
            Name = "STA for COM"
        };
        // The apartment must be set before Start.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    /// <summary>Queues the work; the task completes with its result or its exception.</summary>
    public Task<T> RunAsync<T>(Func<T> work)
    {
        // Continuations run off this thread, so awaiting code never holds up the queue.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _work.Add(() =>
        {
            try
            {
                done.SetResult(work());
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        return done.Task;
    }

    /// <summary>Lets the work already queued finish, then ends the thread. Work queued after this
    /// is refused with an InvalidOperationException.</summary>
    public void Dispose()
    {
        _work.CompleteAdding();
        // Blocks until any COM call already in progress returns.
        _thread.Join();
    }
}
