/*
 * Contract for an HTTP API client that makes GET and POST calls returning a typed result, nothing,
 * or a downloaded stream. Each call adds a bearer token unless useBearer is false and can attach
 * extra headers. The last overload posts raw HttpContent instead of an object body.
 */
namespace Application.Common.Interfaces;

public interface IApiClient
{
    Task<T> GetAsync<T>(string path, object? queryParams = null, bool useBearer = true,
        Dictionary<string, string>? customHeaders = null);

    Task GetAsync(string path, object? queryParams = null, bool useBearer = true,
        Dictionary<string, string>? customHeaders = null);

    Task<T> PostAsync<T>(string path, object? body = null, bool useBearer = true,
        Dictionary<string, string>? customHeaders = null);

    Task PostAsync(string path, object? body = null, bool useBearer = true,
        Dictionary<string, string>? customHeaders = null);

    Task<Stream> PostDownloadAsync(string path, object? body = null, bool useBearer = true,
        Dictionary<string, string>? customHeaders = null);

    Task PostAsync(string path, HttpContent content, bool useBearer = true,
        Dictionary<string, string>? customHeaders = null);
}
