/*
 * Routing tests for VpnRoutingService: saving and reading rules and the connection mode in the
 * shared config file, and the runtime configuration generated from them. Each test starts from a
 * signed-in client configuration written by the constructor, then saves rules or a mode and calls
 * Generate, which writes the runtime file and parses it back. The checks cover which inbounds
 * appear, how application, folder and website rules become route rules, and which outbound gets
 * all other traffic.
 */
using System.Text.Json.Nodes;
using AutoZapret.App;
using Xunit;

namespace AutoZapret.Tests;

public sealed class RoutingTests : TestRuntime
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each one starts from this configuration.
    /// </summary>
    public RoutingTests()
    {
        // An authorized client configuration, as sign-in leaves it.
        var config = JsonNode.Parse(File.ReadAllText(VpnAuthorizationService.VpnConfigPath))!;
        var server = config["outbounds"]![0]!["settings"]!["vnext"]![0]!;
        server["address"] = "edge.vpn-portal.example";
        server["users"]![0]!["id"] = "0f8fad5b-d9cb-469f-a165-70867728950e";
        config["outbounds"]![0]!["streamSettings"]!["tlsSettings"]!["serverName"] = "edge.vpn-portal.example";
        File.WriteAllText(VpnAuthorizationService.VpnConfigPath, config.ToJsonString());
    }

    private static JsonNode Generate()
    {
        // includeProxy is true in every test, and the mixed inbound appears in both modes.
        VpnRoutingService.GenerateRuntimeConfiguration(includeProxy: true);
        return JsonNode.Parse(File.ReadAllText(VpnAuthorizationService.RoutingConfigPath))!;
    }

    private static string[] InboundTypes(JsonNode runtime)
        => [.. runtime["inbounds"]!.AsArray().Select(inbound => inbound!["type"]!.GetValue<string>())];

    [Fact]
    public void RulesAreSavedWithoutBlanksOrRepeatsAndOtherKeysStay()
    {
        // The second entry repeats the first with different case and is dropped; the blank folder
        // is dropped; the folder with the application's path stays because its kind differs.
        VpnRoutingService.SaveRules([
            new(VpnRouteKind.Application, @"C:\Games\game.exe"),
            new(VpnRouteKind.Application, @"c:\games\GAME.EXE"),
            new(VpnRouteKind.Folder, "  "),
            new(VpnRouteKind.Folder, @"C:\Games\game.exe"),
            new(VpnRouteKind.Website, "example.com")]);

        Assert.Equal(
            [new(VpnRouteKind.Application, @"C:\Games\game.exe"), new(VpnRouteKind.Folder, @"C:\Games\game.exe"), new(VpnRouteKind.Website, "example.com")],
            VpnRoutingService.ReadRules());
        // SaveRules does not write darkTheme, so the value kept from the prepared file shows
        // untouched keys survive.
        Assert.True(JsonNode.Parse(File.ReadAllText(ConfigPath))!["darkTheme"]!.GetValue<bool>());
    }

    [Fact]
    public void ModeIsSavedAndTunWhenMissing()
    {
        // The file has no mode key, so the mode reads as Tun; saving Proxy must keep gameMode.
        File.WriteAllText(ConfigPath, """{"gameMode": false}""");
        Assert.Equal(VpnConnectionMode.Tun, VpnRoutingService.ReadConnectionMode());

        VpnRoutingService.SaveConnectionMode(VpnConnectionMode.Proxy);

        Assert.Equal(VpnConnectionMode.Proxy, VpnRoutingService.ReadConnectionMode());
        Assert.False(JsonNode.Parse(File.ReadAllText(ConfigPath))!["gameMode"]!.GetValue<bool>());
    }

    [Fact]
    public void TunWithRulesSendsOnlyTheirTrafficThroughTheVpn()
    {
        VpnRoutingService.SaveConnectionMode(VpnConnectionMode.Tun);
        VpnRoutingService.SaveRules([
            new(VpnRouteKind.Application, @"C:\Apps\chat.exe"),
            new(VpnRouteKind.Folder, @"C:\Games\"),
            new(VpnRouteKind.Website, "example.com")]);

        var runtime = Generate();

        // Tun mode adds a tun inbound named Talnovia before the mixed one.
        Assert.Equal(["tun", "mixed"], InboundTypes(runtime));
        Assert.Equal("Talnovia", runtime["inbounds"]![0]!["interface_name"]!.GetValue<string>());
        var rules = runtime["route"]!["rules"]!.AsArray();
        // An application becomes an exact process_path, a folder a regex, a site a domain_suffix.
        Assert.Equal(@"C:\Apps\chat.exe", rules.Single(rule => rule!["process_path"] is not null)!["process_path"]![0]!.GetValue<string>());
        var folder = new System.Text.RegularExpressions.Regex(rules.Single(rule => rule!["process_path_regex"] is not null)!["process_path_regex"]![0]!.GetValue<string>());
        // The folder regex ignores case, reaches subfolders, needs a separator after the folder
        // name and matches only .exe files.
        Assert.Matches(folder, @"c:\games\shooter\bin\Shooter.EXE");
        Assert.DoesNotMatch(folder, @"C:\GamesOther\shooter.exe");
        Assert.DoesNotMatch(folder, @"C:\Games\readme.txt");
        Assert.Equal("example.com", rules.Single(rule => rule!["domain_suffix"] is not null)!["domain_suffix"]![0]!.GetValue<string>());
        // Rules with no action send their match to proxy, and final is direct, so everything else
        // bypasses the VPN.
        Assert.All(rules.Where(rule => rule!["action"] is null), rule => Assert.Equal("proxy", rule!["outbound"]!.GetValue<string>()));
        Assert.Equal("direct", runtime["route"]!["final"]!.GetValue<string>());
        // The outbound's uuid is the id the constructor wrote.
        Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", runtime["outbounds"]![0]!["uuid"]!.GetValue<string>());
        var clash = runtime["experimental"]!["clash_api"]!;
        // The Clash API listens on the metrics endpoint's host and port with the same secret the
        // window uses.
        Assert.Equal(new Uri(MainWindow.MetricsEndpoint).Authority, clash["external_controller"]!.GetValue<string>());
        Assert.Equal(MainWindow.MetricsSecret, clash["secret"]!.GetValue<string>());
    }

    [Fact]
    public void TunWithoutRulesAndProxyModeProtectEverything()
    {
        VpnRoutingService.SaveRules([]);
        var tun = Generate();
        VpnRoutingService.SaveRules([new(VpnRouteKind.Website, "example.com")]);
        VpnRoutingService.SaveConnectionMode(VpnConnectionMode.Proxy);
        var proxy = Generate();

        // With no rules, Tun sends everything through proxy.
        Assert.Equal("proxy", tun["route"]!["final"]!.GetValue<string>());
        Assert.Equal(["mixed"], InboundTypes(proxy));
        Assert.True(proxy["inbounds"]![0]!["set_system_proxy"]!.GetValue<bool>());
        // Proxy mode ignores the saved site rule: no route rules, a system proxy, and final proxy.
        Assert.Empty(proxy["route"]!["rules"]!.AsArray());
        Assert.Equal("proxy", proxy["route"]!["final"]!.GetValue<string>());
    }

    [Fact]
    public void MissingOrBrokenClientConfigurationIsReported()
    {
        // An empty outbounds array is a broken file; a missing file gets a message asking the user
        // to sign in.
        File.WriteAllText(VpnAuthorizationService.VpnConfigPath, """{"outbounds": []}""");
        Assert.Throws<InvalidDataException>(() => VpnRoutingService.GenerateRuntimeConfiguration(true));

        File.Delete(VpnAuthorizationService.VpnConfigPath);
        var missing = Assert.Throws<InvalidOperationException>(() => VpnRoutingService.GenerateRuntimeConfiguration(true));
        Assert.Contains("Войдите", missing.Message);
    }

    [Fact]
    public void SitesAreNormalizedToTheirDomain()
    {
        // Scheme, www, port, path, query, case and surrounding spaces are removed; text with a
        // space, a single label or an IP address gives null.
        Assert.Equal("youtube.com", VpnRoutingService.NormalizeDomain(" https://WWW.YouTube.com:443/watch?v=1 "));
        Assert.Equal("discord.gg", VpnRoutingService.NormalizeDomain("discord.gg"));
        Assert.Null(VpnRoutingService.NormalizeDomain("not a site"));
        Assert.Null(VpnRoutingService.NormalizeDomain("localhost"));
        Assert.Null(VpnRoutingService.NormalizeDomain("10.1.2.3"));
    }
}
