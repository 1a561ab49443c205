/*
 * Downloads queued document ids one at a time and hands each result to the sign queue. Each pass
 * waits while the pipeline is paused, dequeues an id, downloads the file, and enqueues the (id,
 * stream) pair for signing. It then reports one completed download. A failure is reported as a
 * download failure, so the batch can still reach completion.
 */
using Application.Services;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public class DownloadFileWorker: WorkerBase
{
    private readonly IFileService _fileService;

    public DownloadFileWorker(IFileService fileService,
                              ILogger<DownloadFileWorker> logger, 
        IPauseCoordinator pauseCoordinator, IJobManager jobManager)
        : base(pauseCoordinator, jobManager, logger)
    {
        _fileService = fileService;
    }

    protected override async Task ExecuteStepAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PauseCoordinator.WaitIfPausedAsync(stoppingToken);
                if (!JobManager.TryGetDownloadJob(out var job))
                {
                    await Task.Delay(NoJobDelayMs, stoppingToken);
                    continue;
                }

                var downloadFileResponse = await _fileService.DownloadFileToSignAsync(job);
                // The job id becomes the name that the signed file carries through signing and
                // upload.
                JobManager.AddSignJob((job, downloadFileResponse));
                await JobManager.MarkDownloadJobCompleted(1);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // The host is stopping: no job failed.
                break;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Unhandled exception in DownloadFileWorker.");
                // The tracker counts a download failure as done in all three steps.
                await JobManager.MarkDownloadJobFailed(1);
            }
            finally
            {
                // This also runs after the idle continue, so an empty-queue poll waits
                // NoJobDelayMs plus 200 ms. When stoppingToken is cancelled, this delay throws and
                // ends the method.
                await Task.Delay(200, stoppingToken);
            } 
        }
    }
}
