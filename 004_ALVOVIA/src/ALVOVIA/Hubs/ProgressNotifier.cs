/*
 * Sends the signing pipeline's progress to every page connected to ProgressHub: each step's
 * counts, the overall map, error texts and the final success and failure counts.
 */
using Application.Workers;
using Microsoft.AspNetCore.SignalR;

namespace ALVOVIA.Hubs;

public class ProgressHub : Hub
{
}

public class ProgressNotifier : IProgressNotifier
{
    private readonly IHubContext<ProgressHub> _hub;

    public ProgressNotifier(IHubContext<ProgressHub> hub)
    {
        _hub = hub;
    }

    public Task NotifyStepProgressAsync(string stepName, int current, int total)
        => _hub.Clients.All.SendAsync("StepProgress", stepName, current, total);

    public Task NotifyOverallProgressAsync(Dictionary<string, (int completed, int total)> progressMap)
        => _hub.Clients.All.SendAsync("OverallProgress",
            progressMap.ToDictionary(p => p.Key, p => new { p.Value.completed, p.Value.total }));

    public Task NotifyErrorAsync(string errorMessage)
        => _hub.Clients.All.SendAsync("Error", errorMessage);

    public Task NotifyCompleteAsync(int successCount, int errorCount)
        => _hub.Clients.All.SendAsync("Complete", successCount, errorCount);
}
