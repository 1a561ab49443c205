/*
 * This Serilog sink forwards each log event to a backend endpoint. Every event is rendered with
 * the same text template as the file log, wrapped in a one-item LogError list with the session
 * user and IP, and posted without the bearer token.
 */
using ALVOVIA.Models;
using Serilog.Core;
using Serilog.Events;
using Application.Common.Interfaces;
using System;
using System.IO;
using Serilog.Formatting.Display;
using Application.Storages;

namespace ALVOVIA.Utilities;
public class ApiLogSink : ILogEventSink
{
    private readonly IApiClient _apiClient;
    private readonly string _endpoint;

    public ApiLogSink(IApiClient apiClient, string endpoint)
    {
        _apiClient = apiClient;
        _endpoint = endpoint;
    }

    public void Emit(LogEvent logEvent)
    {
        // The post runs fire-and-forget, so the logging call never waits on the network. Uploads
        // may therefore finish out of order.
        _ = Task.Run(async () =>
        {
            await SendLogAsync(logEvent);
        });
    }

    private async Task SendLogAsync(LogEvent logEvent)
    {
        var formatter = new MessageTemplateTextFormatter(
            "[{Timestamp:yyyy-MM-dd HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}", null
        );

        try
        {
            using var sw = new StringWriter();
            formatter.Format(logEvent, sw);
            var logText = sw.ToString();
            // UserID and IpAddress remain null when no session user is present.
            LogError log = new LogError()
            {
                LogContent = logText,
                CreateDate = DateTime.Now, 
                UserID = AppSession.Instance?.User?.UserID?.ToString(),
                IpAddress = AppSession.Instance?.User?.IpAddress
            };



            // This call skips the bearer token and authenticates with an ApiKey header instead.
            await _apiClient.PostAsync(_endpoint, new List<LogError> { log }, false, new Dictionary<string, string>
            {
                ["ApiKey"] = "YOUR_API_KEY",
            });
        }
        catch (Exception ex)
        {
            // Errors go to standard error rather than through Serilog, which would send them back
            // into this sink.
            Console.Error.WriteLine($"[ApiLogSink] Upload log lỗi: {ex.Message}");
        }
    }
}
