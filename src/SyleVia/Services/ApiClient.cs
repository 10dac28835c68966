using SyleVia.Models;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SyleVia.Services;

/// <summary>服务端接口：JSON over HTTP，携带 Bearer 令牌；非成功响应抛出带状态码的 ApiException。</summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Serialize with camelCase names but read case-insensitively, so server fields in either
    /// casing bind to the PascalCase model properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// One client is kept for the object's lifetime. The 20 s timeout applies to every call,
    /// including subscription downloads, and a timeout surfaces as a cancellation exception, not as
    /// ApiException.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private string _baseUrl;
    private string? _token;

    public ApiClient(string baseUrl, string? token)
    {
        // Paths are appended with a leading "/", so the trailing slash is removed to avoid a
        // double slash: "x/api/v1/" + "/plans" gives "x/api/v1/plans".
        _baseUrl = baseUrl.TrimEnd('/');
        _token = token;
    }

    public void SetToken(string? token) => _token = token;

    public void SetBaseUrl(string baseUrl) => _baseUrl = baseUrl.TrimEnd('/');

    public Task<List<Plan>> GetPlansAsync() => SendAsync<List<Plan>>(HttpMethod.Get, "/plans");

    public Task<AuthResult> LoginAsync(string account, string password)
        => SendAsync<AuthResult>(HttpMethod.Post, "/auth/login", new { account, password });

    public Task<AuthResult> RegisterAsync(string account, string password)
        => SendAsync<AuthResult>(HttpMethod.Post, "/auth/register", new { account, password });

    /// <summary>
    /// The logout response body is ignored, but a non-success status still throws.
    /// </summary>
    public async Task LogoutAsync() => (await SendRawAsync(HttpMethod.Post, _baseUrl + "/auth/logout", null)).Dispose();

    public Task<AccountUser> GetMeAsync() => SendAsync<AccountUser>(HttpMethod.Get, "/me");

    public Task<List<NodeItem>> GetNodesAsync() => SendAsync<List<NodeItem>>(HttpMethod.Get, "/nodes");

    public Task<PaymentOrder> CreateOrderAsync(string planId, string method)
        => SendAsync<PaymentOrder>(HttpMethod.Post, "/orders", new { planId, method });

    public Task<PaymentOrder> GetOrderAsync(string orderNo)
        => SendAsync<PaymentOrder>(HttpMethod.Get, "/orders/" + Uri.EscapeDataString(orderNo));

    public async Task<byte[]> GetOrderQrCodeAsync(string orderNo)
    {
        using var response = await SendRawAsync(HttpMethod.Get, _baseUrl + "/orders/" + Uri.EscapeDataString(orderNo) + "/qrcode", null);
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// The URL is absolute rather than relative to the base URL, and the Bearer token is still
    /// attached when one is set.
    /// </summary>
    public async Task<string> DownloadTextAsync(string url)
    {
        using var response = await SendRawAsync(HttpMethod.Get, url, null);
        return await response.Content.ReadAsStringAsync();
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// A body of JSON "null" raises ApiException with the real status code. Malformed JSON raises a
    /// JsonException instead.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        using var response = await SendRawAsync(method, _baseUrl + path, body);
        var json = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<T>(json, Json) ?? throw new ApiException("服务器返回了空数据", (int)response.StatusCode);
    }

    /// <summary>
    /// On success the caller owns the returned response and must dispose it. On failure it is
    /// disposed here, after its body has been read for the message.
    /// </summary>
    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string url, object? body)
    {
        using var request = new HttpRequestMessage(method, url);
        // The token is read at send time, so SetToken affects the next call. A blank token sends
        // no Authorization header.
        if (!string.IsNullOrWhiteSpace(_token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        }
        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        }

        var response = await _http.SendAsync(request);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            throw new ApiException(ReadMessage(await response.Content.ReadAsStringAsync()) ?? $"服务器返回错误（{status}）", status);
        }
    }

    /// <summary>
    /// Yields null for an empty or non-JSON body, such as an HTML error page, or when there is no
    /// "message" property, so the caller falls back to the status text.
    /// </summary>
    private static string? ReadMessage(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.TryGetProperty("message", out var message) ? message.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
