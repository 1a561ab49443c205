/*
 * Sends progress to the user: counts for each step, a map from step name to completed and total,
 * error messages, and final success and error counts.
 */
namespace Application.Workers;

public interface IProgressNotifier
{
    Task NotifyStepProgressAsync(string stepName, int current, int total);
    Task NotifyOverallProgressAsync(Dictionary<string, (int completed, int total)> progressMap);
    Task NotifyErrorAsync(string errorMessage);
    Task NotifyCompleteAsync(int successCount, int errorCount);
}
