/*
 * Sign-in and key tests for the desktop and VPN authorization services, run against the test
 * server exposed as Server and the runtime files under VpnAuthorizationService's paths. Browser
 * sign-in is driven by starting a link request, polling for approval and opening the verification
 * page, as a browser would. Key tests issue accounts on that server, optionally activate them,
 * then check what AuthorizeAsync writes or leaves untouched. The rest cover key normalization,
 * vless parsing and logout through the user id in the first outbound.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using AutoZapret.App;
using Xunit;

namespace AutoZapret.Tests;

public sealed class AuthorizationTests : TestRuntime
{
    /// <summary>
    /// The id of the first user of the first vnext server of the first outbound: Guid.Empty means
    /// no key is stored, any other value means one is.
    /// </summary>
    private static string UserId()
        => JsonNode.Parse(File.ReadAllText(VpnAuthorizationService.VpnConfigPath))!["outbounds"]![0]!["settings"]!["vnext"]![0]!["users"]![0]!["id"]!.GetValue<string>();

    [Fact]
    public async Task BrowserSignInReturnsTheApprovedAccountAndItsKey()
    {
        using var service = new DesktopAuthorizationService();
        var request = await service.StartAsync(default);
        // The wait starts before the page is opened, so polling is already running when the
        // approval lands.
        var waiting = service.WaitForApprovalAsync(request, default);
        // What the browser does: opening the page signs the user in on the site.
        using (var browser = new HttpClient())
            (await browser.GetAsync(request.VerificationUri)).EnsureSuccessStatusCode();

        var result = await waiting;

        // Opening the page creates a fresh account with no expiry, so it reads as user,
        // Пользователь and TV- with a number, and no subscription date.
        Assert.StartsWith("user", result.Username);
        Assert.StartsWith("Пользователь", result.DisplayName);
        Assert.StartsWith("TV-", result.PublicId);
        Assert.Null(result.SubscriptionExpiresAt);
        // The returned link already has the form normalization gives, so normalizing it again
        // changes nothing.
        Assert.Equal(result.AccessUrl, VpnAuthorizationService.NormalizeAccessUri(result.AccessUrl).AbsoluteUri);
        var profile = await service.RefreshProfileAsync(result.AccessUrl, default);
        Assert.Equal(result.PublicId, profile.PublicId);
    }

    [Fact]
    public async Task UnknownSignInRequestAndUnknownKeyAreRefused()
    {
        using var service = new DesktopAuthorizationService();
        // A code the server never issued: it answers 404, and the service is expected to report
        // that as expired.
        var unknown = new DesktopAuthorizationRequest("FFFFFFFF", Server.BaseAddress, TimeSpan.FromSeconds(1), DateTimeOffset.UtcNow.AddMinutes(1));

        var expired = await Assert.ThrowsAsync<DesktopAuthorizationException>(() => service.WaitForApprovalAsync(unknown, default));
        Assert.Contains("истекло", expired.Message);
        // No account has this path, so the profile request is refused.
        await Assert.ThrowsAsync<DesktopAuthorizationException>(() => service.RefreshProfileAsync("https://yukatvpn.ru/nosuchkey1", default));
    }

    [Fact]
    public async Task ActiveKeyIsWrittenUpToTheKeyStoreAndItsExpiryIsShown()
    {
        var key = Server.IssueAccessKey();
        var expiry = DateTimeOffset.UtcNow.AddDays(30);
        // Activation sets the expiry 30 days ahead; only then is the key's subscription served
        // instead of 410.
        Server.Activate(key, expiry);
        // Kept so the non-Windows branch can prove the config was restored byte for byte.
        var template = File.ReadAllBytes(VpnAuthorizationService.VpnConfigPath);
        using var service = new VpnAuthorizationService();

        var error = await Record.ExceptionAsync(() => service.AuthorizeAsync(key, default));

        if (OperatingSystem.IsWindows())
        {
            Assert.Null(error);
            Assert.NotEqual(Guid.Empty.ToString(), UserId());
            Assert.True(File.Exists(VpnAuthorizationService.RoutingConfigPath));
        }
        else
        {
            // DPAPI is Windows only: the key cannot be stored, so both runtime files are put back.
            Assert.IsType<PlatformNotSupportedException>(error);
            Assert.Equal(template, File.ReadAllBytes(VpnAuthorizationService.VpnConfigPath));
            Assert.False(File.Exists(VpnAuthorizationService.RoutingConfigPath));
        }
        using var desktop = new DesktopAuthorizationService();
        // Whole seconds are compared, so the check does not depend on sub-second precision
        // surviving the profile's JSON.
        Assert.Equal(expiry.ToUnixTimeSeconds(), (await desktop.RefreshProfileAsync(key, default)).SubscriptionExpiresAt?.ToUnixTimeSeconds());
    }

    [Fact]
    public async Task InactiveOrUnknownKeyLeavesTheConfigAsItWas()
    {
        var before = File.ReadAllBytes(VpnAuthorizationService.VpnConfigPath);
        using var service = new VpnAuthorizationService();

        // The server answers 410 for an issued but inactive key and 404 for an unknown one; each
        // maps to its own message.
        var inactive = await Assert.ThrowsAsync<AuthorizationRejectedException>(() => service.AuthorizeAsync(Server.IssueAccessKey(), default));
        var unknown = await Assert.ThrowsAsync<AuthorizationRejectedException>(() => service.AuthorizeAsync("nosuchkey1", default));

        Assert.Equal("Подписка неактивна или закончилась.", inactive.Message);
        Assert.Equal("Ключ доступа не найден.", unknown.Message);
        Assert.Equal(before, File.ReadAllBytes(VpnAuthorizationService.VpnConfigPath));
    }

    [Fact]
    public void AccessKeysAreNormalizedToTheSubscriptionLink()
    {
        const string guid = "0f8fad5b-d9cb-469f-a165-70867728950e";

        // A GUID in any case, with or without dashes, becomes the lower-case dashed form under
        // /sub/.
        Assert.Equal("https://yukatvpn.ru/sub/" + guid, VpnAuthorizationService.NormalizeAccessUri(guid.ToUpperInvariant()).AbsoluteUri);
        Assert.Equal("https://yukatvpn.ru/sub/" + guid, VpnAuthorizationService.NormalizeAccessUri(guid.Replace("-", "")).AbsoluteUri);
        // Any other key is trimmed but keeps its case; query and fragment are dropped, and another
        // host or plain http is rejected.
        Assert.Equal("https://yukatvpn.ru/abc_DEF-12", VpnAuthorizationService.NormalizeAccessUri(" abc_DEF-12 ").AbsoluteUri);
        Assert.Equal("https://yukatvpn.ru/abcdef12", VpnAuthorizationService.NormalizeAccessUri("https://yukatvpn.ru/abcdef12?ref=mail#top").AbsoluteUri);
        Assert.Throws<AuthorizationRejectedException>(() => VpnAuthorizationService.NormalizeAccessUri("https://example.com/abcdef12"));
        Assert.Throws<AuthorizationRejectedException>(() => VpnAuthorizationService.NormalizeAccessUri("http://yukatvpn.ru/abcdef12"));
    }

    [Fact]
    public void VlessLinesParseWithDefaultsAndTheFirstOfARepeatedParameter()
    {
        const string id = "0f8fad5b-d9cb-469f-a165-70867728950e";

        var plain = VpnAuthorizationService.ParseProfile($"vless://{id}@edge.example:443");
        var repeated = VpnAuthorizationService.ParseProfile($"vless://{id}@edge.example:443?type=ws&TYPE=grpc&security=tls&path=%2Fws");

        // With no query the network is tcp, security none, SNI and host the server address, and
        // path /.
        Assert.Equal(new VlessProfile(Guid.Parse(id), "edge.example", 443, "tcp", "none", "edge.example", "edge.example", "/"), plain);
        // TYPE repeats type under another case and is ignored, so parameter names match
        // case-insensitively and the first one wins; path arrives percent-decoded.
        Assert.Equal(("ws", "tls", "/ws"), (repeated!.Network, repeated.Security, repeated.Path));
        Assert.Null(VpnAuthorizationService.ParseProfile($"vmess://{id}@edge.example:443"));
        Assert.Null(VpnAuthorizationService.ParseProfile($"vless://{Guid.Empty}@edge.example:443"));
        Assert.Null(VpnAuthorizationService.ParseProfile("vless://not-a-guid@edge.example:443"));
    }

    [Fact]
    public async Task LogoutBlanksTheUserId()
    {
        var config = JsonNode.Parse(File.ReadAllText(VpnAuthorizationService.VpnConfigPath))!;
        // A random id stands for a signed-in state, so logout has something to blank.
        config["outbounds"]![0]!["settings"]!["vnext"]![0]!["users"]![0]!["id"] = Guid.NewGuid().ToString();
        await File.WriteAllTextAsync(VpnAuthorizationService.VpnConfigPath, config.ToJsonString());
        using var service = new VpnAuthorizationService();

        service.Logout();

        Assert.Equal(Guid.Empty.ToString(), UserId());
        Assert.False(service.HasCachedAuthorization());
    }
}
