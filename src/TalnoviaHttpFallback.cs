using System.Net.Http;

namespace AutoZapret.App;

internal sealed record TalnoviaHttpResult(HttpResponseMessage Response, Uri BaseAddress);

/// <summary>
/// Every request to the Talnovia servers goes through here: when one address cannot be reached,
/// the next one is tried.
/// </summary>
internal static class TalnoviaHttpFallback
{
    private static readonly Uri[] BaseAddresses = [new("https://yukatvpn.ru/"), new("https://vpn-portal.example/")];

    /// <summary>
    /// Requests ignore the system proxy settings and go out directly; each attempt is limited to
    /// 25 seconds.
    /// </summary>
    public static HttpClient CreateClient()
    {
        var client = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            Timeout = TimeSpan.FromSeconds(25)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("TalnoviaVPN/" + MainWindow.Version);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Windows");
        return client;
    }

    /// <summary>
    /// Only a network failure or a timeout moves on to the next address: any HTTP status is an
    /// answer, and the caller's cancellation ends the whole call. TALNOVIA_API_BASE, read on every
    /// call, replaces the list with one address.
    /// </summary>
    public static async Task<TalnoviaHttpResult> SendAsync(
        HttpClient client,
        string pathAndQuery,
        Func<Uri, HttpRequestMessage> createRequest,
        CancellationToken cancellationToken)
    {
        Uri[] addresses = Environment.GetEnvironmentVariable("TALNOVIA_API_BASE") is { Length: > 0 } setting
            ? [new(setting.EndsWith('/') ? setting : setting + "/")]
            : BaseAddresses;
        Exception? lastFailure = null;
        foreach (var address in addresses)
        {
            // A request message can be sent only once, so each address gets a fresh one.
            using var request = createRequest(new Uri(address, pathAndQuery));
            try
            {
                return new(await client.SendAsync(request, cancellationToken), address);
            }
            catch (HttpRequestException caught) { lastFailure = caught; }
            catch (TaskCanceledException caught) when (!cancellationToken.IsCancellationRequested) { lastFailure = caught; }
        }
        throw lastFailure!;
    }
}
