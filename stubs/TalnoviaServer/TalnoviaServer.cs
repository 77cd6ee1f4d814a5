// STAND-IN: the Talnovia account server (browser sign-in, subscriptions and updates), which is
// not rebuilt here. It serves the client's wire contract on 127.0.0.1 from memory, so the
// sign-in, subscription and update jobs run against this machine. Opening a sign-in page approves
// it at once; a key it issues stays inactive (410 Gone) until a test's own call to Activate.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AutoZapret.Stubs;

public sealed class TalnoviaServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, LinkRequest> _links = new(StringComparer.OrdinalIgnoreCase);
    // Accounts by the path of their access link, the same path the subscription is fetched at.
    private readonly ConcurrentDictionary<string, Account> _accounts = new();
    private int _accountCount;

    /// <summary>
    /// Port 0 takes a free one.
    /// </summary>
    public TalnoviaServer(int port, string updateVersion)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        UpdateVersion = updateVersion;
        _listener.Prefixes.Add(BaseAddress.AbsoluteUri);
    }

    public Uri BaseAddress { get; }

    /// <summary>
    /// The version GET /api/desktop/update offers.
    /// </summary>
    public string UpdateVersion { get; set; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>
    /// Issues a new account with an inactive subscription and returns its access link.
    /// </summary>
    public string IssueAccessKey()
    {
        int number = Interlocked.Increment(ref _accountCount);
        string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(10)).ToLowerInvariant();
        var account = new Account($"https://yukatvpn.ru/{key}", $"user{number}", $"Пользователь {number}",
            new Uri(BaseAddress, $"avatar/{number}.png").AbsoluteUri, $"TV-{100000 + number}");
        _accounts[key] = account;
        return account.AccessUrl;
    }

    /// <summary>
    /// The subscription check: only a test's own call makes a key active.
    /// </summary>
    public void Activate(string accessUrl, DateTimeOffset expiresAt)
        => FindAccount(accessUrl)!.ExpiresAt = expiresAt;

    private Account? FindAccount(string accessUrl)
        => Uri.TryCreate(accessUrl, UriKind.Absolute, out var uri) && _accounts.TryGetValue(uri.AbsolutePath.Trim('/'), out var account)
            ? account
            : null;

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception caught) when (caught is HttpListenerException or ObjectDisposedException) { return; }
            try { Handle(context); }
            catch { context.Response.StatusCode = 500; }
            finally { context.Response.Close(); }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        string path = request.Url!.AbsolutePath.Trim('/');
        if (request.HttpMethod == "POST" && path == "api/desktop/link")
        {
            string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            _links[code] = new LinkRequest(DateTimeOffset.UtcNow.AddMinutes(10));
            WriteJson(response, new JsonObject
            {
                ["code"] = code,
                ["verificationUri"] = new Uri(BaseAddress, "link/" + code).AbsoluteUri,
                ["interval"] = 1,
                ["expiresIn"] = 600
            });
        }
        else if (path.StartsWith("api/desktop/link/", StringComparison.Ordinal))
        {
            if (!_links.TryGetValue(path["api/desktop/link/".Length..], out var link) || link.ExpiresAt < DateTimeOffset.UtcNow)
                response.StatusCode = 404;
            else if (link.Account is null)
                response.StatusCode = 202;
            else
                WriteJson(response, link.Account.ToJson());
        }
        else if (path.StartsWith("link/", StringComparison.Ordinal))
        {
            // Stands in for signing in on the site: opening the page approves the request.
            if (!_links.TryGetValue(path["link/".Length..], out var link) || link.ExpiresAt < DateTimeOffset.UtcNow)
            {
                response.StatusCode = 404;
                WriteText(response, "text/html", "<p>Запрос на вход не найден или истёк.</p>");
                return;
            }
            link.Account ??= FindAccount(IssueAccessKey());
            WriteText(response, "text/html", "<p>Вход подтверждён. Вернитесь в приложение Talnovia VPN.</p>");
        }
        else if (path == "api/desktop/profile")
        {
            var header = request.Headers["Authorization"];
            var account = header?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? FindAccount(header[7..].Trim()) : null;
            if (account is null) response.StatusCode = 401;
            else WriteJson(response, account.ToJson());
        }
        else if (path == "api/desktop/update")
        {
            WriteJson(response, new JsonObject
            {
                ["version"] = UpdateVersion,
                ["url"] = new Uri(BaseAddress, $"download/TalnoviaVPN-{UpdateVersion}.exe").AbsoluteUri
            });
        }
        else if (path.StartsWith("download/", StringComparison.Ordinal))
        {
            response.ContentType = "application/octet-stream";
            var body = InstallerBytes(path["download/".Length..]);
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body);
        }
        else if (!_accounts.TryGetValue(path, out var subscriber))
            response.StatusCode = 404;
        else if (subscriber.ExpiresAt is not { } expiresAt || expiresAt < DateTimeOffset.UtcNow)
            response.StatusCode = 410;
        else
            WriteText(response, "text/plain", Subscription(path));
    }

    /// <summary>
    /// The profiles of a key are derived from it, so the same key always gets the same server
    /// and user id: a tcp line first, then the ws/tls one the client takes.
    /// </summary>
    private static string Subscription(string key)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        var userId = new Guid(hash.AsSpan(0, 16));
        string host = $"edge{hash[16] % 8 + 1}.vpn-portal.example";
        string path = "%2Fws-" + Convert.ToHexString(hash, 17, 4).ToLowerInvariant();
        return $"vless://{userId}@{host}:8443?type=tcp&security=none#tcp\n"
            + $"vless://{userId}@{host}:443?type=ws&security=tls&sni={host}&host={host}&path={path}#ws\n";
    }

    /// <summary>
    /// A generated installer: 300 KB computed from its name, so a download can be checked byte for byte.
    /// </summary>
    public static byte[] InstallerBytes(string fileName)
    {
        var seed = SHA256.HashData(Encoding.UTF8.GetBytes(fileName));
        var bytes = new byte[300_000];
        for (int index = 0; index < bytes.Length; index++)
            bytes[index] = (byte)(seed[index % seed.Length] ^ (index / seed.Length));
        return bytes;
    }

    private static void WriteJson(HttpListenerResponse response, JsonNode body)
        => WriteText(response, "application/json", body.ToJsonString());

    private static void WriteText(HttpListenerResponse response, string contentType, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        response.ContentType = contentType + "; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }

    public void Dispose() => _listener.Close();

    private sealed class LinkRequest(DateTimeOffset expiresAt)
    {
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public Account? Account { get; set; }
    }

    private sealed class Account(string accessUrl, string username, string displayName, string avatarUrl, string publicId)
    {
        public string AccessUrl { get; } = accessUrl;
        public DateTimeOffset? ExpiresAt { get; set; }

        public JsonObject ToJson() => new()
        {
            ["accessUrl"] = AccessUrl,
            ["username"] = username,
            ["displayName"] = displayName,
            ["avatarUrl"] = avatarUrl,
            ["subscriptionExpiresAt"] = ExpiresAt?.ToString("O"),
            ["publicId"] = publicId
        };
    }
}
