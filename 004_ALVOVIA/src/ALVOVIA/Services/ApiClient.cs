/*
 * Sends JSON requests to the backend through the configured HttpClient and unwraps the ApiResponse
 * envelope into the caller's type. Each public method builds a request from a relative path and
 * adds the bearer token from the cookie when allowed, plus any extra headers. The reply then
 * passes through HandleResponse, which turns non-success statuses and envelopes flagged isError
 * into exceptions. PostDownloadAsync skips the envelope and returns the raw body buffered in
 * memory.
 */
using Application.Common.Exceptions;
using Application.Common.Interfaces;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
namespace ALVOVIA.Services;

public class ApiClient : IApiClient
{
    private readonly HttpClient        _client;
    private readonly IAccessTokenStorage _tokenStorage;

    public ApiClient(HttpClient client, IAccessTokenStorage tokenStorage)
    {
        _client       = client;
        _tokenStorage = tokenStorage;
    }

    // ------------------------------------------------------------------ //
    //  GET                                                                //
    // ------------------------------------------------------------------ //
    public Task<T> GetAsync<T>(string path, object? queryParams = null,
                               bool useBearer = true,
                               Dictionary<string, string>? customHeaders = null)
    {
        // GET sends no body, so every parameter travels in the query string.
        var url = AppendQuery(path, queryParams);
        return SendAsync<T>(HttpMethod.Get, url, null, useBearer, customHeaders);
    }

    /// <summary>
    /// The payload is read as object and discarded, but HTTP and envelope errors still throw.
    /// </summary>
    public Task GetAsync(string path, object? queryParams = null,
                         bool useBearer = true,
                         Dictionary<string, string>? customHeaders = null)
        => GetAsync<object>(path, queryParams, useBearer, customHeaders);

    // ------------------------------------------------------------------ //
    //  POST                                                               //
    // ------------------------------------------------------------------ //
    public Task<T> PostAsync<T>(string path, object? body = null,
                                bool useBearer = true,
                                Dictionary<string, string>? customHeaders = null)
        => SendAsync<T>(HttpMethod.Post, path, body, useBearer, customHeaders);

    public Task PostAsync(string path, object? body = null,
                          bool useBearer = true,
                          Dictionary<string, string>? customHeaders = null)
        => PostAsync<object>(path, body, useBearer, customHeaders);

    // ------------------------------------------------------------------ //
    //  Core sender                                                        //
    // ------------------------------------------------------------------ //
    private async Task<T> SendAsync<T>(HttpMethod method, string url,
                                       object? body, bool useBearer,
                                       Dictionary<string, string>? customHeaders)
    {
        // A new message is built per call because an HttpRequestMessage cannot be sent twice.
        var request = new HttpRequestMessage(method, url);

        if (useBearer)
        {
            var token = _tokenStorage.GetToken();
            // With a blank token the request goes out without an Authorization header, and the
            // backend decides whether to reject it.
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);
        }

        // custom headers
        if (customHeaders != null)
            foreach (var (key, value) in customHeaders)
                request.Headers.TryAddWithoutValidation(key, value);

        // Newtonsoft's default settings keep the C# member names, so inputData and Status are sent
        // with exactly that casing.
        if (body != null)
        {
            var json = JsonConvert.SerializeObject(body);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        // The response is disposed only after HandleResponse has read its body.
        using var response = await _client.SendAsync(request);
        return await HandleResponse<T>(response);
    }



    public async Task<Stream> PostDownloadAsync(string path, object? body = null,
                                  bool useBearer = true,
                                  Dictionary<string, string>? customHeaders = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path);

        if (useBearer)
        {
            var token = _tokenStorage.GetToken();
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);
        }

        if (customHeaders != null)
            foreach (var (key, value) in customHeaders)
                request.Headers.TryAddWithoutValidation(key, value);

        if (body != null)
        {
            var json = JsonConvert.SerializeObject(body);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        // This returns as soon as the headers arrive, and the body is streamed afterwards in the
        // copy below.
        using HttpResponseMessage response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

        // A non-success status throws HttpRequestException before any body is read.
        response.EnsureSuccessStatusCode();
        var result = new MemoryStream();
        await response.Content.CopyToAsync(result);        
        // The stream is rewound so the caller reads from the first byte. The whole download is
        // held in memory, and the caller owns the stream.
        result.Seek(0, SeekOrigin.Begin);

        return result;
    }



    /// <summary>
    /// Public instance properties are read by reflection, null ones are skipped, and values pass
    /// through ToString. For example, new { key = "abc", page = 2 } on Common/GetSystemKey gives
    /// Common/GetSystemKey?key=abc&amp;page=2, with the values URL-encoded.
    /// </summary>
    private static string AppendQuery(string path, object? queryParams)
    {
        if (queryParams == null) return path;
        var qs = queryParams.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                            .Where(p => p.GetValue(queryParams) is not null)
                            .ToDictionary(p => p.Name, p => p.GetValue(queryParams)!.ToString()!);
        return QueryHelpers.AddQueryString(path, qs);
    }

    private static async Task<T> HandleResponse<T>(HttpResponseMessage response)
    {
        var responseString = await response.Content.ReadAsStringAsync();        

        // Any non-2xx status throws here, so an error envelope sent with such a status is never
        // inspected.
        response.EnsureSuccessStatusCode();

        try
        {
            // If Object does not fit T, for instance an error string where T is a list, Newtonsoft
            // throws a JsonException and the fallback below reads the envelope as a string.
            var apiResponse = JsonConvert.DeserializeObject<ApiResponse<T>>(responseString);
            if (apiResponse.isError)
            {
                var statusCode = apiResponse?.StatusCode ?? 500;
                // The message drops the [MessageForUser] marker and trims, so "[MessageForUser]
                // Not found " becomes "Not found".
                var message = apiResponse?.Object?.ToString()?.Replace("[MessageForUser]", "")?.Trim() ?? "";
                throw new ApiException(statusCode, message);
            }
            return apiResponse.Object;
        }
        catch (JsonException)
        {
            // When the string envelope is not flagged isError, the payload does not fit T, and
            // that deserialization error is thrown on.
            var errorResp = JsonConvert.DeserializeObject<ApiResponse<string>>(responseString);
            if (errorResp.isError)
            {
                var message = errorResp.Object?.Replace("[MessageForUser]", "")?.Trim() ?? "";
                throw new ApiException(errorResp.StatusCode, message);
            }
            throw;
        }
    }

    /// <summary>
    /// Posts caller-built content, such as multipart data, exactly as given. The envelope is still
    /// checked for errors, but its payload is discarded.
    /// </summary>
    public async Task PostAsync(string path, HttpContent content, bool useBearer = true, Dictionary<string, string>? customHeaders = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = content
        };

        if (useBearer)
        {
            var token = _tokenStorage.GetToken();
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        if (customHeaders != null)
        {
            foreach (var (key, value) in customHeaders)
            {
                request.Headers.TryAddWithoutValidation(key, value);
            }
        }

        using var response = await _client.SendAsync(request);
        await HandleResponse<object>(response);
    }
}
