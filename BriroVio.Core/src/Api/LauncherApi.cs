/*
 * Each public call maps to one server path and goes through SendAsync, which builds the request,
 * adds the bearer token and the channel header, limits the call with its own timeout tied to the
 * caller's token, and reads the JSON answer into the asked type. Failures become ApiException:
 * error statuses through FromErrorBody, the call's own timeout as status 0, transport and parse
 * errors with whatever status had already arrived. A cancelled caller token is rethrown as it is.
 */
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Pelralio.Net;

namespace BriroVio.Core.Api;

/// <summary>
/// The launcher's calls to the game server over REST and JSON. Any failure comes out as
/// <see cref="ApiException"/>, status 0 when no answer came.
/// </summary>
public sealed class LauncherApi : ILauncherApi
{
    /// <summary>The request header that names the channel asked for.</summary>
    public const string ChannelHeader = "X-Pelralio-Channel";

    /// <summary>
    /// Each call's own limit: the shared client has none, since a download may take longer.
    /// </summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(20);

    private readonly HttpClient http;
    private readonly string serverUrl;

    public LauncherApi(HttpClient http, string serverUrl)
    {
        this.http = http;
        this.serverUrl = serverUrl.TrimEnd('/');
    }

    public string? Token { get; set; }

    public Task<ChannelView> GetChannelAsync(string name, CancellationToken ct = default)
        => SendAsync<ChannelView>(HttpMethod.Get, "/v1/launcher/channel", null, name, ct);

    public Task<WorldView> GetWorldAsync(CancellationToken ct = default)
        => SendAsync<WorldView>(HttpMethod.Get, "/v1/world", null, null, ct);

    /// <summary>
    /// A providers list missing from the answer comes out as an empty list rather than null.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetProvidersAsync(CancellationToken ct = default)
        => (await SendAsync<ProvidersView>(HttpMethod.Get, "/v1/auth/providers", null, null, ct).ConfigureAwait(false))
            .Providers ?? [];

    public Task<ChannelsResponse> ListChannelsAsync(CancellationToken ct = default)
        => SendAsync<ChannelsResponse>(HttpMethod.Get, "/v1/launcher/channels", null, null, ct);

    public Task<MeView> GetMeAsync(CancellationToken ct = default)
        => SendAsync<MeView>(HttpMethod.Get, "/v1/me", null, null, ct);

    public async Task<int> GetSpeciesTotalAsync(CancellationToken ct = default)
        => (await SendAsync<SpeciesTotal>(HttpMethod.Get, "/v1/species/total", null, null, ct).ConfigureAwait(false))
            .Total;

    public Task<TokenLogin> DevLoginAsync(string name, CancellationToken ct = default)
        => SendAsync<TokenLogin>(HttpMethod.Post, "/v1/auth/dev", new { name }, null, ct);

    /// <summary>
    /// Asking for object makes SendAsync skip reading the body and return null, which this call
    /// discards.
    /// </summary>
    public Task LogoutAsync(CancellationToken ct = default)
        => SendAsync<object>(HttpMethod.Post, "/v1/auth/logout", null, null, ct);

    private sealed class SpeciesTotal
    {
        [JsonProperty("total")] public int Total { get; set; }
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? channel, CancellationToken ct)
        where T : class
    {
        using var request = new HttpRequestMessage(method, serverUrl + path);
        // Read once, so the check and the header use the same value even if Token is set by
        // another caller during the call.
        var token = Token;
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (channel != null) request.Headers.Add(ChannelHeader, channel);
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        // The linked source ends the call when the caller cancels or when CallTimeout passes,
        // whichever comes first.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(CallTimeout);
        // This stays 0 until response headers arrive, so a failure before any answer is reported
        // as status 0, the "cannot reach" case of ErrorText.
        int status = 0;
        try
        {
            using var response = await http.SendAsync(request, limit.Token).ConfigureAwait(false);
            status = (int)response.StatusCode;
            var text = await response.Content.ReadAsStringAsync(limit.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw FromErrorBody(status, text, response.ReasonPhrase);
            // A body-less success (the logout's 204) has nothing to read.
            if (typeof(T) == typeof(object)) return null!;
            return JsonConvert.DeserializeObject<T>(text)
                ?? throw new ApiException(status, "bad_response", "resposta vazia do servidor");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException e)
        {
            // The filter above has already rethrown the caller's own cancellation, so a
            // cancellation reaching here came from CallTimeout.
            throw new ApiException(0, "timeout", $"{path}: sem resposta em {CallTimeout.TotalSeconds:0} s", null, e);
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            // The status is nonzero when the headers arrived and reading the body then failed.
            throw new ApiException(status, "unreachable", $"{path}: {e.Message}", null, e);
        }
        catch (JsonException e)
        {
            throw new ApiException(status, "bad_response", $"{path}: resposta ilegível ({e.Message})", null, e);
        }
    }

    /// <summary>The server's error body when it sent one; the status alone otherwise.</summary>
    private static ApiException FromErrorBody(int status, string text, string? reason)
    {
        ApiErrorBody? body = null;
        // A body that is not JSON is ignored, so the status alone is still reported.
        try { body = JsonConvert.DeserializeObject<ApiErrorBody>(text); }
        catch (JsonException) { }
        var error = body?.Error;
        // With no error object the message falls back to the status line, e.g. 502 with reason
        // "Bad Gateway" gives "HTTP 502 Bad Gateway" and a null code.
        return new ApiException(status, error?.Code, error?.Message ?? $"HTTP {status} {reason}", error?.Details);
    }
}
