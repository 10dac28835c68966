namespace SyleVia.Services;

/// <summary>
/// StatusCode is the HTTP status, or 0 when the exception is raised locally for an incomplete login
/// response.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(string message, int statusCode) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
