/*
 * Workers await WaitIfPausedAsync with a cancellation token, while Pause and Resume control
 * IsPaused.
 */
namespace Application.Workers;

public interface IPauseCoordinator
{
    Task WaitIfPausedAsync(CancellationToken token);
    void Pause();
    void Resume();
    bool IsPaused { get; }
}
