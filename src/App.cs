using System.Windows;

namespace AutoZapret.App;

public sealed class App : Application
{
    /// <summary>
    /// A second launch sets this event and exits; the running instance then shows its window.
    /// </summary>
    private const string ActivationEventName = @"Local\TalnoviaVPN.Activate";

    [STAThread]
    public static void Main(string[] args)
    {
        using var activation = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName, out bool createdNew);
        if (!createdNew)
        {
            activation.Set();
            return;
        }
        var app = new App();
        // The autostart task passes --autostart, which starts the window hidden in the tray.
        var window = new MainWindow(startedAutomatically: args.Contains("--autostart"));
        ThreadPool.RegisterWaitForSingleObject(
            activation,
            (_, _) => window.Dispatcher.BeginInvoke(window.RestoreFromExternalLaunch),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
        app.Run(window);
    }
}
