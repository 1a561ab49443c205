/*
 * Uploads signed streams from the upload queue. It waits while the pipeline is paused and idles
 * while the queue is empty. Each success or failure is reported to JobManager, and that report may
 * finish the batch.
 */
using Application.Services;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public class UploadWorker: WorkerBase
{
    private readonly IFileService _fileService;

    public UploadWorker(
        IFileService fileService,
        ILogger<UploadWorker> logger,
        IPauseCoordinator pauseCoordinator,
        IJobManager jobManager)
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
                if (!JobManager.TryGetUploadJob(out var job))
                {
                    await Task.Delay(NoJobDelayMs, stoppingToken);
                    continue;
                }

                // job.Name is the document id that was first dequeued by the download worker.
                await _fileService.UploadSignedFileAsync(job.Stream, job.Name);
                await JobManager.MarkUploadJobCompleted(1);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // The host is stopping: no job failed.
                break;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Unhandled exception in UploadWorker.");
                // Any exception here counts as one upload failure, so the batch can still reach
                // its total.
                await JobManager.MarkUploadJobFailed(1);
            }
        }
    }
}
