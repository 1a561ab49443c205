namespace Application.Common.Exceptions;

/// <summary>
/// Represents an exception thrown by the API.
/// </summary>
/// <param name="message">The exception message.</param>
/// <param name="statusCode">The HTTP status code of the exception.</param>
public class ApiException(int statusCode, string message) : Exception(message)
{
    /// <summary>
    /// Gets the status code of the exception.
    /// </summary>
    public int StatusCode { get; } = statusCode;
}
