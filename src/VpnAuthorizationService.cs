/*
 * Turns a user's access key into a subscription URL on one fixed host, downloads the subscription,
 * and picks the first VLESS profile that uses WebSocket over TLS. That profile is patched into the
 * existing client-config.json template, and VpnRoutingService then rebuilds sing-box.json from it.
 * The key is saved, encrypted for the current Windows user, only after both files are written. If
 * any step fails, both files are restored from byte snapshots. Logout deletes the key and blanks
 * the user id, which HasCachedAuthorization then reports as not authorized.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AutoZapret.App;

internal sealed partial class VpnAuthorizationService : IDisposable
{
    /// <summary>
    /// The logged-out marker: Logout writes it, ParseProfile rejects it, and HasCachedAuthorization
    /// treats it as having no authorization.
    /// </summary>
    private static readonly Guid EmptyUserId = Guid.Empty;
    private readonly HttpClient _client;

    public VpnAuthorizationService()
    {
        _client = TalnoviaHttpFallback.CreateClient();
    }

    /// <summary>
    /// Decrypts the credential file again on every access, and yields null when the file is missing
    /// or unreadable.
    /// </summary>
    public string? SavedKey => CredentialStore.Read();

    public bool HasCachedAuthorization()
    {
        if (string.IsNullOrWhiteSpace(SavedKey) || !File.Exists(VpnConfigPath)) return false;
        // A config with malformed JSON or a missing or non-string id node throws here, and that
        // also counts as not authorized.
        try { return ReadConfiguredUserId() != EmptyUserId; }
        catch { return false; }
    }

    public async Task AuthorizeAsync(string key, CancellationToken cancellationToken)
    {
        // Unrecognised input throws AuthorizationRejectedException before any request is sent.
        var accessUri = NormalizeAccessUri(key);
        using var response = (await TalnoviaHttpFallback.SendAsync(
            _client,
            accessUri.PathAndQuery,
            uri => new HttpRequestMessage(HttpMethod.Get, uri),
            cancellationToken)).Response;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // The size check runs only after the whole body has been read. Length counts UTF-16
        // characters, so anything over 65,536 characters is rejected.
        if (body.Length > 64 * 1024)
            throw new AuthorizationRejectedException("Ответ сервера авторизации слишком большой.");
        if (!response.IsSuccessStatusCode)
        {
            // 403, 404 and 410 get fixed messages. Any other failure shows the trimmed body, or
            // the bare status, e.g. "HTTP 500" for an empty 500 response.
            var message = response.StatusCode switch
            {
                HttpStatusCode.Forbidden => "Достигнут лимит устройств. Удалите старое устройство в личном кабинете.",
                HttpStatusCode.NotFound => "Ключ доступа не найден.",
                HttpStatusCode.Gone => "Подписка неактивна или закончилась.",
                _ => string.IsNullOrWhiteSpace(body) ? $"Сервер отклонил ключ: HTTP {(int)response.StatusCode}." : body.Trim()
            };
            throw new AuthorizationRejectedException(message);
        }
        // Lines that fail ParseProfile become null and are skipped. A line without a type
        // parameter defaults to tcp, so it is never chosen.
        var profile = body.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseProfile)
            .FirstOrDefault(item => item is not null && item.Network.Equals("ws", StringComparison.OrdinalIgnoreCase) && item.Security.Equals("tls", StringComparison.OrdinalIgnoreCase))
            ?? throw new AuthorizationRejectedException("Сервер не вернул совместимый профиль VLESS/WS/TLS.");

        // This read sits outside the try, so a missing template fails authorization before
        // anything is changed.
        var previousConfig = File.ReadAllBytes(VpnConfigPath);
        var previousRouting = File.Exists(RoutingConfigPath) ? File.ReadAllBytes(RoutingConfigPath) : null;
        try
        {
            WriteVpnConfig(profile);
            VpnRoutingService.GenerateRuntimeConfiguration(includeProxy: true);
            // Store the authorization credential only after both runtime files have
            // been staged successfully.
            CredentialStore.Write(accessUri.AbsoluteUri);
        }
        catch
        {
            // On rollback, a routing file that did not exist before is deleted. Because the
            // credential is written last, a failure leaves any earlier saved key untouched.
            File.WriteAllBytes(VpnConfigPath, previousConfig);
            if (previousRouting is null) File.Delete(RoutingConfigPath); else File.WriteAllBytes(RoutingConfigPath, previousRouting);
            throw;
        }
    }

    public void Logout()
    {
        CredentialStore.Delete();
        if (!File.Exists(VpnConfigPath)) return;
        var root = ReadVpnConfig();
        // Only the first user's id is reset; the address, port and stream settings stay in the
        // file.
        GetVnext(root)["users"]![0]!["id"] = EmptyUserId.ToString();
        WriteJsonAtomically(VpnConfigPath, root);
    }

    internal static Uri NormalizeAccessUri(string key)
    {
        // Checks run in a fixed order: GUID, then short key, then full URL. A GUID typed with
        // braces or in upper case is rewritten in the lowercase hyphenated "D" form under /sub/.
        var value = key.Trim();
        if (Guid.TryParse(value, out var guid))
            return new Uri("https://yukatvpn.ru/sub/" + guid.ToString("D"));

        // A short key is 6 to 64 letters, digits, underscores or hyphens. A 36-character GUID
        // would also match this, which is why the GUID check comes first.
        if (ShortKeyPattern().IsMatch(value))
            return new Uri("https://yukatvpn.ru/" + value);

        // A full URL must be https, on the fixed host in any letter case, and end in one of the
        // two allowed path shapes.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.Host.Equals("yukatvpn.ru", StringComparison.OrdinalIgnoreCase)
            || (!ShortPathPattern().IsMatch(uri.AbsolutePath) && !SubscriptionPathPattern().IsMatch(uri.AbsolutePath)))
        {
            throw new AuthorizationRejectedException("Введите ключ или ссылку подключения из личного кабинета Talnovia.");
        }
        // The query and fragment are removed, so the stored credential holds only the scheme, host
        // and path.
        var builder = new UriBuilder(uri) { Query = string.Empty, Fragment = string.Empty };
        return builder.Uri;
    }

    [GeneratedRegex("^[A-Za-z0-9_-]{6,64}$", RegexOptions.CultureInvariant)]
    private static partial Regex ShortKeyPattern();

    [GeneratedRegex("^/[A-Za-z0-9_-]{6,64}/?$", RegexOptions.CultureInvariant)]
    private static partial Regex ShortPathPattern();

    /// <summary>
    /// Checks only for 36 hex digits or hyphens; it does not validate the GUID layout.
    /// </summary>
    [GeneratedRegex("^/sub/[0-9a-fA-F-]{36}/?$", RegexOptions.CultureInvariant)]
    private static partial Regex SubscriptionPathPattern();

    internal static VlessProfile? ParseProfile(string value)
    {
        // The user info must unescape to a non-empty GUID. An unknown scheme such as vless has no
        // default port, so a URI without an explicit port reports -1 and is rejected.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals("vless", StringComparison.OrdinalIgnoreCase)
            || !Guid.TryParse(Uri.UnescapeDataString(uri.UserInfo), out var userId)
            || userId == EmptyUserId
            || string.IsNullOrWhiteSpace(uri.Host)
            || uri.Port is <= 0 or > 65535)
        {
            return null;
        }
        // Missing parameters fall back to type tcp, security none, the server host for sni and
        // host, and "/" for path.
        var query = ParseQuery(uri.Query);
        return new VlessProfile(
            userId,
            uri.Host,
            uri.Port,
            query.GetValueOrDefault("type", "tcp"),
            query.GetValueOrDefault("security", "none"),
            query.GetValueOrDefault("sni", uri.Host),
            query.GetValueOrDefault("host", uri.Host),
            query.GetValueOrDefault("path", "/"));
    }

    /// <summary>
    /// Pairs without '=' are ignored. A key repeated in any letter case keeps its first value.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
        => query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(item => item.Split('=', 2))
            .Where(parts => parts.Length == 2)
            .DistinctBy(parts => Uri.UnescapeDataString(parts[0]), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(parts => Uri.UnescapeDataString(parts[0]), parts => Uri.UnescapeDataString(parts[1]), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Re-evaluated on every access: the .runtime subfolder is used whenever it exists beside the
    /// executable.
    /// </summary>
    private static string RuntimePath
        => Directory.Exists(Path.Combine(AppContext.BaseDirectory, ".runtime"))
            ? Path.Combine(AppContext.BaseDirectory, ".runtime")
            : AppContext.BaseDirectory;

    internal static string VpnConfigPath => Path.Combine(RuntimePath, "vpn", "client-config.json");
    internal static string RoutingConfigPath => Path.Combine(RuntimePath, "vpn", "sing-box.json");

    /// <summary>
    /// Edits only the first outbound, its first vnext server and that server's first user. The
    /// tlsSettings and wsSettings nodes must already exist, or indexing a missing node throws.
    /// </summary>
    private void WriteVpnConfig(VlessProfile profile)
    {
        var root = ReadVpnConfig();
        var server = GetVnext(root);
        server["address"] = profile.Address;
        server["port"] = profile.Port;
        server["users"]![0]!["id"] = profile.UserId.ToString();
        var stream = root["outbounds"]![0]!["streamSettings"]!.AsObject();
        // These fixed values match the ws/tls filter in AuthorizeAsync.
        stream["network"] = "ws";
        stream["security"] = "tls";
        stream["tlsSettings"]!["serverName"] = profile.ServerName;
        stream["wsSettings"]!["path"] = profile.Path;
        stream["wsSettings"]!["host"] = profile.Host;
        WriteJsonAtomically(VpnConfigPath, root);
    }

    private Guid ReadConfiguredUserId()
        => Guid.TryParse(GetVnext(ReadVpnConfig())["users"]![0]!["id"]?.GetValue<string>(), out var id) ? id : EmptyUserId;

    private JsonObject ReadVpnConfig()
        => JsonNode.Parse(File.ReadAllText(VpnConfigPath))?.AsObject()
           ?? throw new InvalidDataException("Конфигурация VPN пуста.");

    private static JsonObject GetVnext(JsonObject root)
        => root["outbounds"]![0]!["settings"]!["vnext"]![0]!.AsObject();

    internal static void WriteJsonAtomically(string path, JsonObject root)
    {
        // Every writer uses the same .tmp sibling. The target is then replaced by a single
        // overwrite move rather than rewritten in place.
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, root.ToJsonString(new() { WriteIndented = true }));
        File.Move(temporaryPath, path, overwrite: true);
    }

    public void Dispose() => _client.Dispose();
}

internal sealed record VlessProfile(
    Guid UserId,
    string Address,
    int Port,
    string Network,
    string Security,
    string ServerName,
    string Host,
    string Path);

internal sealed class AuthorizationRejectedException(string message) : Exception(message);

/// <summary>
/// The saved access key, the one thing AccountProfileStore never holds. It is kept encrypted for
/// the current Windows user (DPAPI) beside account.json, and saved the same way.
/// </summary>
internal static class CredentialStore
{
    /// <summary>
    /// Kept under the per-user local application data folder, so each Windows account has its own
    /// key.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Talnovia",
        "credential.bin");

    public static string? Read()
    {
        // A missing file, or one that cannot be read or decrypted for this user, is the same as
        // having no saved key.
        try
        {
            // Uses the CurrentUser scope with no extra entropy, so only the same Windows user can
            // decrypt the file.
            return File.Exists(FilePath)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser))
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static void Write(string key)
    {
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        string tempPath = FilePath + ".tmp";
        // Follows the same temporary-file-then-move pattern as WriteJsonAtomically.
        File.WriteAllBytes(tempPath, encrypted);
        File.Move(tempPath, FilePath, true);
    }

    public static void Delete()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }
}
