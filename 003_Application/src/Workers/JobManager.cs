/*
 * Owns the three in-memory queues that link the download, sign and upload workers, and turns each
 * completion or failure into tracker updates and notifier calls. AddDownloadJob starts a batch by
 * setting all three step totals to the number of ids. Each Mark method increments the tracker,
 * then pushes step and overall progress. When the tracker reports every step finished, JobManager
 * takes the success and failure totals, resets the tracker and sends the totals. The queues are
 * concurrent, so each worker dequeues safely from its own thread.
 */
using System.Collections.Concurrent;

namespace Application.Workers;

public class JobManager : IJobManager
{
    private readonly IProgressTracker _progressTracker;
    private readonly IProgressNotifier _progressNotifier;
    private readonly object _completionLock = new();

    // Job queues
    private readonly ConcurrentQueue<string> _downloadJobs = new();
    /// <summary>
    /// Each record carries its stream from one step to the next. Reset clears these queues without
    /// disposing the streams.
    /// </summary>
    private readonly ConcurrentQueue<(string Name, Stream Stream)> _signJobs = new();
    private readonly ConcurrentQueue<(string Name, Stream Stream)> _uploadJobs = new();

    // Tên step dùng chung
    private const string DownloadStep = "tai_du_lieu";
    /// <summary>
    /// These names must match the literal keys in ProgressTracker. An unmatched name is silently
    /// ignored there.
    /// </summary>
    private const string SignStep = "ky_so";
    private const string UploadStep = "gui_file";

    public JobManager(IProgressTracker progressTracker, IProgressNotifier progressNotifier)
    {
        _progressTracker = progressTracker;
        _progressNotifier = progressNotifier;
    }

    // --- QUẢN LÝ HÀNG ĐỢI (QUEUES) ---

    public void AddDownloadJob(List<string> jobIds)
    {
        var count = jobIds.Count;
        // Every document passes through all three steps, so all totals equal the count: 5 ids give
        // totals (5, 5, 5). A second call zeroes the counters but keeps items that are already
        // queued.
        _progressTracker.Initialize(count, count, count);
        foreach (var id in jobIds)
            _downloadJobs.Enqueue(id);
    }

    public async Task MarkDownloadJobCompleted(int completed)
    {
        _progressTracker.IncrementStepProgress(DownloadStep, completed);
        await UpdateProgressAsync(DownloadStep);
    }

    /// <summary>
    /// All three steps are re-notified because a download failure advances the done count of each
    /// of them.
    /// </summary>
    public async Task MarkDownloadJobFailed(int failed)
    {
        _progressTracker.IncrementFailure(DownloadStep, failed);
        await UpdateProgressAsync(DownloadStep);
        await UpdateProgressAsync(SignStep);
        await UpdateProgressAsync(UploadStep);
    }

    public async Task MarkSignJobCompleted(int completed)
    {
        _progressTracker.IncrementStepProgress(SignStep, completed);
        await UpdateProgressAsync(SignStep);
        await UpdateProgressAsync(UploadStep);
    }

    /// <summary>
    /// A document that fails to sign is never uploaded, so the upload step is re-notified too.
    /// </summary>
    public async Task MarkSignJobFailed(int failed)
    {
        _progressTracker.IncrementFailure(SignStep, failed);
        await UpdateProgressAsync(SignStep);
        await UpdateProgressAsync(UploadStep);
    }

    public async Task MarkUploadJobCompleted(int completed)
    {
        _progressTracker.IncrementStepProgress(UploadStep, completed);
        await UpdateProgressAsync(UploadStep);
    }

    public async Task MarkUploadJobFailed(int failed)
    {
        _progressTracker.IncrementFailure(UploadStep, failed);
        await UpdateProgressAsync(UploadStep);
    }

    public void AddSignJob((string Name, Stream Stream) record)
    {
        _signJobs.Enqueue(record);
    }

    public void AddUploadJob((string Name, Stream Stream) record)
    {
        _uploadJobs.Enqueue(record);
    }

    public bool TryGetDownloadJob(out string job)
    {
        return _downloadJobs.TryDequeue(out job);
    }

    public bool TryGetSignJob(out (string Name, Stream Stream) record)
    {
        return _signJobs.TryDequeue(out record);
    }

    public bool TryGetUploadJob(out (string Name, Stream Stream) record)
    {
        return _uploadJobs.TryDequeue(out record);
    }

    // --- RESET ---
    public void Reset()
    {
        // Items that a worker already dequeued still finish and report after this Reset.
        _progressTracker.Reset();
        _downloadJobs.Clear();
        _signJobs.Clear();
        _uploadJobs.Clear();
    }

    // --- HELPER ---
    private async Task UpdateProgressAsync(string stepName)
    {
        // A single snapshot feeds both notifications, so the step value and the overall values
        // agree.
        var snapshot = _progressTracker.GetProgressSnapshot();
        // A step missing from the snapshot is reported as (0, 0).
        var (done, total) = snapshot.GetValueOrDefault(stepName, (0, 0));
        await _progressNotifier.NotifyStepProgressAsync(stepName, done, total);
        await _progressNotifier.NotifyOverallProgressAsync(snapshot);

        // Example with 2 documents, one uploaded and one failed download: download 1+1 ≥ 2, sign
        // 1+1 ≥ 2, upload 1+0+1 ≥ 2. The batch completes and reports (1, 1).
        // Only the one caller that finds the batch finished, before it was reset, reports it.
        bool completed;
        (int success, int failure) counts = default;
        lock (_completionLock)
        {
            completed = _progressTracker.IsCompleted();
            if (completed)
            {
                counts = _progressTracker.GetSuccessAndFailureCount();
                // Reset sau khi hoàn thành
                _progressTracker.Reset();
            }
        }
        if (completed)
            await _progressNotifier.NotifyCompleteAsync(counts.success, counts.failure);
    }

    public (int, int) GetSuccessAndFailureCount()
    {
        return _progressTracker.GetSuccessAndFailureCount();
    }
}
