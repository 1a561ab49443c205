/*
 * Shared base for the pipeline workers. It holds the pause coordinator, job manager, logger and
 * idle poll delay, and runs the subclass loop from ExecuteAsync.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public abstract class WorkerBase: BackgroundService
{
    protected readonly IPauseCoordinator PauseCoordinator;
    protected readonly IJobManager JobManager;
    protected readonly ILogger<WorkerBase> Logger;
    /// <summary>
    /// Defaults to 200 ms. None of the workers shown pass their own value.
    /// </summary>
    protected readonly int NoJobDelayMs;


    protected abstract Task ExecuteStepAsync(CancellationToken stoppingToken);

    protected WorkerBase(IPauseCoordinator pauseCoordinator, IJobManager jobManager, ILogger<WorkerBase> logger, int noJobDelayMs = 200)
    {
        Logger = logger;
        PauseCoordinator = pauseCoordinator;
        JobManager = jobManager;
        NoJobDelayMs = noJobDelayMs;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Task.Yield returns control to the host before the loop starts, so a worker whose loop
        // runs synchronously at first does not hold up the other services' startup.
        await Task.Yield();
        await ExecuteStepAsync(stoppingToken);
    }
}
