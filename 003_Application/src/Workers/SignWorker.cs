/*
 * Takes downloaded documents off the sign queue, signs each one with the current token session,
 * and queues the signed stream for upload under the same name. For every job, the session comes
 * from the session store and the time-stamp client is attached through the shared
 * SignRequestBuilder. A job that fails to sign is counted as a sign failure. An
 * InvalidTokenException also pauses every worker and reports the message, so nothing proceeds
 * until Resume is called. Other exceptions are logged.
 */
using Application.Services;
using Application.Storages;
using Core.Exceptions;
using Core.Interfaces;
using iText.Signatures;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public class SignWorker : WorkerBase
{
    private readonly IPkcs11Service _pkcs11Service;
    private readonly ISignSessionStore _sessionStore;
    private readonly IProgressNotifier _progressNotifier;
    private readonly SignRequestBuilder _signRequestBuilder;
    private readonly ITSAClient _tsaClient;

    public SignWorker(IPkcs11Service pkcs11Service,
                      ISignSessionStore sessionStore,
                      IProgressNotifier progressNotifier,
                      ILogger<SignWorker> logger,
                      IPauseCoordinator pauseCoordinator,
                      IJobManager jobManager,
                      SignRequestBuilder signRequestBuilder,
                      ITSAClient tsaClient)
        : base(pauseCoordinator, jobManager, logger)
    {
        _pkcs11Service = pkcs11Service;
        _progressNotifier = progressNotifier;
        _sessionStore = sessionStore;
        _signRequestBuilder = signRequestBuilder;
        _tsaClient = tsaClient;
    }

    protected override async Task ExecuteStepAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            (string Name, Stream Stream) job = default;
            try
            {
                await PauseCoordinator.WaitIfPausedAsync(stoppingToken);
                if (!JobManager.TryGetSignJob(out job))
                {
                    await Task.Delay(NoJobDelayMs, stoppingToken);
                    continue;
                }

                // This returns whatever SetSession last stored, or null after Clear.
                var session = _sessionStore.GetSession();
                _signRequestBuilder
                    .WithTsa(_tsaClient)
                    .WithInputPdf(job.Stream)
                    .WithTokenContext(session.Session, session.PrivateKey, session.Certificates);

                var signRequest = _signRequestBuilder.Build();
                // SignFile is synchronous, so this worker's thread is held for the whole token
                // operation.
                var signedStream = _pkcs11Service.SignFile(signRequest);

                JobManager.AddUploadJob((job.Name, signedStream));
                await JobManager.MarkSignJobCompleted(1);
            }
            catch (InvalidTokenException ex)
            {
                Logger.LogError(ex, "Unhandled exception in SignWorker.");
                // Download, sign and upload all stop at their next WaitIfPausedAsync check. The
                // dequeued job is not put back on the queue; it counts as failed.
                PauseCoordinator.Pause();
                await _progressNotifier.NotifyErrorAsync(ex.Message);
                if (job.Stream != null) await JobManager.MarkSignJobFailed(1);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // The host is stopping: nothing failed.
                break;
            }
            catch (Exception e)
            {
                // There is no delay here, so the loop retries at once.
                Logger.LogError(e, "Unhandled exception in SignWorker.");
                if (job.Stream != null) await JobManager.MarkSignJobFailed(1);
            }
        }
    }
}
