/*
 * Lets a controller hold workers between chunks. Pause installs an unfinished completion source,
 * WaitIfPausedAsync hands its task to workers, and Resume completes it so all waiting workers
 * continue.
 */
namespace Brarivo.Core.Networking;

/// <summary>Cooperative pause point that transfer workers wait on between chunks.</summary>
public sealed class PauseGate
{
    private volatile System.Threading.Tasks.TaskCompletionSource _resumed = CompletedSource();

    public bool IsPaused { get; private set; }

    public void Pause()
    {
        lock (this)
        {
            if (IsPaused)
            {
                return;
            }
            IsPaused = true;
            // Continuations run asynchronously so that Resume, which completes this source under
            // the lock, does not run the waiting workers' code inline.
            _resumed = new System.Threading.Tasks.TaskCompletionSource(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void Resume()
    {
        lock (this)
        {
            if (!IsPaused)
            {
                return;
            }
            IsPaused = false;
            _resumed.TrySetResult();
        }
    }

    /// <summary>
    /// A worker that checks just before Pause passes this time and waits at its next call;
    /// cancellation ends only that worker's wait.
    /// </summary>
    public System.Threading.Tasks.Task WaitIfPausedAsync(System.Threading.CancellationToken cancellationToken)
        => IsPaused ? _resumed.Task.WaitAsync(cancellationToken) : System.Threading.Tasks.Task.CompletedTask;

    private static System.Threading.Tasks.TaskCompletionSource CompletedSource()
    {
        var source = new System.Threading.Tasks.TaskCompletionSource();
        source.SetResult();
        return source;
    }
}
