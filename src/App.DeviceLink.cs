/*
 * Links the desktop app to an account and later refreshes that account's profile. StartAsync asks
 * the server for a link code, a verification page, a poll interval and a lifetime. The caller
 * opens the page and passes the request to WaitForApprovalAsync, which polls until the server
 * returns the access URL and the profile. RefreshProfileAsync later fetches the same result shape
 * using a saved key. Every call goes through TalnoviaHttpFallback with the service's single
 * HttpClient, and HTTP or response-shape failures are raised as DesktopAuthorizationException.
 */
using Microsoft.Win32;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Application = System.Windows.Application;

namespace AutoZapret.App;

internal sealed record DesktopAuthorizationResult(
    string AccessUrl,
    string Username,
    string DisplayName,
    string AvatarUrl,
    DateTimeOffset? SubscriptionExpiresAt,
    string PublicId);

internal sealed class DesktopAuthorizationException(string message) : Exception(message);

/// <summary>
/// A sign-in started in the browser: the page to open and what polling for its approval needs.
/// </summary>
internal sealed record DesktopAuthorizationRequest(string Code, Uri VerificationUri, TimeSpan Interval, DateTimeOffset ExpiresAt);

/// <summary>
/// Signs the desktop in through the account site: the user approves the request on the page this
/// opens, and the approval hands back the access key and the account's profile.
/// </summary>
internal sealed class DesktopAuthorizationService : IDisposable
{
    /// <summary>
    /// All three calls share this client, and only Dispose releases it. Each call gives the
    /// fallback helper a path and a factory that takes the URI, because a request message cannot be
    /// sent twice.
    /// </summary>
    private readonly HttpClient _client = TalnoviaHttpFallback.CreateClient();

    public async Task<DesktopAuthorizationRequest> StartAsync(CancellationToken cancellationToken)
    {
        using var response = (await TalnoviaHttpFallback.SendAsync(
            _client,
            "/api/desktop/link",
            uri => new HttpRequestMessage(HttpMethod.Post, uri),
            cancellationToken)).Response;
        if (!response.IsSuccessStatusCode)
            throw new DesktopAuthorizationException($"Не удалось начать вход: HTTP {(int)response.StatusCode}.");
        var link = await response.Content.ReadFromJsonAsync<LinkResponse>(cancellationToken);
        if (link is null || string.IsNullOrWhiteSpace(link.Code) || !Uri.TryCreate(link.VerificationUri, UriKind.Absolute, out var verificationUri))
            throw new DesktopAuthorizationException("Сервер вернул неверный ответ на запрос входа.");
        // The interval is floored at one second, so an interval of 0 polls every second. An
        // expiresIn of 300 gives a deadline five minutes from now. An expiresIn of 0 or less gives
        // a deadline already past, so the wait fails at once without polling.
        return new(link.Code, verificationUri, TimeSpan.FromSeconds(Math.Max(1, link.Interval)), DateTimeOffset.UtcNow.AddSeconds(link.ExpiresIn));
    }

    /// <summary>
    /// Polls once per interval until the request is approved; 202 means it is still pending.
    /// </summary>
    public async Task<DesktopAuthorizationResult> WaitForApprovalAsync(DesktopAuthorizationRequest request, CancellationToken cancellationToken)
    {
        // The deadline is checked only before each request, so a delay that crosses ExpiresAt ends
        // the loop without one more poll.
        while (DateTimeOffset.UtcNow < request.ExpiresAt)
        {
            using var response = (await TalnoviaHttpFallback.SendAsync(
                _client,
                "/api/desktop/link/" + Uri.EscapeDataString(request.Code),
                uri => new HttpRequestMessage(HttpMethod.Get, uri),
                cancellationToken)).Response;
            if (response.StatusCode == HttpStatusCode.OK)
                return await ReadResultAsync(response, cancellationToken);
            // A 404 means the server no longer knows the code, and it is reported with the same
            // message as running out of time.
            if (response.StatusCode == HttpStatusCode.NotFound)
                break;
            if (response.StatusCode != HttpStatusCode.Accepted)
                throw new DesktopAuthorizationException($"Сервер отклонил вход: HTTP {(int)response.StatusCode}.");
            // Cancelling during the wait surfaces as a cancellation exception, not as
            // DesktopAuthorizationException.
            await Task.Delay(request.Interval, cancellationToken);
        }
        throw new DesktopAuthorizationException("Время на подтверждение входа истекло. Войдите ещё раз.");
    }

    public async Task<DesktopAuthorizationResult> RefreshProfileAsync(string savedKey, CancellationToken cancellationToken)
    {
        using var response = (await TalnoviaHttpFallback.SendAsync(
            _client,
            "/api/desktop/profile",
            uri => new HttpRequestMessage(HttpMethod.Get, uri) { Headers = { Authorization = new("Bearer", savedKey) } },
            cancellationToken)).Response;
        // A 401 is singled out so the message asks for a fresh sign-in, while other failures only
        // report the status.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new DesktopAuthorizationException("Ключ доступа больше не действует. Войдите в аккаунт заново.");
        if (!response.IsSuccessStatusCode)
            throw new DesktopAuthorizationException($"Не удалось обновить профиль: HTTP {(int)response.StatusCode}.");
        return await ReadResultAsync(response, cancellationToken);
    }

    private static async Task<DesktopAuthorizationResult> ReadResultAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var result = await response.Content.ReadFromJsonAsync<DesktopAuthorizationResult>(cancellationToken);
        // A null body, a null or empty AccessUrl, or a null Username is rejected, and the other
        // properties are not checked.
        return result is { AccessUrl.Length: > 0, Username: not null }
            ? result
            : throw new DesktopAuthorizationException("Сервер вернул неполный профиль аккаунта.");
    }

    public void Dispose() => _client.Dispose();

    private sealed record LinkResponse(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("verificationUri")] string VerificationUri,
        [property: JsonPropertyName("interval")] int Interval,
        [property: JsonPropertyName("expiresIn")] int ExpiresIn);
}
