/*
 * One log entry as ApiLogSink posts it to the API's log endpoint.
 */
namespace ALVOVIA.Models;

public class LogError
{
    public string LogContent { get; set; }
    public DateTime CreateDate { get; set; }
    public string? UserID { get; set; }
    public string? IpAddress { get; set; }
}
