using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvsaZo.Services;

/// <summary>
/// All requests go through one shared static client, so the base address, timeout and user agent
/// set here apply to every call from every instance.
/// </summary>
public class IxterelApiService
{
    /// <summary>
    /// A relative endpoint resolves against this; if it has no trailing slash, the last path
    /// segment is replaced rather than appended to.
    /// </summary>
    private static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("IXTEREL_API_URL")
        ?? "https://api.racing.example/";

    private static readonly HttpClient _httpClient = BuildHttpClient();

    private static HttpClient BuildHttpClient()
    {
        var handler = new HttpClientHandler();
        // A 60 second timeout surfaces as a TaskCanceledException, which the catch blocks below
        // turn into the "Error: ..." string like any other failure.
        var client = new HttpClient(handler)
        {
            BaseAddress = new Uri(BaseUrl),
            Timeout = TimeSpan.FromSeconds(60)
        };
        // ParseAdd throws on a malformed product token, and that would surface from the static
        // initializer as a TypeInitializationException.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("EvsaZo/1.0");
        return client;
    }

    // Logs every API error and still returns the legacy "Error: ..." string
    // so existing callers keep working.
    private static string HandleError(string method, string endpoint, Exception ex)
    {
        AppLogger.Log($"[API] {method} {endpoint} → {ex.GetType().Name}: {ex.Message}");
        // Callers detect failure by this prefix, so a successful body that happens to start with
        // "Error:" is indistinguishable from a failure.
        return $"Error: {ex.Message}";
    }

    // ── Raw requests ─────────────────────────────────────────────────────────

    /// <summary>GET an endpoint, return response body string. Returns "Error: ..." on failure.</summary>
    public async Task<string> GetAsync(string endpoint)
    {
        try
        {
            var response = await _httpClient.GetAsync(endpoint);
            // Non-2xx statuses throw here, so callers never see an error body, only the "Error:
            // ..." string.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) { return HandleError("GET", endpoint, ex); }
    }

    /// <summary>GET an endpoint, return null on 404, throw on other errors.</summary>
    public async Task<string> GetOrNullAsync(string endpoint)
    {
        // Returns null on 404, throws on other errors (callers that need to
        // distinguish "no such resource" from "something broke")
        var response = await _httpClient.GetAsync(endpoint);
        // The 404 check must come before EnsureSuccessStatusCode, otherwise a missing resource
        // would throw like any other failure.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>GET an endpoint, return null on 404 or any other failure (logged).</summary>
    public async Task<string> GetOrNullSafeAsync(string endpoint)
    {
        // For callers that just want best-effort data and don't need to
        // distinguish "not found" from "request failed" - returns null on
        // any failure instead of throwing
        try { return await GetOrNullAsync(endpoint); }
        catch (Exception ex) { HandleError("GET", endpoint, ex); return null; }
    }

    /// <summary>POST content to an endpoint, return response body string.</summary>
    public async Task<string> PostAsync(string endpoint, HttpContent content)
    {
        try
        {
            var response = await _httpClient.PostAsync(endpoint, content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) { return HandleError("POST", endpoint, ex); }
    }

    /// <summary>PUT content to an endpoint, return response body string.</summary>
    public async Task<string> PutAsync(string endpoint, HttpContent content)
    {
        try
        {
            var response = await _httpClient.PutAsync(endpoint, content);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) { return HandleError("PUT", endpoint, ex); }
    }

    /// <summary>PATCH content to an endpoint, return response body string.</summary>
    public async Task<string> PatchAsync(string endpoint, HttpContent content)
    {
        try
        {
            // HttpMethod.Patch exists in .NET 8; building the method from a string sends the same
            // PATCH verb.
            var request = new HttpRequestMessage(new HttpMethod("PATCH"), endpoint) { Content = content };
            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) { return HandleError("PATCH", endpoint, ex); }
    }

    /// <summary>DELETE an endpoint, return response body string.</summary>
    public async Task<string> DeleteAsync(string endpoint)
    {
        try
        {
            var response = await _httpClient.DeleteAsync(endpoint);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) { return HandleError("DELETE", endpoint, ex); }
    }

    // SendAsync raw response: call sites that need the HTTP status code,
    // not just the body - lets them distinguish authoritative rejections
    // from network/error cases (EnsureSuccessStatusCode would throw on
    // 4xx instead of just letting them check the number)
    public async Task<(int StatusCode, string Body)> SendAsync(HttpRequestMessage request)
    {
        try
        {
            // Disposing the response is safe here because the body is read into a string before
            // the method returns.
            using var response = await _httpClient.SendAsync(request);
            var statusCode = (int)response.StatusCode;
            var body = await response.Content.ReadAsStringAsync();
            return (statusCode, body);
        }
        catch (Exception ex)
        {
            // Status 0 is never a real HTTP status, so callers can tell a transport failure from a
            // server rejection by checking for it.
            return (0, HandleError(request.Method.Method, request.RequestUri?.ToString() ?? "", ex));
        }
    }

    // Bytes endpoint variant - same logging as the text endpoints above,
    // but returns raw bytes instead of a string, and null on any failure
    // instead of the "Error: ..." string
    public async Task<byte[]> GetBytesAsync(string endpoint)
    {
        try
        {
            // GetByteArrayAsync throws on non-success statuses itself, so 404 also yields null
            // here.
            return await _httpClient.GetByteArrayAsync(endpoint);
        }
        catch (Exception ex) { HandleError("GET", endpoint, ex); return null; }
    }

    // Resolves a path against BaseUrl into an absolute URI
    public static Uri Absolute(string path) => new(new Uri(BaseUrl), path);
}
