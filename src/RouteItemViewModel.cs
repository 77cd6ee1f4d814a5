using System.Windows.Media;

namespace AutoZapret.App;

/// <summary>
/// One row of the Routing page: the rule it removes and the icon it shows.
/// </summary>
internal sealed record RouteItemViewModel(VpnRouteRule Rule, ImageSource Icon);
