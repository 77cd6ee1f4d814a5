using System.Windows;

namespace AutoZapret.App;

/// <summary>
/// Takes sites or links, one per line, and turns them into the domains that routing matches.
/// </summary>
public sealed partial class WebsitePickerWindow : Window
{
    private readonly HashSet<string> _existingDomains;

    internal WebsitePickerWindow(IEnumerable<string> existingDomains)
    {
        InitializeComponent();
        ProcessPickerWindow.ApplyTheme(this);
        _existingDomains = new(existingDomains, StringComparer.OrdinalIgnoreCase);
        Loaded += (_, _) => DomainsBox.Focus();
    }

    public IReadOnlyList<string> SelectedDomains { get; private set; } = [];

    /// <summary>
    /// A line that is not a site keeps the window open with the error, so nothing typed is lost.
    /// Sites already routed and repeats are left out.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs eventArgs)
    {
        var lines = DomainsBox.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0)
        {
            ErrorText.Text = "Введите адрес сайта.";
            return;
        }
        var domains = new List<string>();
        foreach (var line in lines)
        {
            if (VpnRoutingService.NormalizeDomain(line) is not { } domain)
            {
                ErrorText.Text = $"«{line}» не похоже на адрес сайта.";
                return;
            }
            if (!_existingDomains.Contains(domain) && !domains.Contains(domain)) domains.Add(domain);
        }
        SelectedDomains = domains;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs eventArgs) => DialogResult = false;
}
