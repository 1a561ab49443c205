/*
 * Queues jobs for three stages: download takes batches of ids, while sign and upload take pairs of
 * a file name and a PDF stream. Workers take jobs through TryGet, whose bool says whether one
 * came out, and report stage counts asynchronously.
 */
using System.Collections.Concurrent;

namespace Application.Workers;

public interface IJobManager
{
    Task MarkDownloadJobCompleted(int completed);
    Task MarkDownloadJobFailed(int failed);
    Task MarkSignJobCompleted(int completed);
    Task MarkSignJobFailed(int failed);
    Task MarkUploadJobCompleted(int completed);
    Task MarkUploadJobFailed(int failed);

    void AddDownloadJob(List<string> jobIds);
    void AddSignJob((string Name, Stream Stream) record);
    void AddUploadJob((string Name, Stream Stream) record);
    bool TryGetDownloadJob(out string jobId);
    bool TryGetSignJob(out (string Name, Stream Stream) record);
    bool TryGetUploadJob(out (string Name, Stream Stream) record);
    void Reset();
    (int success, int failure) GetSuccessAndFailureCount();
}
