using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using AutoZapret.Core;

namespace AutoZapret.App;

internal enum VpnRouteKind
{
    File,
    Folder
}

internal sealed record VpnRouteRule(VpnRouteKind Kind, string Path)
{
    /// <summary>
    /// A file shows without its extension, and a folder shows by its last segment.
    /// </summary>
    public string DisplayName => Kind == VpnRouteKind.File
        ? System.IO.Path.GetFileNameWithoutExtension(Path)
        : Kind == VpnRouteKind.Folder
            ? new DirectoryInfo(Path).Name
            : Path;
}
