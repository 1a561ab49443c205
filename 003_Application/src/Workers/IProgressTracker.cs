/*
 * Counts finished and failed work for each step against the totals given to Initialize. It also
 * returns snapshots keyed by step name, which suit overall progress reports.
 */
namespace Application.Workers;

public interface IProgressTracker
{
    bool IsCompleted();
    Dictionary<string, (int Done, int Total)> GetProgressSnapshot();
    void IncrementStepProgress(string step, int incrementDone);
    void IncrementFailure(string step, int incrementFailure);
    void Initialize(int totalDownloaded, int totalSigned, int totalUploaded);
    void Reset();
    (int success, int failure) GetSuccessAndFailureCount();
}
