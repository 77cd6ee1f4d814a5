using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AutoZapret.Core;

namespace AutoZapret.App;

internal enum VpnRouteKind
{
    Application,
    Folder,
    Website
}

internal enum VpnConnectionMode
{
    Tun,
    Proxy
}

internal sealed record VpnRouteRule(VpnRouteKind Kind, string Path)
{
    /// <summary>
    /// A file shows without its extension, and a folder shows by its last segment.
    /// </summary>
    public string DisplayName => Kind == VpnRouteKind.Application
        ? System.IO.Path.GetFileNameWithoutExtension(Path)
        : Kind == VpnRouteKind.Folder
            ? new DirectoryInfo(Path).Name
            : Path;
}

internal static class VpnRoutingService
{
    public static VpnConnectionMode ReadConnectionMode()
        => string.Equals(AutoZapretConfig.Read()["vpnMode"]?.GetValue<string>(), "proxy", StringComparison.OrdinalIgnoreCase)
            ? VpnConnectionMode.Proxy
            : VpnConnectionMode.Tun;

    public static void SaveConnectionMode(VpnConnectionMode mode)
        => AutoZapretConfig.Update(config => config["vpnMode"] = mode == VpnConnectionMode.Proxy ? "proxy" : "tun");

    /// <summary>
    /// Entries with an unknown kind or a blank path are skipped rather than failing the whole list.
    /// </summary>
    public static IReadOnlyList<VpnRouteRule> ReadRules()
        => (AutoZapretConfig.Read()["vpnRules"] as JsonArray ?? [])
            .Select(item => Enum.TryParse<VpnRouteKind>(item?["kind"]?.GetValue<string>(), true, out var kind)
                && item?["path"]?.GetValue<string>() is { } path && !string.IsNullOrWhiteSpace(path)
                    ? new VpnRouteRule(kind, path)
                    : null)
            .OfType<VpnRouteRule>()
            .ToList();

    /// <summary>
    /// Blank paths and repeats (the same kind and path in any letter case) are dropped; the first
    /// of the repeats is kept.
    /// </summary>
    public static void SaveRules(IEnumerable<VpnRouteRule> rules)
    {
        var items = rules
            .Where(rule => !string.IsNullOrWhiteSpace(rule.Path))
            .DistinctBy(rule => (rule.Kind, rule.Path.ToUpperInvariant()))
            .Select(rule => new JsonObject { ["kind"] = rule.Kind.ToString().ToLowerInvariant(), ["path"] = rule.Path });
        var array = new JsonArray([.. items]);
        AutoZapretConfig.Update(config => config["vpnRules"] = array);
    }

    /// <summary>
    /// Writes vpn/sing-box.json for the core the runtime module starts, from the authorized
    /// client-config.json, the connection mode and the rules.
    /// </summary>
    public static void GenerateRuntimeConfiguration(bool includeProxy)
    {
        var proxy = ReadProxyOutbound();
        var mode = ReadConnectionMode();
        var rules = mode == VpnConnectionMode.Tun ? ReadRules() : [];
        JsonArray inbounds = [];
        if (mode == VpnConnectionMode.Tun)
        {
            // The interface name keeps this adapter out of the window's network signature, so
            // connecting is not taken for a network change.
            inbounds.Add(new JsonObject
            {
                ["type"] = "tun",
                ["tag"] = "tun-in",
                ["interface_name"] = "Talnovia",
                ["address"] = new JsonArray("172.19.0.1/30"),
                ["auto_route"] = true
            });
        }
        if (includeProxy)
        {
            inbounds.Add(new JsonObject
            {
                ["type"] = "mixed",
                ["tag"] = "mixed-in",
                ["listen"] = "127.0.0.1",
                ["listen_port"] = 2080,
                ["set_system_proxy"] = mode == VpnConnectionMode.Proxy
            });
        }
        JsonArray routeRules = [];
        // Websites are matched by the name the connection carries, which TUN traffic only reveals
        // once sniffed.
        if (rules.Count > 0) routeRules.Add(new JsonObject { ["action"] = "sniff" });
        foreach (var rule in rules)
        {
            var match = rule.Kind switch
            {
                VpnRouteKind.Application => new JsonObject { ["process_path"] = new JsonArray(rule.Path) },
                VpnRouteKind.Folder => new JsonObject { ["process_path_regex"] = new JsonArray(FolderPattern(rule.Path)) },
                _ => new JsonObject { ["domain_suffix"] = new JsonArray(rule.Path) }
            };
            match["outbound"] = "proxy";
            routeRules.Add(match);
        }
        var metrics = new Uri(MainWindow.MetricsEndpoint);
        var root = new JsonObject
        {
            ["inbounds"] = inbounds,
            ["outbounds"] = new JsonArray(proxy, new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject
            {
                ["rules"] = routeRules,
                // Without rules the whole traffic is protected; with them only what they match.
                ["final"] = rules.Count > 0 ? "direct" : "proxy",
                ["auto_detect_interface"] = true
            },
            // The home page's traffic counters read this core's /connections.
            ["experimental"] = new JsonObject
            {
                ["clash_api"] = new JsonObject
                {
                    ["external_controller"] = metrics.Authority,
                    ["secret"] = MainWindow.MetricsSecret
                }
            }
        };
        VpnAuthorizationService.WriteJsonAtomically(VpnAuthorizationService.RoutingConfigPath, root);
    }

    /// <summary>
    /// Scheme, path, port and a leading "www." are dropped and the name is lower-cased. Addresses
    /// and single-label names are not sites.
    /// </summary>
    internal static string? NormalizeDomain(string value)
    {
        var text = value.Trim();
        if (!text.Contains("://")) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.HostNameType != UriHostNameType.Dns)
            return null;
        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal)) host = host[4..];
        return host.Contains('.') ? host : null;
    }

    /// <summary>
    /// Any executable in the folder or its subfolders, in any letter case, as Windows paths are.
    /// </summary>
    private static string FolderPattern(string folder)
        => "(?i)^" + Regex.Escape(folder.TrimEnd('\\', '/')) + @"[\\/].+\.exe$";

    private static JsonObject ReadProxyOutbound()
    {
        if (!File.Exists(VpnAuthorizationService.VpnConfigPath))
            throw new InvalidOperationException("Не найдена конфигурация VPN. Войдите в аккаунт заново.");
        try
        {
            var outbound = JsonNode.Parse(File.ReadAllText(VpnAuthorizationService.VpnConfigPath))!["outbounds"]![0]!;
            var server = outbound["settings"]!["vnext"]![0]!;
            var stream = outbound["streamSettings"]!;
            return new JsonObject
            {
                ["type"] = "vless",
                ["tag"] = "proxy",
                ["server"] = server["address"]!.GetValue<string>(),
                ["server_port"] = server["port"]!.GetValue<int>(),
                ["uuid"] = server["users"]![0]!["id"]!.GetValue<string>(),
                ["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = stream["tlsSettings"]!["serverName"]!.GetValue<string>() },
                ["transport"] = new JsonObject
                {
                    ["type"] = "ws",
                    ["path"] = stream["wsSettings"]!["path"]!.GetValue<string>(),
                    ["headers"] = new JsonObject { ["Host"] = stream["wsSettings"]!["host"]!.GetValue<string>() }
                }
            };
        }
        catch (Exception caught) when (caught is JsonException or NullReferenceException or InvalidOperationException or FormatException or ArgumentException)
        {
            throw new InvalidDataException("Конфигурация VPN повреждена. Войдите в аккаунт заново.", caught);
        }
    }
}
