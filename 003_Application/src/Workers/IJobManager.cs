/*
 * Queues jobs for three stages: download takes batches of ids, while sign and upload take pairs of
 * a records string and a PDF stream. Workers take jobs through TryGet, whose bool says whether one
 * came out, and report stage counts asynchronously.
 */
using System.Collections.Concurrent;

namespace Application.Workers;

public interface IJobManager
{
    Task MarkDownloadJobCompleted(int completed);
    Task MarkDonwloadJobFailed(int failed);
    Task MarkSignJobCompleted(int completed);
    Task MarkUploadJobCompleted(int completed);
    Task MarkUploadJobFailed(int failed);

    void AddDownloadJob(List<string> jobIds);
    void AddSignJob((string, Stream) record);
    void AddUploadJob((string records, Stream pdfStream) record);
    bool TryGetDownloadJob(out string jobId);
    bool TryGetSignJob(out (string records, Stream pdfStream) record);
    bool TryGetUploadJob(out (string records, Stream pdfStream) record);
    void Reset();
    (int success, int failure) GetSuccessAndFailureCount();
}
