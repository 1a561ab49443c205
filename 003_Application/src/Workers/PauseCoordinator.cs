/*
 * Lets all workers block while paused and continue together. Pause installs a fresh
 * TaskCompletionSource that waiters await, and Resume completes it, releasing every waiter at
 * once.
 */
namespace Application.Workers;

public class PauseCoordinator : IPauseCoordinator
{
    // TaskCompletionSource allows async waiting until resumed.
    private volatile TaskCompletionSource<bool> _resumeTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _isPaused;
    
    public bool IsPaused => _isPaused;
    public void Pause()
    {
        // A repeated Pause keeps the current source, so earlier waiters are still released by the
        // next Resume.
        if (_isPaused) return;
        // A completed source cannot be reset, so each pause needs a new one, installed before the
        // flag so that a worker that sees the flag awaits it.
        // RunContinuationsAsynchronously keeps waiter continuations from running inline inside
        // Resume.
        _resumeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _isPaused = true;
    }

    public void Resume()
    {
        _isPaused = false;
        _resumeTcs.TrySetResult(true);
    }

    public Task WaitIfPausedAsync(CancellationToken token)
    {
        if (!_isPaused)
            return Task.CompletedTask;

        // WaitAsync lets a cancelled token end this caller's wait without completing the shared
        // source.
        return _resumeTcs.Task.WaitAsync(token);
    }
}
