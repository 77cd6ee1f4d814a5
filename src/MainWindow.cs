/*
 * Runs the main window of a Windows VPN client: it drives an external PowerShell runtime script to
 * connect, disconnect, report status and run DPI setup, and keeps the window, tray icon and
 * overlays in step with what that script reports. Two dispatcher timers poll status every 15
 * seconds and traffic every second. Network-address changes and route edits each schedule a
 * cancellable, debounced disconnect-then-connect restart. Every script run goes through
 * RunActionAsync, and SetBusy's _operationRunning flag turns away a second user-visible action
 * while one is running. Account state comes from the authorization services and
 * AccountProfileStore, and preferences from a JSON file beside the executable. Dispose cancels the
 * shared lifetime token that most background waits are linked to.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Threading = System.Threading;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace AutoZapret.App;

public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Reported as the first line of the copied diagnostics text.
    /// </summary>
    internal const string Version = "4.5.13";
    /// <summary>
    /// Scheduled-task name that ApplyAutostartTaskAsync creates, deletes and then queries; all
    /// three schtasks calls must use this same name, or the verification step checks a different
    /// task.
    /// </summary>
    private const string AppStartupTaskName = "Talnovia Application";
    /// <summary>
    /// Local traffic-counter endpoint polled by RefreshTrafficAsync; the reply is parsed as JSON
    /// with downloadTotal and uploadTotal fields.
    /// </summary>
    internal const string MetricsEndpoint = "http://127.0.0.1:19090/connections";
    /// <summary>
    /// Sent as the Bearer token on every metrics request.
    /// </summary>
    internal const string MetricsSecret = "YOUR_METRICS_SECRET";
    /// <summary>
    /// Static brushes for colours that code sets directly rather than through resources; ApplyTheme
    /// replaces all eight, and their starting values equal the dark palette's entries of the same
    /// names.
    /// </summary>
    private static SolidColorBrush Purple = Brush("#A783FF");
    private static SolidColorBrush PurpleHover = Brush("#B496FF");
    private static SolidColorBrush PurpleSoft = Brush("#2A2041");
    private static SolidColorBrush Ink = Brush("#F5F1FF");
    private static SolidColorBrush Muted = Brush("#AAA2BC");
    private static SolidColorBrush Line = Brush("#342D45");
    private static SolidColorBrush Green = Brush("#42D99B");
    private static SolidColorBrush GreenSoft = Brush("#153D31");
    /// <summary>
    /// When true, InitializeAsync hides the window to the tray after the first status and ping
    /// checks instead of leaving it open.
    /// </summary>
    private readonly bool _startedAutomatically;
    /// <summary>
    /// In-memory copy of the persisted routing rules; every edit changes this list and then calls
    /// PersistRules, which reloads it from storage.
    /// </summary>
    private readonly List<VpnRouteRule> _rules;
    /// <summary>
    /// List source for the routes page; RenderRules rebuilds it from _rules with a freshly made
    /// icon per rule.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<RouteItemViewModel> _routeItems;
    private readonly System.Windows.Forms.NotifyIcon _tray;
    /// <summary>
    /// Cancelled only in Dispose; script timeouts, profile and update calls, and the route, toast
    /// and network-recovery sources link to it, so closing the window stops them.
    /// </summary>
    private readonly Threading.CancellationTokenSource _lifetime = new();
    private readonly VpnAuthorizationService _authorization;
    private readonly DesktopAuthorizationService _desktopAuthorization;
    private readonly UpdateService _updates;
    private readonly Timer _statusTimer;
    private readonly Timer _metricsTimer;
    /// <summary>
    /// Proxy use is turned off so the local metrics request never goes through a configured system
    /// proxy; the two-second timeout keeps a stuck poll short compared with the one-second tick.
    /// </summary>
    private readonly HttpClient _metricsClient = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Holds only the script process of a user-visible action, so Dispose can kill it; status polls
    /// are never stored here.
    /// </summary>
    private Process? _activeProcess;
    private FrameworkElement? _activePage;
    /// <summary>
    /// Local time at which the UI first saw the connection as up; null while disconnected, which
    /// makes the session clock read zero.
    /// </summary>
    private DateTimeOffset? _connectedAt;
    /// <summary>
    /// Byte totals from the last successful metrics poll; UpdateMetricsState resets both to zero
    /// once disconnected.
    /// </summary>
    private long _downloadTotal;
    private long _uploadTotal;
    /// <summary>
    /// Re-entrancy guards: one for the metrics poll and one for the Status script run, so a slow
    /// run is not overlapped by the next tick.
    /// </summary>
    private bool _metricsRefreshRunning;
    private bool _statusRefreshRunning;
    private bool _authorized;
    /// <summary>
    /// Set by successful Connect, Install and Disconnect runs and by ParseStatus; most UI text and
    /// the tray menu derive from it.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Written by ParseStatus from the script's Strategy and Service lines, and set directly after
    /// a successful Install.
    /// </summary>
    private bool _dpiConfigured;
    private bool _dpiActive;
    /// <summary>
    /// Percentage shown by the setup overlay; reaching 100 tells RunActionAsync's cleanup that the
    /// overlay was already closed on success.
    /// </summary>
    private int _setupProgress;
    /// <summary>
    /// Written only by SetBusy; true while a user-visible action, sign-in or manual update check is
    /// running.
    /// </summary>
    private bool _operationRunning;
    private bool _updateRunning;
    /// <summary>
    /// Set only by ExitApplication; without it OnClosing cancels the close and hides to the tray.
    /// </summary>
    private bool _exitRequested;
    private bool _disposed;
    /// <summary>
    /// Last subscription expiry seen, used by NotifySubscriptionRenewal to detect that a renewal
    /// moved the date forward.
    /// </summary>
    private DateTimeOffset? _knownSubscriptionExpiry;
    /// <summary>
    /// Starts at MinValue so the first RefreshStatusAsync while signed in is already past the
    /// two-minute gap and refreshes the profile.
    /// </summary>
    private DateTimeOffset _lastProfileRefreshUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Each of these three sources is cancelled, disposed and replaced when a newer request of the
    /// same kind arrives, so only the latest route restart, toast timer or network recovery keeps
    /// running.
    /// </summary>
    private Threading.CancellationTokenSource? _routeApplyCancellation;
    private Threading.CancellationTokenSource? _toastCancellation;
    private Threading.CancellationTokenSource? _networkRecoveryCancellation;
    /// <summary>
    /// Pending answer of the setup consent overlay; null when no prompt is showing.
    /// </summary>
    private TaskCompletionSource<bool>? _setupConsentCompletion;
    /// <summary>
    /// Tun is the default; InitializeAsync replaces it with the saved mode.
    /// </summary>
    private VpnConnectionMode _connectionMode = VpnConnectionMode.Tun;
    /// <summary>
    /// Snapshot of the active physical adapters and their gateways; a change in it triggers network
    /// recovery.
    /// </summary>
    private string _networkSignature = string.Empty;
    /// <summary>
    /// Time of the last successful Connect, Install or Disconnect; used to discard stale status
    /// output and to skip recovery right after a connection change.
    /// </summary>
    private DateTimeOffset _lastConnectionChangeUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Builds the window with no I/O beyond reading preferences and rules; the account, status and
    /// ping checks are deferred to InitializeAsync on Loaded.
    /// </summary>
    public MainWindow(bool startedAutomatically)
    {
        _startedAutomatically = startedAutomatically;
        _rules = [];
        _routeItems = [];
        _tray = new();
        _authorization = new();
        _desktopAuthorization = new();
        _updates = new();
        _statusTimer = new() { Interval = TimeSpan.FromSeconds(15) };
        _metricsTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        // Must run before any named element is touched, because preferences, rules and navigation
        // state all write to XAML controls.
        InitializeComponent();
        RoutesList.ItemsSource = _routeItems;
        _activePage = HomePage;
        ConfigureTray();
        // Loads toggles and applies the theme before the rules are rendered, so rule glyphs are
        // drawn with the chosen palette's purple.
        LoadPreferences();
        ReloadRules();
        // Runs once the window is loaded, so HideToTray and the splash fade act on a shown window.
        Loaded += async (_, _) => await InitializeAsync();
        Closing += OnClosing;
        StateChanged += OnWindowStateChanged;
        PreviewKeyDown += OnShortcut;
        // Baseline captured before subscribing, so the first address change is compared with the
        // network present at startup.
        _networkSignature = GetPhysicalNetworkSignature();
        // A static event; Dispose unsubscribes, or the event would keep this window referenced and
        // still call it after closing.
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        // Dispatcher timers tick on the UI thread, so these handlers may touch controls directly.
        _statusTimer.Tick += async (_, _) => await RefreshStatusAsync();
        // The session clock is updated every second even when RefreshTrafficAsync returns early
        // because it is disconnected or still busy.
        _metricsTimer.Tick += async (_, _) =>
        {
            UpdateSessionTime();
            await RefreshTrafficAsync();
        };
        // Both timers start before the window is loaded; the first status tick comes 15 seconds
        // later, and InitializeAsync runs the first status check itself.
        _statusTimer.Start();
        _metricsTimer.Start();
        SetNavigationState(HomeNav);
    }

    /// <summary>
    /// Loads the mode and cached account, refreshes the profile from the server when signed in,
    /// then runs the first status and ping checks; the finally block always removes the splash, and
    /// sends a signed-out user to the account page even when an earlier step threw.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            // An unreadable saved mode falls back to Tun rather than stopping startup.
            try { _connectionMode = VpnRoutingService.ReadConnectionMode(); }
            catch { _connectionMode = VpnConnectionMode.Tun; }
            UpdateModeButtons();
            var storedProfile = AccountProfileStore.Read();
            _knownSubscriptionExpiry = storedProfile?.SubscriptionExpiresAt;
            // Signed in only with cached authorization and either no stored expiry or one still in
            // the future; a stored expiry in the past keeps the user signed out until a new
            // sign-in refreshes the profile.
            _authorized = _authorization.HasCachedAuthorization() &&
                (storedProfile?.SubscriptionExpiresAt is not { } cachedExpiry || cachedExpiry > DateTimeOffset.Now);
            // The server profile is fetched only with a non-empty saved key; its result replaces
            // the stored profile and may show the renewal toast.
            if (_authorized && _authorization.SavedKey is { Length: > 0 } savedKey)
            {
                try
                {
                    var serverProfile = await _desktopAuthorization.RefreshProfileAsync(savedKey, _lifetime.Token);
                    AccountProfileStore.Write(new(serverProfile.Username, serverProfile.AvatarUrl, serverProfile.SubscriptionExpiresAt, serverProfile.DisplayName, serverProfile.PublicId));
                    NotifySubscriptionRenewal(serverProfile.SubscriptionExpiresAt);
                    // Stamped only on success, so after a failure the next status refresh retries
                    // the profile at once.
                    _lastProfileRefreshUtc = DateTimeOffset.UtcNow;
                }
                catch
                {
                    // A transient profile refresh failure must not revoke the cached account state.
                }
            }
            UpdateAccountUi();
            // Enables navigation and the connect button from _authorized, then refreshes mode
            // buttons and the tray menu.
            ApplyAuthorizationState();
            await RefreshStatusAsync();
            await RefreshPingAsync();
            // Hidden only after the first status check, so the tray menu already shows the right
            // connect or disconnect item.
            if (_startedAutomatically) HideToTray();
            // Fire-and-forget silent check; in silent mode a found update is downloaded and
            // installed without a prompt.
            if (AutoUpdateToggle.IsChecked ?? false)
                _ = CheckUpdatesAsync(silent: true);
        }
        finally
        {
            // In finally so a failure anywhere above still removes the splash and, when signed
            // out, lands on the account page.
            HideSplash();
            if (!_authorized)
                await NavigateAsync(AccountPage, AccountNav, animate: false);
        }
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        // DragMove is valid only while the left button is down, hence the state check.
        if (eventArgs.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OpenWebsite_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Marked handled so the click does not also reach the title bar's drag handler.
        OpenWebsite();
        eventArgs.Handled = true;
    }

    private void OpenWebsite()
    {
        // Opens the service website in the default browser; a failure is shown in the error
        // overlay.
        try { Process.Start(new ProcessStartInfo("https://vpn-portal.example/") { UseShellExecute = true }); }
        catch (Exception caught) { ShowError("Не удалось открыть сайт: " + caught.Message); }
    }

    /// <summary>
    /// Both the minimize and close buttons hide to the tray; only ExitApplication really closes the
    /// window.
    /// </summary>
    private void Minimize_Click(object sender, RoutedEventArgs eventArgs) => HideToTray();
    private void Close_Click(object sender, RoutedEventArgs eventArgs) => HideToTray();
    private void OnWindowStateChanged(object? sender, EventArgs eventArgs)
    {
        // Deferred with BeginInvoke so the hide runs after WPF finishes the minimize state change.
        if (WindowState == WindowState.Minimized) Dispatcher.BeginInvoke(HideToTray);
    }

    private async void HomeNav_Click(object sender, RoutedEventArgs eventArgs) => await NavigateAsync(HomePage, HomeNav);
    private async void RoutesNav_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Routes can only be opened while RoutesNav is enabled, which needs a signed-in user in
        // TUN mode.
        if (RoutesNav.IsEnabled) await NavigateAsync(RoutesPage, RoutesNav);
    }
    private async void SettingsNav_Click(object sender, RoutedEventArgs eventArgs) => await NavigateAsync(SettingsPage, SettingsNav);
    private async void AccountNav_Click(object sender, RoutedEventArgs eventArgs) => await NavigateAsync(AccountPage, AccountNav);

    private async void RouteCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs eventArgs)
    {
        // Same rule as RoutesNav: routing rules apply only in TUN mode.
        if (_connectionMode == VpnConnectionMode.Tun)
            await NavigateAsync(RoutesPage, RoutesNav);
    }

    /// <summary>
    /// Shows one page and hides the other three, optionally fading it in and sliding it up 8 pixels
    /// over 190 ms; returning to the page already shown is a no-op, so repeated clicks do not
    /// restart the animation.
    /// </summary>
    private async Task NavigateAsync(FrameworkElement next, Button navigation, bool animate = true)
    {
        if (ReferenceEquals(_activePage, next)) return;
        SetNavigationState(navigation);
        FrameworkElement[] pages = [HomePage, RoutesPage, AccountPage, SettingsPage];
        foreach (var page in pages)
        {
            // Passing null removes any running animation; without it a held animation value would
            // override the Opacity and Y values set below.
            page.BeginAnimation(OpacityProperty, null);
            if (page.RenderTransform is TranslateTransform transform)
                transform.BeginAnimation(TranslateTransform.YProperty, null);
            page.Visibility = Visibility.Collapsed;
            page.Opacity = 1;
        }
        _activePage = next;
        next.Visibility = Visibility.Visible;
        // With animate false the page appears at full opacity and no offset at once, as on startup
        // and logout.
        next.Opacity = animate ? 0 : 1;
        if (next.RenderTransform is TranslateTransform translate)
            translate.Y = animate ? 8 : 0;
        // Lifts the page above its siblings in the shared container.
        Panel.SetZIndex(next, 2);
        if (!animate) return;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var duration = TimeSpan.FromMilliseconds(190);
        var fade = new DoubleAnimation(0, 1, duration) { EasingFunction = ease };
        var lift = new DoubleAnimation(8, 0, duration) { EasingFunction = ease };
        next.BeginAnimation(OpacityProperty, fade);
        if (next.RenderTransform is TranslateTransform moving) moving.BeginAnimation(TranslateTransform.YProperty, lift);
        // Completes at once; the fade and lift keep running after the task has finished.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Highlights only the selected button; passing null, or a button outside the four, leaves none
    /// highlighted.
    /// </summary>
    private void SetNavigationState(Button? selected)
    {
        Button[] buttons = [HomeNav, RoutesNav, AccountNav, SettingsNav];
        foreach (var button in buttons)
        {
            bool active = button == selected;
            button.Background = active ? PurpleSoft : Brushes.Transparent;
            button.BorderBrush = Brushes.Transparent;
            button.Foreground = active ? Purple : Ink;
        }
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        await ToggleConnectionAsync();
    }

    private async void ProxyMode_Click(object sender, RoutedEventArgs eventArgs)
    {
        await ChangeConnectionModeAsync(VpnConnectionMode.Proxy);
    }

    private async void TunMode_Click(object sender, RoutedEventArgs eventArgs)
    {
        await ChangeConnectionModeAsync(VpnConnectionMode.Tun);
    }

    /// <summary>
    /// Switches between Proxy and TUN; when connected it disconnects first, saves the mode,
    /// regenerates the runtime configuration, and connects again with setup retry. A failed
    /// disconnect or a save error keeps the old mode and resets the mode buttons to it.
    /// </summary>
    private async Task ChangeConnectionModeAsync(VpnConnectionMode mode)
    {
        // Ignored while another action runs or when the requested mode is already active.
        if (_operationRunning || _connectionMode == mode) return;
        bool reconnect = _connected;
        // A failed disconnect leaves the old mode; UpdateModeButtons undoes the checked state the
        // click just changed.
        if (reconnect && !await RunActionAsync("Disconnect"))
        {
            UpdateModeButtons();
            return;
        }
        try
        {
            VpnRoutingService.SaveConnectionMode(mode);
            // The configuration is regenerated only when reconnecting; otherwise the next Connect
            // in ToggleConnectionAsync regenerates it.
            if (reconnect) VpnRoutingService.GenerateRuntimeConfiguration(true);
            _connectionMode = mode;
            UpdateModeButtons();
            // The routes page has no function in Proxy mode, so the view moves back home.
            if (mode == VpnConnectionMode.Proxy && _activePage == RoutesPage)
                await NavigateAsync(HomePage, HomeNav);
            OperationText.Text = mode == VpnConnectionMode.Tun
                ? "TUN · приложения, папки и сайты"
                : "Proxy · системный прокси";
        }
        catch (Exception caught)
        {
            ShowError(caught.Message);
            UpdateModeButtons();
            return;
        }
        // Runs outside the try, so a reconnect failure is reported by RunActionAsync itself and
        // does not restore the old mode.
        if (reconnect) await RunActionAsync("Connect", allowSetupRetry: true);
    }

    /// <summary>
    /// Derives the mode toggles, the context cards and the routes entry from _connectionMode and
    /// _authorized; called after any change to either.
    /// </summary>
    private void UpdateModeButtons()
    {
        ProxyMode.IsChecked = _connectionMode == VpnConnectionMode.Proxy;
        TunMode.IsChecked = _connectionMode == VpnConnectionMode.Tun;
        RouteContextCard.Visibility = _connectionMode == VpnConnectionMode.Tun ? Visibility.Visible : Visibility.Collapsed;
        ProxyContextCard.Visibility = _connectionMode == VpnConnectionMode.Proxy ? Visibility.Visible : Visibility.Collapsed;
        // Routing is available only to a signed-in user in TUN mode; the tray's routing item
        // applies the same rule.
        RoutesNav.IsEnabled = _authorized && _connectionMode == VpnConnectionMode.Tun;
        RoutesNav.ToolTip = _connectionMode == VpnConnectionMode.Proxy
            ? "Маршрутизация приложений, папок и сайтов доступна только в режиме TUN"
            : null;
        // Rebuilds the tray menu so its routing item's enabled state follows the mode.
        UpdateTrayMenu();
    }
    /// <summary>
    /// Main connect/disconnect entry point used by the button, the tray menu and Ctrl+Enter:
    /// disconnects when connected; otherwise signs in if needed, regenerates the configuration, and
    /// either runs first-time DPI setup after consent or connects.
    /// </summary>
    private async Task ToggleConnectionAsync()
    {
        if (_operationRunning) return;
        if (_connected)
        {
            await RunActionAsync("Disconnect", notify: true);
            return;
        }
        if (!_authorized)
        {
            // The sign-in flow may be cancelled or fail; connecting continues only if it left the
            // user authorized.
            await AuthorizeAsync();
            if (!_authorized) return;
        }
        // A configuration error stops here, before any script is started.
        try { VpnRoutingService.GenerateRuntimeConfiguration(true); }
        catch (Exception caught)
        {
            ShowError(caught.Message);
            return;
        }
        // Without a saved DPI strategy the Install action runs instead of Connect; a successful
        // Install also marks the connection as up.
        if (!_dpiConfigured)
        {
            if (!await ShowSetupConsentAsync("Подготовим защиту", "TalnoVia автоматически проверит соединение и подберёт подходящую DPI-стратегию. Обычно это занимает 1–5 минут."))
                return;
            // allowSetupRetry is false here because Install is already the setup step.
            await RunActionAsync("Install", allowSetupRetry: false);
            return;
        }
        bool connected = await RunActionAsync("Connect", allowSetupRetry: true);
        // Shown only when the connection is still down, since a setup retry inside RunActionAsync
        // may have connected anyway.
        if (!connected && !_connected) OperationText.Text = "Не удалось подключиться · повторите";
    }

    /// <summary>
    /// Browser sign-in: starts a request, opens its verification page, waits for approval, stores
    /// the access URL through the authorization service, saves the returned profile and updates the
    /// UI. Closing the app cancels quietly; any other failure is shown as an error.
    /// </summary>
    private async Task AuthorizeAsync()
    {
        if (_operationRunning) return;
        SetBusy(true, "Открываем вход в браузере…");
        try
        {
            // The verification URI comes from the start request and is opened with the shell, so
            // the default browser handles it.
            var request = await _desktopAuthorization.StartAsync(_lifetime.Token);
            Process.Start(new ProcessStartInfo(request.VerificationUri.AbsoluteUri) { UseShellExecute = true });
            OperationText.Text = "Подтвердите вход в браузере";
            // Waits until the user approves in the browser or _lifetime is cancelled.
            var result = await _desktopAuthorization.WaitForApprovalAsync(request, _lifetime.Token);
            await _authorization.AuthorizeAsync(result.AccessUrl, _lifetime.Token);
            AccountProfileStore.Write(new(result.Username, result.AvatarUrl, result.SubscriptionExpiresAt, result.DisplayName, result.PublicId));
            _authorized = true;
            UpdateAccountUi();
            ApplyAuthorizationState();
            OperationText.Text = "Аккаунт подключён";
            await NavigateAsync(HomePage, HomeNav);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception caught) { ShowError(caught.Message); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Runs one action of the PowerShell runtime script and updates connection state from its exit
    /// code and output. Status is the only quiet action: it skips when a poll is already running
    /// and never shows busy UI; every other action refuses to start while busy and returns false.
    /// Returns true on success, false on failure, timeout or cancellation.
    /// </summary>
    private async Task<bool> RunActionAsync(string action, bool allowSetupRetry = false, bool notify = true)
    {
        bool showProgress = action != "Status";
        // A second user-visible action while one is running is refused, not queued.
        if (showProgress && _operationRunning) return false;
        // An overlapping status poll reports success without running, so callers do not treat it
        // as an error.
        if (!showProgress && _statusRefreshRunning) return true;
        string script = GetRuntimeScript();
        // A missing script marks the app disconnected; only Status returns true, so the background
        // poll shows no error.
        if (!File.Exists(script))
        {
            _connected = false;
            UpdateConnectionUi();
            if (action != "Status") ShowError("Не найден системный модуль Talnovia.");
            return action == "Status";
        }
        string busyText = action switch
        {
            "Disconnect" => "Отключаем…",
            "Install" => "Выполняем автонастройку…",
            "AppSchedule" => "Применяем автозапуск…",
            _ => "Подключаем защиту…"
        };
        // Status sets only its own flag, so a poll never disables the connect button or mode
        // toggles.
        if (showProgress) SetBusy(true, busyText);
        else _statusRefreshRunning = true;
        // A poll that overlaps a Connect, Install or Disconnect reports the state from before it.
        var changeAtStart = _lastConnectionChangeUtc;
        var output = new StringBuilder();
        Process? process = null;
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // Each item is passed as its own argument, so a script path with spaces stays one
            // argument; the script receives the action name after -Action.
            foreach (string argument in new[] { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-ExecutionPolicy", "Bypass", "-File", script, "-Action", action, "-NoElevation" })
                startInfo.ArgumentList.Add(argument);
            process = new() { StartInfo = startInfo };
            // Only user-visible runs are tracked, so Dispose kills them but not a status poll.
            if (showProgress) _activeProcess = process;
            // The setup overlay appears before the process starts, starting at 4 percent.
            if (action == "Install") ShowSetupProgress();
            // The output handlers run on thread-pool threads: the shared builder is locked, and
            // progress updates are marshalled to the UI thread.
            process.OutputDataReceived += (_, args) =>
            {
                if (args.Data is null) return;
                lock (output) output.AppendLine(args.Data);
                if (action == "Install") Dispatcher.BeginInvoke(() => AdvanceSetupProgress(args.Data));
            };
            process.ErrorDataReceived += (_, args) =>
            {
                if (args.Data is null) return;
                lock (output) output.AppendLine(args.Data);
                if (action == "Install") Dispatcher.BeginInvoke(() => AdvanceSetupProgress(args.Data));
            };
            // Asynchronous reading must start right after Start so neither redirected pipe fills
            // and blocks the script.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            using var timeout = Threading.CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // Install gets 12 minutes and every other action 3; the linked source also ends the
            // wait when the app closes.
            timeout.CancelAfter(action == "Install" ? TimeSpan.FromMinutes(12) : TimeSpan.FromMinutes(3));
            await process.WaitForExitAsync(timeout.Token);
            // The parameterless wait returns only once redirected output has been fully read, so
            // the text below includes the script's last lines.
            process.WaitForExit();
            int exitCode = process.ExitCode;
            string text = output.ToString();
            // A failed run whose output contains the NeedsSetup marker offers setup instead of an
            // error, but only for callers that allow it.
            if (exitCode != 0 && allowSetupRetry && text.Contains("NeedsSetup: true", StringComparison.OrdinalIgnoreCase))
            {
                SetBusy(false);
                bool accepted = await ShowSetupConsentAsync("Нужна автонастройка", "Перед подключением TalnoVia должен подобрать рабочую DPI-стратегию для этой сети.");
                // The retry runs Install without allowSetupRetry, so a second NeedsSetup reply
                // cannot prompt again; SetBusy(false) above is needed for Install to pass the busy
                // check.
                return accepted && await RunActionAsync("Install");
            }
            if (exitCode != 0)
            {
                // Shows the last seven non-empty trimmed lines of combined output as the error
                // text.
                ShowError(LastLines(text, 7));
                return false;
            }
            // Install ends with a connected state as well as a configured strategy.
            if (action is "Connect" or "Install") _connected = true;
            if (action == "Install")
            {
                _dpiConfigured = true;
                _dpiActive = true;
                UpdateSetupButtonState();
                CompleteSetupProgress();
                // Leaves the 100 percent state visible briefly before the overlay closes.
                await Task.Delay(450);
                AutoSetupOverlay.Visibility = Visibility.Collapsed;
            }
            if (action == "Disconnect") _connected = false;
            // Stamping the change time lets a status poll that started earlier discard its stale
            // result.
            if (action is "Connect" or "Install" or "Disconnect") _lastConnectionChangeUtc = DateTimeOffset.UtcNow;
            // Status output is applied only if no connection change finished while this poll ran.
            if (action == "Status" && _lastConnectionChangeUtc == changeAtStart) ParseStatus(text);
            UpdateConnectionUi();
            // Install and Status show no toast; a Disconnect toast stays in the window without a
            // tray balloon.
            if (notify && action == "Connect") ShowNotification("Защита включена", _connectionMode == VpnConnectionMode.Tun ? "TUN подключён и маршруты применены." : "Системный прокси подключён.");
            else if (notify && action == "Disconnect") ShowNotification("Защита выключена", "Соединение снова работает напрямую.", tray: false);
            return true;
        }
        catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested)
        {
            // Reached only on timeout, not on app close; the script's whole process tree is killed
            // before the error is shown.
            TryKill(process);
            ShowError("Операция превысила время ожидания.");
            return false;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception caught)
        {
            ShowError(caught.Message);
            return false;
        }
        finally
        {
            // Cleanup runs on every path: the process is disposed, the busy flag for this kind of
            // action is cleared, and a failed Install closes its overlay.
            process?.Dispose();
            if (ReferenceEquals(_activeProcess, process)) _activeProcess = null;
            if (showProgress) SetBusy(false);
            else _statusRefreshRunning = false;
            // A successful Install already closed the overlay at 100 percent; this closes it after
            // a failure or timeout.
            if (action == "Install" && _setupProgress < 100) AutoSetupOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Timer tick and post-setup refresh: runs the Status script, measures ping, and, while signed
    /// in, refreshes the profile at most once every two minutes. Skipped entirely while an action
    /// runs.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        if (_operationRunning) return;
        await RunActionAsync("Status");
        await RefreshPingAsync();
        if (_authorized && DateTimeOffset.UtcNow - _lastProfileRefreshUtc >= TimeSpan.FromMinutes(2))
            await RefreshAccountProfileAsync();
    }

    /// <summary>
    /// Reads the last Connected, Service and Strategy lines of the status output. Example: lines
    /// ending in True, Running and a strategy name give connected, DPI running and configured; a
    /// missing Strategy line means DPI still needs setup.
    /// </summary>
    private void ParseStatus(string output)
    {
        string? connected = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault(value => value.TrimStart().StartsWith("Connected:", StringComparison.OrdinalIgnoreCase));
        // Only a line ending in true counts; a missing line or any other value reads as
        // disconnected.
        _connected = connected?.EndsWith("true", StringComparison.OrdinalIgnoreCase) == true;
        string service = StatusValue(output, "Service:");
        string strategy = StatusValue(output, "Strategy:");
        _dpiActive = service.Equals("Running", StringComparison.OrdinalIgnoreCase);
        _dpiConfigured = !string.IsNullOrWhiteSpace(strategy);
        DpiStatusText.Text = _dpiActive ? "DPI: работает" : _dpiConfigured ? "DPI: настроен" : "DPI: нужна настройка";
        DpiStatusText.Foreground = _dpiActive ? Green : _dpiConfigured ? Purple : Muted;
        UpdateSetupButtonState();
    }

    /// <summary>
    /// Measures the time to open a TCP connection to the service host on port 443 and shows it in
    /// milliseconds; any failure, including the four-second timeout, shows the host as unavailable.
    /// </summary>
    private async Task RefreshPingAsync()
    {
        try
        {
            var watch = Stopwatch.StartNew();
            using var client = new TcpClient();
            using var timeout = new Threading.CancellationTokenSource(TimeSpan.FromSeconds(4));
            await client.ConnectAsync("vpn-portal.example", 443, timeout.Token);
            watch.Stop();
            PingText.Text = $"Пинг: {watch.ElapsedMilliseconds} мс";
        }
        catch { PingText.Text = "Пинг: недоступен"; }
    }

    private async void ThemeToggle_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Applies the theme at once, then saves all preferences; the autostart task is left as is.
        ApplyTheme(ThemeToggle.IsChecked == true);
        await SavePreferencesAsync(schedule: false);
    }

    private async void AdvancedInfoToggle_Click(object sender, RoutedEventArgs eventArgs)
    {
        UpdateAdvancedInfoVisibility();
        await SavePreferencesAsync(schedule: false);
    }

    /// <summary>
    /// Shows or hides the advanced home panel from its toggle and fetches traffic at once when the
    /// panel opens while connected.
    /// </summary>
    private void UpdateAdvancedInfoVisibility()
    {
        AdvancedHomePanel.Visibility = AdvancedInfoToggle.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (AdvancedHomePanel.Visibility == Visibility.Visible && _connected)
            _ = RefreshTrafficAsync();
    }

    /// <summary>
    /// Starts the session clock on the first connected update and clears it and both totals once
    /// disconnected; the reset happens only when something is left to clear.
    /// </summary>
    private void UpdateMetricsState()
    {
        if (_connected)
            _connectedAt ??= DateTimeOffset.Now;
        else if (_connectedAt.HasValue || _downloadTotal != 0 || _uploadTotal != 0)
        {
            _connectedAt = null;
            _downloadTotal = 0;
            _uploadTotal = 0;
        }
        UpdateSessionTime();
        DownloadTrafficText.Text = FormatTrafficAmount(_downloadTotal);
        UploadTrafficText.Text = FormatTrafficAmount(_uploadTotal);
    }

    private void UpdateSessionTime()
    {
        // Zero while disconnected or before a start time exists.
        TimeSpan duration = _connected && _connectedAt is { } started
            ? DateTimeOffset.Now - started
            : TimeSpan.Zero;
        // Hours come from TotalHours, so a 26-hour session shows 26:mm:ss instead of wrapping to
        // 02.
        SessionTimeText.Text = $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
    }

    /// <summary>
    /// Fetches byte totals from the local metrics endpoint while connected; a failed status, bad
    /// JSON or network error leaves the last values on screen.
    /// </summary>
    private async Task RefreshTrafficAsync()
    {
        // Skipped while disconnected or while an earlier poll is still waiting, so one-second
        // ticks never stack requests.
        if (!_connected || _metricsRefreshRunning) return;
        _metricsRefreshRunning = true;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, MetricsEndpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", MetricsSecret);
            using var response = await _metricsClient.SendAsync(request, _lifetime.Token);
            // A non-success reply leaves the totals unchanged.
            if (!response.IsSuccessStatusCode) return;
            var payload = JsonNode.Parse(await response.Content.ReadAsStringAsync(_lifetime.Token));
            // A missing field reads as 0 and a negative value is clamped to 0.
            _downloadTotal = Math.Max(0, payload?["downloadTotal"]?.GetValue<long>() ?? 0);
            _uploadTotal = Math.Max(0, payload?["uploadTotal"]?.GetValue<long>() ?? 0);
            DownloadTrafficText.Text = FormatTrafficAmount(_downloadTotal);
            UploadTrafficText.Text = FormatTrafficAmount(_uploadTotal);
        }
        catch (OperationCanceledException) { }
        catch { /* The UI shows the latest known traffic while the VPN service restarts. */ }
        finally { _metricsRefreshRunning = false; }
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the largest unit is reached. Example: 1536
    /// gives 1.5 in the second unit; 500 stays in bytes as 500; a negative input shows 0 bytes.
    /// </summary>
    internal static string FormatTrafficAmount(long bytes)
    {
        string[] units = ["Б", "КБ", "МБ", "ГБ", "ТБ"];
        double value = Math.Max(0, bytes);
        int index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }
        // Bytes are shown as whole numbers; larger units keep up to two decimals, with trailing
        // zeros dropped.
        return index == 0 ? $"{value:0} {units[index]}" : $"{value:0.##} {units[index]}";
    }

    /// <summary>
    /// Repaints the status card, connect button and proxy card from _connected, _connectionMode and
    /// the rule count, then refreshes metrics and the tray menu.
    /// </summary>
    private void UpdateConnectionUi()
    {
        StatusTitle.Text = _connected ? "Защита активна" : "Не подключено";
        StatusTitle.Foreground = _connected ? Green : Ink;
        // In TUN mode the caption depends on rules: none means all traffic is routed, otherwise
        // only the chosen items.
        StatusCaption.Text = _connected
            ? _connectionMode == VpnConnectionMode.Tun
                ? _rules.Count == 0 ? "Весь трафик защищён." : "Выбранные приложения, папки и сайты защищены."
                : "Весь совместимый трафик идёт через VPN."
            : "Трафик идёт напрямую. Правила сохранены.";
        ConnectButton.Content = _connected ? "Отключить" : "Подключить";
        // The disconnected button uses the static purple; the connected one reads the current
        // Surface resource so it follows the theme.
        ConnectButton.Background = _connected ? (Brush)FindResource("Surface") : Purple;
        ConnectButton.Foreground = _connected ? Purple : Brushes.White;
        ConnectButton.BorderBrush = Purple;
        StatusRing.Stroke = _connected ? Green : Purple;
        StatusGlyph.Stroke = _connected ? Green : Purple;
        PulseRing.Fill = _connected ? GreenSoft : PurpleSoft;
        // Clears any operation message, including a failure hint set just before by the caller.
        OperationText.Text = string.Empty;
        ProxyContextText.Text = _connected ? "Весь совместимый трафик через VPN" : "Все сайты через системный прокси";
        UpdateMetricsState();
        UpdateTrayMenu();
    }

    /// <summary>
    /// Sets the busy flag, toggles the connect and mode controls, optionally shows a message, and
    /// pulses the status ring while busy.
    /// </summary>
    private void SetBusy(bool busy, string? text = null)
    {
        _operationRunning = busy;
        ConnectButton.IsEnabled = !busy;
        ProxyMode.IsEnabled = !busy;
        TunMode.IsEnabled = !busy;
        if (text is not null) OperationText.Text = text;
        // When idle and disconnected, a message ending in an ellipsis is cleared so it does not
        // linger; other messages stay.
        if (!busy && !_connected && OperationText.Text.EndsWith('…')) OperationText.Text = string.Empty;
        if (busy)
        {
            // Opacity swings between 0.72 and 1 every 760 ms until cleared.
            var pulse = new DoubleAnimation(0.72, 1, TimeSpan.FromMilliseconds(760))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            PulseRing.BeginAnimation(OpacityProperty, pulse);
        }
        else
        {
            PulseRing.BeginAnimation(OpacityProperty, null);
            PulseRing.Opacity = 1;
        }
    }

    /// <summary>
    /// Called on a background thread by NetworkChange; the check runs on the UI thread, and an
    /// empty signature from a failed enumeration or an unchanged one never starts recovery.
    /// </summary>
    private void OnNetworkAddressChanged(object? sender, EventArgs eventArgs)
    {
        if (_disposed) return;
        Dispatcher.BeginInvoke(() =>
        {
            string signature = GetPhysicalNetworkSignature();
            if (string.IsNullOrWhiteSpace(signature) || signature == _networkSignature) return;
            _networkSignature = signature;
            ScheduleNetworkRecovery();
        });
    }

    /// <summary>
    /// Restarts the recovery wait, so a burst of address changes produces one recovery after the
    /// last of them.
    /// </summary>
    private void ScheduleNetworkRecovery()
    {
        _networkRecoveryCancellation?.Cancel();
        _networkRecoveryCancellation?.Dispose();
        _networkRecoveryCancellation = Threading.CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _ = RecoverAfterNetworkChangeAsync(_networkRecoveryCancellation.Token);
    }

    /// <summary>
    /// After three quiet seconds, reconnects when still connected and no connection change finished
    /// in the last 12 seconds, waiting first for any running action; a disconnected app is left
    /// alone.
    /// </summary>
    private async Task RecoverAfterNetworkChangeAsync(Threading.CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
            // The 12-second window stops a connect's own adapter changes from making it restart
            // itself.
            if (!_connected || DateTimeOffset.UtcNow - _lastConnectionChangeUtc < TimeSpan.FromSeconds(12)) return;
            while (_operationRunning) await Task.Delay(150, cancellationToken);
            // A failed disconnect ends recovery and leaves the existing connection alone.
            if (!await RunActionAsync("Disconnect", notify: false)) return;
            // Only closing the app stops Connect here. A newer change that cancelled this recovery
            // during Disconnect would otherwise find the app disconnected and leave protection off.
            if (_lifetime.IsCancellationRequested) return;
            if (await RunActionAsync("Connect", allowSetupRetry: true, notify: false))
                ShowNotification("Сеть изменилась", "TalnoVia автоматически восстановил защиту.");
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Builds one string from up, non-loopback, non-tunnel adapters, excluding the app's own
    /// adapter by name and description, as id:gateways sorted ordinally and joined with '|'. A
    /// change of adapter or gateway changes the string; any enumeration error gives an empty
    /// string.
    /// </summary>
    private static string GetPhysicalNetworkSignature()
    {
        try
        {
            return string.Join('|', NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.OperationalStatus == OperationalStatus.Up
                    && item.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && item.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                    && !item.Name.Contains("Talnovia", StringComparison.OrdinalIgnoreCase)
                    && !item.Description.Contains("sing-box", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Id + ":" + string.Join(',', item.GetIPProperties().GatewayAddresses.Select(gateway => gateway.Address)))
                .OrderBy(value => value, StringComparer.Ordinal));
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Replaces the in-memory rules with what the routing service has stored; a read failure leaves
    /// an empty list, which the UI shows as all traffic routed.
    /// </summary>
    private void ReloadRules()
    {
        _rules.Clear();
        try { _rules.AddRange(VpnRoutingService.ReadRules()); }
        catch { }
        RenderRules();
        UpdateRouteSummary();
    }

    /// <summary>
    /// Rebuilds every list item, which also redraws the glyph icons with the current purple.
    /// </summary>
    private void RenderRules()
    {
        _routeItems.Clear();
        foreach (var rule in _rules)
            _routeItems.Add(new(rule, GetRuleIcon(rule)));
    }

    /// <summary>
    /// Counts rules by kind for the home card. Example: two applications, one folder, no sites
    /// shows 2, 1 and 0; no rules shows the all-traffic text.
    /// </summary>
    private void UpdateRouteSummary()
    {
        int apps = _rules.Count(rule => rule.Kind == VpnRouteKind.Application);
        int folders = _rules.Count(rule => rule.Kind == VpnRouteKind.Folder);
        int sites = _rules.Count(rule => rule.Kind == VpnRouteKind.Website);
        RouteSummary.Text = _rules.Count == 0
            ? "Весь трафик через VPN"
            : $"{apps} прилож.  ·  {folders} папок  ·  {sites} сайтов";
    }

    /// <summary>
    /// Saves the rules, reloads them from storage, and, when connected in TUN mode, regenerates the
    /// configuration and schedules a restart; an error is shown and the in-memory list keeps the
    /// edit.
    /// </summary>
    private void PersistRules()
    {
        try
        {
            VpnRoutingService.SaveRules(_rules);
            // Reloading replaces the list with what the service actually stored.
            ReloadRules();
            // A disconnected or Proxy-mode app only saves; the next TUN connect uses the new
            // rules.
            if (_connected && _connectionMode == VpnConnectionMode.Tun)
            {
                VpnRoutingService.GenerateRuntimeConfiguration(true);
                ScheduleTunRoutingRestart();
            }
        }
        catch (Exception caught) { ShowError(caught.Message); }
    }

    /// <summary>
    /// Cancels any pending restart, so several quick edits produce one restart after the last.
    /// </summary>
    private void ScheduleTunRoutingRestart()
    {
        _routeApplyCancellation?.Cancel();
        _routeApplyCancellation?.Dispose();
        _routeApplyCancellation = Threading.CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        OperationText.Text = "Применяем маршрутизацию…";
        _ = ApplyTunRoutingChangesAsync(_routeApplyCancellation.Token);
    }

    /// <summary>
    /// After a 350 ms debounce and any running action, restarts a TUN connection with the current
    /// rules; it quits if the app is no longer connected in TUN mode.
    /// </summary>
    private async Task ApplyTunRoutingChangesAsync(Threading.CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(350, cancellationToken);
            while (_operationRunning) await Task.Delay(120, cancellationToken);
            // Checked after waiting, because the user may have disconnected or switched mode
            // meanwhile.
            if (!_connected || _connectionMode != VpnConnectionMode.Tun) return;
            if (!await RunActionAsync("Disconnect", notify: false)) return;
            // Only closing the app stops Connect here. A newer edit that cancelled this restart
            // during Disconnect waits for it and would otherwise find the app disconnected.
            if (_lifetime.IsCancellationRequested) return;
            if (await RunActionAsync("Connect", allowSetupRetry: true, notify: false))
                ShowNotification("Маршрутизация обновлена", _rules.Count == 0 ? "TUN перезапущен: защищён весь трафик." : "TUN перезапущен с новыми правилами.");
        }
        catch (OperationCanceledException) { }
    }

    private void AddApplication_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The picker is modal; each selected path becomes its own Application rule.
        var picker = new ProcessPickerWindow { Owner = this };
        if (picker.ShowDialog() != true) return;
        foreach (var path in picker.SelectedPaths)
            _rules.Add(new(VpnRouteKind.Application, path));
        // Every add and remove ends in PersistRules, so the stored rules and the running tunnel
        // follow each edit.
        PersistRules();
    }

    private void AddFolder_Click(object sender, RoutedEventArgs eventArgs)
    {
        // A folder rule covers the folder and its subfolders, as the dialog's description says.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Все приложения в выбранной папке и подпапках пойдут через VPN",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        _rules.Add(new(VpnRouteKind.Folder, dialog.SelectedPath));
        PersistRules();
    }

    private void AddWebsite_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The current website rules are handed to the picker; each domain it returns is added as a
        // Website rule.
        var picker = new WebsitePickerWindow(_rules.Where(rule => rule.Kind == VpnRouteKind.Website).Select(rule => rule.Path))
        {
            Owner = this
        };
        if (picker.ShowDialog() != true) return;
        foreach (var domain in picker.SelectedDomains)
            _rules.Add(new(VpnRouteKind.Website, domain));
        PersistRules();
    }

    private void RemoveRoute_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Each remove button carries its rule in Tag; a click from anything else does nothing.
        if (sender is Button button && button.Tag is VpnRouteRule rule)
        {
            _rules.Remove(rule);
            PersistRules();
        }
    }

    /// <summary>
    /// Reads five toggles from the config file with their defaults; if the file cannot be read or
    /// parsed, only update, theme and advanced info get defaults. The theme is applied either way.
    /// </summary>
    private void LoadPreferences()
    {
        try
        {
            var config = ReadConfig();
            AutostartToggle.IsChecked = config["appAutoStart"]?.GetValue<bool>() ?? false;
            AutoUpdateToggle.IsChecked = config["autoUpdate"]?.GetValue<bool>() ?? true;
            GameModeToggle.IsChecked = config["gameMode"]?.GetValue<bool>() ?? true;
            ThemeToggle.IsChecked = config["darkTheme"]?.GetValue<bool>() ?? true;
            AdvancedInfoToggle.IsChecked = config["showAdvancedInfo"]?.GetValue<bool>() ?? false;
        }
        catch { AutoUpdateToggle.IsChecked = true; ThemeToggle.IsChecked = true; AdvancedInfoToggle.IsChecked = false; }
        ApplyTheme(ThemeToggle.IsChecked ?? true);
        UpdateAdvancedInfoVisibility();
    }
    /// <summary>
    /// Writes the chosen palette into the window resources and the static brushes, then repaints
    /// everything that copied a brush in code: navigation, route icons, the connection card and the
    /// setup button.
    /// </summary>
    private void ApplyTheme(bool dark)
    {
        var palette = dark
            ? new Dictionary<string, string>
            {
                ["Canvas"] = "#0C0A14", ["Surface"] = "#171320", ["Sidebar"] = "#110E1B",
                ["Purple"] = "#A783FF", ["PurpleHover"] = "#B496FF", ["PurpleSoft"] = "#2A2041",
                ["Ink"] = "#F5F1FF", ["Muted"] = "#AAA2BC", ["Line"] = "#342D45",
                ["Green"] = "#42D99B", ["GreenSoft"] = "#153D31", ["Danger"] = "#FF6B84",
                ["ToggleOff"] = "#443C55"
            }
            : new Dictionary<string, string>
            {
                ["Canvas"] = "#FBFAFF", ["Surface"] = "#FFFFFF", ["Sidebar"] = "#F6F2FF",
                ["Purple"] = "#7547E8", ["PurpleHover"] = "#6436D5", ["PurpleSoft"] = "#EEE7FF",
                ["Ink"] = "#17132B", ["Muted"] = "#716B86", ["Line"] = "#E7E0F2",
                ["Green"] = "#14A96B", ["GreenSoft"] = "#DDF8ED", ["Danger"] = "#E64D68",
                ["ToggleOff"] = "#D8D2E3"
            };
        // Replacing resource values updates controls bound to these keys dynamically; controls
        // given a brush in code need the repaint calls below.
        foreach (var entry in palette) Resources[entry.Key] = Brush(entry.Value);
        Purple = Brush(palette["Purple"]);
        PurpleHover = Brush(palette["PurpleHover"]);
        PurpleSoft = Brush(palette["PurpleSoft"]);
        Ink = Brush(palette["Ink"]);
        Muted = Brush(palette["Muted"]);
        Line = Brush(palette["Line"]);
        Green = Brush(palette["Green"]);
        GreenSoft = Brush(palette["GreenSoft"]);
        // Process picker windows opened later take this theme.
        ProcessPickerWindow.UseDarkTheme = dark;
        ThemeLabel.Text = dark ? "Тёмная тема" : "Светлая тема";
        // The highlighted button is derived from the active page because SetNavigationState needs
        // the new brushes.
        var selected = _activePage == RoutesPage ? RoutesNav : _activePage == SettingsPage ? SettingsNav : _activePage == AccountPage ? AccountNav : HomeNav;
        SetNavigationState(selected);
        RenderRules();
        UpdateConnectionUi();
        UpdateSetupButtonState();
    }

    private async void AutostartToggle_Click(object sender, RoutedEventArgs eventArgs) => await SavePreferencesAsync(schedule: true);
    private async void AutoUpdateToggle_Click(object sender, RoutedEventArgs eventArgs) => await SavePreferencesAsync(schedule: false);
    private async void GameModeToggle_Click(object sender, RoutedEventArgs eventArgs) => await SavePreferencesAsync(schedule: false);

    /// <summary>
    /// Rewrites the five preference keys into the existing config object, so other keys in the file
    /// are kept, then updates the Windows autostart task only when schedule is true.
    /// </summary>
    private async Task SavePreferencesAsync(bool schedule)
    {
        try
        {
            // Read-modify-write: a missing or corrupt file throws and is shown as an error without
            // writing anything.
            var config = ReadConfig();
            config["appAutoStart"] = AutostartToggle.IsChecked == true;
            config["autoUpdate"] = AutoUpdateToggle.IsChecked == true;
            config["gameMode"] = GameModeToggle.IsChecked == true;
            config["darkTheme"] = ThemeToggle.IsChecked == true;
            config["showAdvancedInfo"] = AdvancedInfoToggle.IsChecked == true;
            WriteConfig(config);
            // The preference file is saved before the task change, so a failed schtasks call still
            // leaves the setting saved, with a warning.
            bool saved = !schedule || await ApplyAutostartTaskAsync(AutostartToggle.IsChecked == true);
            SettingsStatusText.Text = saved ? "Настройки сохранены" : "Настройка сохранена, но автозапуск Windows не применён";
            SettingsStatusText.Foreground = saved ? Green : Brush("#D93B5B");
        }
        catch (Exception caught) { ShowError(caught.Message); }
    }

    /// <summary>
    /// Creates or deletes the logon task with schtasks, then queries it. Enabling succeeds only if
    /// creation exited with 0 and the query finds the task; disabling succeeds when the query no
    /// longer finds it, whatever the delete returned.
    /// </summary>
    private async Task<bool> ApplyAutostartTaskAsync(bool enabled)
    {
        // Disabled while schtasks runs so a second click cannot start another change.
        AutostartToggle.IsEnabled = false;
        try
        {
            string executable = Path.Combine(Environment.SystemDirectory, "schtasks.exe");
            var startInfo = new ProcessStartInfo { FileName = executable, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true };
            if (enabled)
            {
                // The task runs this executable with --autostart at logon with highest privileges;
                // /F replaces an existing task of the same name.
                foreach (string argument in new[] { "/Create", "/TN", AppStartupTaskName, "/TR", "\"" + Environment.ProcessPath + "\" --autostart", "/SC", "ONLOGON", "/RL", "HIGHEST", "/F" })
                    startInfo.ArgumentList.Add(argument);
            }
            else
            {
                foreach (string argument in new[] { "/Delete", "/TN", AppStartupTaskName, "/F" })
                    startInfo.ArgumentList.Add(argument);
            }
            // Start returns null if no process was started; that becomes an error shown by the
            // caller.
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Не удалось открыть планировщик Windows.");
            using var timeout = Threading.CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // A 15-second timeout or app close throws OperationCanceledException, which is
            // reported as not applied.
            await process.WaitForExitAsync(timeout.Token);
            bool success = process.ExitCode == 0;
            // Verify the persisted task so the setting cannot silently diverge from Windows state.
            var verification = new ProcessStartInfo { FileName = executable, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            foreach (string argument in new[] { "/Query", "/TN", AppStartupTaskName })
                verification.ArgumentList.Add(argument);
            // The query has no redirected output, so nothing has to be read before it exits; a
            // query that does not finish within ten seconds counts as the task not existing.
            using var queryProcess = Process.Start(verification);
            bool actualState = queryProcess?.WaitForExit(10_000) == true && queryProcess.ExitCode == 0;
            return enabled ? success && actualState : !actualState;
        }
        catch (OperationCanceledException) { return false; }
        finally { AutostartToggle.IsEnabled = true; }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs eventArgs) => await CheckUpdatesAsync();

    /// <summary>
    /// Checks for a new version; when one exists it downloads it, starts the installer and exits
    /// the app. Silent mode, used at startup, shows no busy state and no prompts and installs
    /// without asking; a manual check asks first and shows download progress.
    /// </summary>
    private async Task CheckUpdatesAsync(bool silent = false)
    {
        // Only one check runs at a time; a manual check also waits for any other action, while a
        // silent one does not.
        if (_updateRunning || !silent && _operationRunning) return;
        _updateRunning = true;
        if (!silent) SetBusy(true, "Проверяем обновления…");
        if (!silent) SetUpdateButtonState("Проверяем…");
        try
        {
            var package = await _updates.CheckAsync(_lifetime.Token);
            if (package is null)
            {
                if (!silent) ShowNotification("Обновлений нет", "Установлена актуальная версия Talnovia VPN.", tray: false);
                if (!silent) SetUpdateButtonState("Обновлений нет  ✓", success: true);
                return;
            }
            // The new-version notice appears in both modes, before any prompt.
            ShowNotification("Вышла новая версия TalnoVia", $"Версия {package.Version} готова к установке.");
            if (!silent && MessageBox.Show(this, $"Доступна версия {package.Version}. Установить?", "Обновление Talnovia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                SetUpdateButtonState("Проверить обновления");
                return;
            }
            // Progress reports only on manual checks, where they update the button text and bar.
            var progress = silent ? null : new Progress<int>(value => SetUpdateButtonState($"Загружено {value}%", value));
            string installer = await _updates.DownloadAsync(package, progress, _lifetime.Token);
            if (!silent) SetUpdateButtonState("Загружено 100%", 100, success: true);
            // The app exits right after starting the installer.
            UpdateService.StartInstaller(installer, silent);
            ExitApplication();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
        catch (Exception caught)
        {
            // A silent check hides its errors; a manual one shows them and offers a retry.
            if (!silent)
            {
                SetUpdateButtonState("Повторить обновление", error: true);
                ShowError(caught.Message);
            }
        }
        finally
        {
            _updateRunning = false;
            if (!silent) SetBusy(false);
        }
    }

    /// <summary>
    /// Signed in: disconnects if needed, clears the saved authorization and profile, and shows the
    /// account page; signed out: starts the browser sign-in.
    /// </summary>
    private async void AccountButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_authorized)
        {
            // Logout runs even when the disconnect fails.
            if (_connected) await RunActionAsync("Disconnect");
            _authorization.Logout();
            AccountProfileStore.Delete();
            _authorized = false;
            UpdateAccountUi();
            ApplyAuthorizationState();
            await NavigateAsync(AccountPage, AccountNav, animate: false);
        }
        else await AuthorizeAsync();
    }

    /// <summary>
    /// Reruns DPI setup after consent and then refreshes status, so DPI text reflects the new
    /// strategy.
    /// </summary>
    private async void SetupButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!await ShowSetupConsentAsync("Обновить автонастройку", "TalnoVia повторно проверит сеть и выберет наиболее стабильную DPI-стратегию. Настройки подключения сохранятся."))
            return;
        // The status refresh runs only after a successful Install.
        if (await RunActionAsync("Install")) await RefreshStatusAsync();
    }

    /// <summary>
    /// Shows the consent overlay and returns a task that completes with the user's choice; a prompt
    /// still open is answered false first, so only one caller waits at a time.
    /// </summary>
    private Task<bool> ShowSetupConsentAsync(string title, string message)
    {
        _setupConsentCompletion?.TrySetResult(false);
        // Continuations run asynchronously, so the awaiting code does not run inside
        // CloseSetupConsent's click handler.
        _setupConsentCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        SetupConsentTitle.Text = title;
        SetupConsentText.Text = message;
        SetupConsentOverlay.Visibility = Visibility.Visible;
        SetupConsentOverlay.Opacity = 0;
        SetupConsentOverlay.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
        // Focus is set at Input priority, after the overlay is laid out, so Enter accepts at once.
        Dispatcher.BeginInvoke(() => SetupConsentAcceptButton.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        return _setupConsentCompletion.Task;
    }

    private void SetupConsentAccept_Click(object sender, RoutedEventArgs eventArgs) => CloseSetupConsent(true);
    private void SetupConsentCancel_Click(object sender, RoutedEventArgs eventArgs) => CloseSetupConsent(false);

    /// <summary>
    /// Hides the overlay and completes the pending prompt; the field is cleared first so the same
    /// prompt cannot be completed twice.
    /// </summary>
    private void CloseSetupConsent(bool accepted)
    {
        SetupConsentOverlay.BeginAnimation(OpacityProperty, null);
        SetupConsentOverlay.Visibility = Visibility.Collapsed;
        var completion = _setupConsentCompletion;
        _setupConsentCompletion = null;
        completion?.TrySetResult(accepted);
    }

    /// <summary>
    /// Marks the setup button as done once a strategy exists; the button still runs setup again
    /// when clicked.
    /// </summary>
    private void UpdateSetupButtonState()
    {
        SetupConfiguredCheck.Visibility = _dpiConfigured ? Visibility.Visible : Visibility.Collapsed;
        SetupButton.BorderBrush = _dpiConfigured ? Green : Line;
        SetupButton.ToolTip = _dpiConfigured ? "DPI уже настроен. Нажмите, чтобы выполнить настройку заново." : "Запустить автоматическую настройку DPI";
    }

    /// <summary>
    /// Sets the update button text, colour and optional progress bar; success wins over error when
    /// both are passed.
    /// </summary>
    private void SetUpdateButtonState(string text, int? progress = null, bool success = false, bool error = false)
    {
        UpdateButtonText.Text = text;
        UpdateButtonText.Foreground = success ? Green : error ? Brush("#D93B5B") : Ink;
        UpdateButtonProgress.Visibility = progress is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateButtonProgress.Value = progress ?? 0;
        UpdateButton.BorderBrush = success ? Green : error ? Brush("#D93B5B") : Line;
    }

    /// <summary>
    /// Uses the executable's own icon when it can be read, falls back to the generic application
    /// icon, and opens the window on a left click or double click.
    /// </summary>
    private void ConfigureTray()
    {
        try { _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); }
        catch { _tray.Icon = System.Drawing.SystemIcons.Application; }
        _tray.Text = "Talnovia VPN";
        _tray.Visible = true;
        // The tray callbacks run on the UI thread; Invoke is harmless there and keeps the calls on
        // the dispatcher.
        _tray.MouseClick += (_, eventArgs) =>
        {
            if (eventArgs.Button == System.Windows.Forms.MouseButtons.Left)
                Dispatcher.Invoke(RestoreFromTray);
        };
        _tray.DoubleClick += (_, _) => Dispatcher.Invoke(RestoreFromTray);
        UpdateTrayMenu();
    }

    /// <summary>
    /// Shows the in-window toast with a short slide-in and optionally a tray balloon; the toast
    /// hides after 4.5 seconds unless a newer one replaces it first.
    /// </summary>
    private void ShowNotification(string title, string message, bool tray = true)
    {
        if (_disposed) return;
        // Cancelling the old timer stops it from hiding the newer toast early.
        _toastCancellation?.Cancel();
        _toastCancellation?.Dispose();
        _toastCancellation = Threading.CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        ToastTitle.Text = title;
        ToastMessage.Text = message;
        NotificationToast.Visibility = Visibility.Visible;
        NotificationToast.Opacity = 0;
        // A fresh transform each time, so the slide animation starts from -8 pixels.
        NotificationToast.RenderTransform = new TranslateTransform(0, -8);
        var entrance = TimeSpan.FromMilliseconds(170);
        NotificationToast.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, entrance));
        ((TranslateTransform)NotificationToast.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-8, 0, entrance));
        if (tray)
        {
            _tray.BalloonTipTitle = title;
            _tray.BalloonTipText = message;
            _tray.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            _tray.ShowBalloonTip(4500);
        }
        _ = HideNotificationAfterDelayAsync(_toastCancellation.Token);
    }

    /// <summary>
    /// Waits 4.5 seconds, then hides the toast on the UI thread; cancellation means a newer toast
    /// or app close.
    /// </summary>
    private async Task HideNotificationAfterDelayAsync(Threading.CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(4.5), cancellationToken);
            await Dispatcher.InvokeAsync(HideNotification);
        }
        catch (OperationCanceledException) { }
    }

    private void NotificationClose_Click(object sender, RoutedEventArgs eventArgs) => HideNotification();

    private void HideNotification()
    {
        NotificationToast.BeginAnimation(OpacityProperty, null);
        NotificationToast.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Refreshes the stored profile from the server using the saved key and updates the account
    /// panel; errors other than app close keep the stored profile.
    /// </summary>
    private async Task RefreshAccountProfileAsync()
    {
        // Stamped before the checks, so a skipped or failed refresh also waits two minutes before
        // the next try.
        _lastProfileRefreshUtc = DateTimeOffset.UtcNow;
        if (!_authorized || _authorization.SavedKey is not { Length: > 0 } key) return;
        try
        {
            var profile = await _desktopAuthorization.RefreshProfileAsync(key, _lifetime.Token);
            AccountProfileStore.Write(new(profile.Username, profile.AvatarUrl, profile.SubscriptionExpiresAt, profile.DisplayName, profile.PublicId));
            NotifySubscriptionRenewal(profile.SubscriptionExpiresAt);
            UpdateAccountUi();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch { /* Keep the previously authoritative local preview during transient API outages. */ }
    }

    /// <summary>
    /// Records the new expiry and shows a toast only when both the old and new dates are known and
    /// the new one is more than a minute later. Example: an expiry moved 30 days forward notifies;
    /// a 30-second shift or the first known value only records.
    /// </summary>
    private void NotifySubscriptionRenewal(DateTimeOffset? expiresAt)
    {
        var previous = _knownSubscriptionExpiry;
        _knownSubscriptionExpiry = expiresAt;
        if (previous is not { } prior || expiresAt is not { } current || current <= prior.AddMinutes(1))
            return;
        ShowNotification("Подписка продлена", $"Доступ активен до {current.LocalDateTime:dd.MM.yyyy}.");
    }

    /// <summary>
    /// Builds a fresh tray menu from the current state each time and swaps it in, disposing the old
    /// menu after it has been replaced.
    /// </summary>
    private void UpdateTrayMenu()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => Dispatcher.Invoke(RestoreFromTray));
        // The label reads disconnect or connect from _connected at build time; the click still
        // goes through ToggleConnectionAsync, which checks the live state.
        menu.Items.Add(_connected ? "Отключить" : "Подключить", null, async (_, _) =>
            await Dispatcher.InvokeAsync(async () => await ToggleConnectionAsync()));
        // Restores the window before navigating; enabled under the same rule as RoutesNav.
        menu.Items.Add("Маршрутизация", null, async (_, _) => await Dispatcher.InvokeAsync(async () =>
        {
            RestoreFromTray();
            await NavigateAsync(RoutesPage, RoutesNav);
        })).Enabled = _authorized && _connectionMode == VpnConnectionMode.Tun;
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Выход", null, (_, _) => Dispatcher.Invoke(ExitApplication));
        // The old menu is disposed only after the new one is attached, so the tray never points at
        // a disposed menu.
        var previous = _tray.ContextMenuStrip;
        _tray.ContextMenuStrip = menu;
        previous?.Dispose();
    }

    /// <summary>
    /// Hides the window and its taskbar button; the tray icon stays, so the app keeps running.
    /// </summary>
    private void HideToTray()
    {
        Hide();
        ShowInTaskbar = false;
    }

    /// <summary>
    /// Shows the window, resets a minimized state and brings it to the front.
    /// </summary>
    private void RestoreFromTray()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Does nothing after Dispose, when the tray and window are already torn down.
    /// </summary>
    internal void RestoreFromExternalLaunch()
    {
        if (!_disposed) RestoreFromTray();
    }

    /// <summary>
    /// The flag must be set before Close, because OnClosing otherwise cancels the close.
    /// </summary>
    private void ExitApplication()
    {
        _exitRequested = true;
        Close();
    }

    /// <summary>
    /// Any close without the exit flag, such as Alt+F4, is turned into hiding to the tray; a real
    /// exit disposes everything and shuts the application down.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs eventArgs)
    {
        if (!_exitRequested)
        {
            eventArgs.Cancel = true;
            HideToTray();
            return;
        }
        Dispose();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Ctrl+Enter toggles the connection, Ctrl+R opens routes when allowed, Ctrl+comma opens
    /// settings, and Escape returns home; each handled key is marked handled so focused controls do
    /// not also act on it.
    /// </summary>
    private async void OnShortcut(object sender, KeyEventArgs eventArgs)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && eventArgs.Key == Key.Enter)
        {
            eventArgs.Handled = true;
            await ToggleConnectionAsync();
        }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && eventArgs.Key == Key.R && RoutesNav.IsEnabled)
        {
            eventArgs.Handled = true;
            await NavigateAsync(RoutesPage, RoutesNav);
        }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && eventArgs.Key == Key.OemComma)
        {
            eventArgs.Handled = true;
            await NavigateAsync(SettingsPage, SettingsNav);
        }
        else if (eventArgs.Key == Key.Escape)
        {
            eventArgs.Handled = true;
            await NavigateAsync(HomePage, HomeNav);
        }
    }

    /// <summary>
    /// Uses the script under a .runtime folder beside the executable when that folder exists,
    /// otherwise the one under utils.
    /// </summary>
    private static string GetRuntimeScript()
    {
        string runtime = Directory.Exists(Path.Combine(AppContext.BaseDirectory, ".runtime"))
            ? Path.Combine(AppContext.BaseDirectory, ".runtime")
            : Path.Combine(AppContext.BaseDirectory, "utils");
        return Path.Combine(runtime, "auto-zapret.ps1");
    }

    /// <summary>
    /// Reads the config file next to the executable; a missing file or bad JSON throws, as does a
    /// JSON null or a root that is not an object.
    /// </summary>
    private static JsonObject ReadConfig()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "auto-zapret.config.json");
        return JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))?.AsObject()
            ?? throw new InvalidDataException("Файл настроек пуст.");
    }

    /// <summary>
    /// Writes to a temporary file and then moves it over the real one, so a failure during writing
    /// leaves the old file unchanged.
    /// </summary>
    private static void WriteConfig(JsonObject config)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "auto-zapret.config.json");
        string temp = path + ".tmp";
        // UTF-8 without a byte order mark, indented.
        File.WriteAllText(temp, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Application rules get the executable's own icon at 32 by 32 when the file exists and its
    /// icon can be read; every other case gets a stroked outline glyph, a folder for folder rules
    /// and a globe otherwise.
    /// </summary>
    private static ImageSource GetRuleIcon(VpnRouteRule rule)
    {
        if (rule.Kind == VpnRouteKind.Application && File.Exists(rule.Path))
        {
            try
            {
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(rule.Path);
                if (icon is not null)
                {
                    // Freezing makes the bitmap read-only and no longer tied to the icon handle
                    // that is disposed at the end of this block.
                    var image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(32, 32));
                    image.Freeze();
                    return image;
                }
            }
            catch { /* A readable file icon is optional. */ }
        }
        string glyph = rule.Kind == VpnRouteKind.Folder
            ? "M2,5 H7 L9,7 H16 V15 H2 Z"
            : "M9,1 A8,8 0 1 0 9,17 A8,8 0 1 0 9,1 M1,9 H17 M9,1 C5,5 5,13 9,17 M9,1 C13,5 13,13 9,17";
        // The glyph is drawn with the purple current at creation, which is why ApplyTheme rebuilds
        // the list.
        var glyphImage = new DrawingImage(new GeometryDrawing(null, new Pen(Purple, 1.5), Geometry.Parse(glyph)));
        glyphImage.Freeze();
        return glyphImage;
    }

    /// <summary>
    /// Blank messages are replaced by a generic text so the overlay is never empty.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = string.IsNullOrWhiteSpace(message) ? "Неизвестная ошибка." : message;
        ErrorOverlay.Visibility = Visibility.Visible;
    }
    private void ErrorClose_Click(object sender, RoutedEventArgs eventArgs) => ErrorOverlay.Visibility = Visibility.Collapsed;
    private void ErrorCopy_Click(object sender, RoutedEventArgs eventArgs) => CopyDiagnostics();
    private void CopyDiagnostics_Click(object sender, RoutedEventArgs eventArgs)
    {
        CopyDiagnostics();
        SettingsStatusText.Text = "Диагностика скопирована · ключи не включены";
    }

    /// <summary>
    /// Copies version, OS version, connection, mode, DPI state, rule count, whether a network was
    /// found and the last error text; rule paths, keys and the network signature itself are left
    /// out. A clipboard failure is ignored.
    /// </summary>
    private void CopyDiagnostics()
    {
        string diagnostics = string.Join(Environment.NewLine,
            "Talnovia VPN " + Version,
            "Windows " + Environment.OSVersion.Version,
            "Статус: " + (_connected ? "подключено" : "отключено"),
            "Режим: " + _connectionMode,
            "DPI: " + (_dpiActive ? "работает" : _dpiConfigured ? "настроен" : "не настроен"),
            "Правила: " + _rules.Count,
            "Сеть: " + (string.IsNullOrWhiteSpace(_networkSignature) ? "недоступна" : "обнаружена"),
            "Ошибка: " + ErrorText.Text);
        // The clipboard can be held by another process; failing to copy must not raise a second
        // error.
        try { Clipboard.SetText(diagnostics); } catch { }
    }

    /// <summary>
    /// Splits on line breaks, trims, drops empty lines and keeps the last count. Example: ten
    /// output lines with two blank give the last seven of the eight left.
    /// </summary>
    private static string LastLines(string value, int count)
        => string.Join(Environment.NewLine, value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(count));

    /// <summary>
    /// Returns the text after the label on the last line that starts with it, trimmed. Example: a
    /// line such as Service: Running gives Running; no such line gives an empty string.
    /// </summary>
    private static string StatusValue(string output, string label)
    {
        var line = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault(value => value.TrimStart().StartsWith(label, StringComparison.OrdinalIgnoreCase));
        return line is null ? string.Empty : line[(line.IndexOf(label, StringComparison.OrdinalIgnoreCase) + label.Length)..].Trim();
    }

    /// <summary>
    /// Fills the account panel from the stored profile; signed out, every profile field is hidden
    /// or blank, even if a stored profile is still present.
    /// </summary>
    private void UpdateAccountUi()
    {
        var profile = AccountProfileStore.Read();
        AccountButton.Content = _authorized ? "Выйти из аккаунта" : "Войти в аккаунт";
        // All leading @ signs are stripped and one is added back for display, so @@name shows as
        // @name.
        var handle = profile?.Username?.Trim().TrimStart('@');
        var displayName = profile?.DisplayName?.Trim();
        // Name order: display name, then handle, then a generic account label.
        AccountNameText.Text = !_authorized
            ? "Вход не выполнен"
            : !string.IsNullOrWhiteSpace(displayName)
                ? displayName
                : string.IsNullOrWhiteSpace(handle)
                    ? "Аккаунт Talnovia"
                    : handle;
        AccountHandleText.Text = _authorized && !string.IsNullOrWhiteSpace(handle)
            ? "@" + handle
            : string.Empty;
        AccountStateText.Text = _authorized
            ? "Аккаунт подключён"
            : "Войдите, чтобы подключаться и видеть подписку";
        // The public id is used only while signed in; a missing one hides the badge and shows a
        // dash in the advanced panel.
        var publicId = _authorized ? profile?.PublicId?.Trim() : null;
        AccountIdText.Text = publicId ?? string.Empty;
        AccountIdBadge.Visibility = string.IsNullOrWhiteSpace(publicId) ? Visibility.Collapsed : Visibility.Visible;
        AdvancedUserIdText.Text = string.IsNullOrWhiteSpace(publicId) ? "—" : publicId;
        SubscriptionPanel.Visibility = _authorized ? Visibility.Visible : Visibility.Collapsed;
        SetAccountAvatar(_authorized ? profile?.AvatarUrl : null);
        SubscriptionText.Text = _authorized
            ? profile?.SubscriptionExpiresAt is { } expiresAt
                ? $"Подписка до {expiresAt.LocalDateTime:dd.MM.yyyy}"
                : "Срок подписки уточняется сервером"
            : string.Empty;
    }
    /// <summary>
    /// Navigation and connecting require sign-in; connecting also requires no action to be running.
    /// </summary>
    private void ApplyAuthorizationState()
    {
        HomeNav.IsEnabled = _authorized;
        SettingsNav.IsEnabled = _authorized;
        ConnectButton.IsEnabled = _authorized && !_operationRunning;
        UpdateModeButtons();
    }

    /// <summary>
    /// Shows the fallback first and replaces it only with an absolute https image; download errors
    /// surface later through AccountAvatarImageFailed.
    /// </summary>
    private void SetAccountAvatar(string? avatarUrl)
    {
        AccountAvatarImage.Source = null;
        AccountAvatarImage.Visibility = Visibility.Collapsed;
        AccountAvatarFallback.Visibility = Visibility.Visible;
        if (!Uri.TryCreate(avatarUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            image.CacheOption = BitmapCacheOption.Default;
            // Skips WPF's image cache so a changed avatar at the same URL is fetched again.
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            image.EndInit();
            AccountAvatarImage.Source = image;
            AccountAvatarImage.Visibility = Visibility.Visible;
            AccountAvatarFallback.Visibility = Visibility.Collapsed;
        }
        catch
        {
            AccountAvatarImage.Source = null;
        }
    }

    /// <summary>
    /// Called when the avatar fails to download or decode after it was set, restoring the fallback.
    /// </summary>
    private void AccountAvatarImageFailed(object sender, ExceptionRoutedEventArgs eventArgs)
    {
        AccountAvatarImage.Source = null;
        AccountAvatarImage.Visibility = Visibility.Collapsed;
        AccountAvatarFallback.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Resets the setup overlay to 4 percent with its first stage text and shows it.
    /// </summary>
    private void ShowSetupProgress()
    {
        _setupProgress = 4;
        SetupProgressBar.Value = _setupProgress;
        SetupPercentText.Text = $"{_setupProgress}%";
        SetupStageText.Text = "Подготавливаем проверку соединения";
        AutoSetupOverlay.Opacity = 1;
        AutoSetupOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Moves the setup bar from markers in the script's output, each with a cap so the bar stays
    /// short of 100 until CompleteSetupProgress. Example: at 4, a strategy-test line gives 8; any
    /// unmatched line adds 1, up to 84. Lines arriving after the overlay closes are ignored.
    /// </summary>
    private void AdvanceSetupProgress(string line)
    {
        if (string.IsNullOrWhiteSpace(line) || AutoSetupOverlay.Visibility != Visibility.Visible) return;
        int value = _setupProgress;
        string stage = "Проверяем подключение и DPI";
        // Markers are checked in order and the first match wins, so a line containing several
        // markers counts only once.
        if (line.Contains("Downloading Flowseal", StringComparison.OrdinalIgnoreCase)) { value = Math.Max(value, 10); stage = "Обновляем компоненты DPI"; }
        else if (line.Contains("Updated ", StringComparison.OrdinalIgnoreCase)) { value = Math.Min(38, value + 5); stage = "Обновляем списки сайтов"; }
        else if (line.Contains("Testing strategy", StringComparison.OrdinalIgnoreCase)) { value = Math.Min(78, value + 4); stage = "Тестируем стратегии обхода"; }
        else if (line.Contains("score=", StringComparison.OrdinalIgnoreCase)) { value = Math.Min(82, value + 3); stage = "Сравниваем результаты"; }
        else if (line.Contains("Strategy settings saved", StringComparison.OrdinalIgnoreCase)) { value = 86; stage = "Сохраняем лучшую стратегию"; }
        else if (line.Contains("Maintenance scheduled", StringComparison.OrdinalIgnoreCase)) { value = 92; stage = "Настраиваем обслуживание"; }
        else if (line.Contains("application autostart", StringComparison.OrdinalIgnoreCase)) { value = 95; stage = "Применяем автозапуск"; }
        else if (line.Contains("VPN", StringComparison.OrdinalIgnoreCase)) { value = Math.Max(value, 97); stage = "Запускаем защищённое соединение"; }
        else value = Math.Min(84, value + 1);
        // The bar, percent text and stage are always updated together with the field.
        _setupProgress = value;
        SetupProgressBar.Value = value;
        SetupPercentText.Text = $"{value}%";
        SetupStageText.Text = stage;
    }

    /// <summary>
    /// Reaching 100 also tells RunActionAsync's cleanup that the overlay was closed after success.
    /// </summary>
    private void CompleteSetupProgress()
    {
        _setupProgress = 100;
        SetupProgressBar.Value = 100;
        SetupPercentText.Text = "100%";
        SetupStageText.Text = "Настройка завершена";
    }

    private void HideSplash()
    {
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(180));
        // Collapsing after the fade stops the invisible splash from catching clicks.
        fade.Completed += (_, _) => SplashOverlay.Visibility = Visibility.Collapsed;
        SplashOverlay.BeginAnimation(OpacityProperty, fade);
    }

    private static void TryKill(Process? process)
    {
        // Kills the whole process tree, so programs the script started stop too; a process that
        // exits between the check and the kill is ignored.
        try { if (process is not null && !process.HasExited) process.Kill(entireProcessTree: true); }
        catch { /* The process may have terminated between checks. */ }
    }

    private static SolidColorBrush Brush(string color)
    {
        // Frozen brushes are read-only and can be shared by many controls and threads.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }


    /// <summary>
    /// Runs once: stops event delivery, answers a pending prompt false, cancels every token source,
    /// kills the running script, stops the timers and disposes services and sources.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unsubscribed first so a late address change cannot reach a window being torn down.
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        // Answers any open setup prompt false so its waiting caller finishes instead of waiting
        // forever.
        _setupConsentCompletion?.TrySetResult(false);
        _routeApplyCancellation?.Cancel();
        _toastCancellation?.Cancel();
        _networkRecoveryCancellation?.Cancel();
        // Cancelled before anything is disposed, so pending waits see cancellation instead of
        // disposed objects.
        _lifetime.Cancel();
        // A script still running would otherwise outlive the app.
        TryKill(_activeProcess);
        _statusTimer.Stop();
        _metricsTimer.Stop();
        _tray.Visible = false;
        _tray.Dispose();
        _authorization.Dispose();
        _desktopAuthorization.Dispose();
        _updates.Dispose();
        _metricsClient.Dispose();
        _routeApplyCancellation?.Dispose();
        _toastCancellation?.Dispose();
        _networkRecoveryCancellation?.Dispose();
        _lifetime.Dispose();
    }
}
