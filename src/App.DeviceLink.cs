using Microsoft.Win32;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Application = System.Windows.Application;

namespace AutoZapret.App;

/// <summary>
/// Nothing here stores AccessUrl; AccountProfile has no such field, so AccountProfileStore never
/// saves it.
/// </summary>
internal sealed record DesktopAuthorizationResult(
    string AccessUrl,
    string Username,
    string DisplayName,
    string AvatarUrl,
    DateTimeOffset? SubscriptionExpiresAt,
    string PublicId);

internal sealed class DesktopAuthorizationException(string message) : Exception(message);
