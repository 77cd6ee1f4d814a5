using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace AutoZapret.App;

/// <summary>
/// Lists the executables of the running processes, one row per path, and lets the user tick
/// several or pick an .exe file.
/// </summary>
public sealed partial class ProcessPickerWindow : Window
{
    /// <summary>
    /// Set by the main window's theme, which both pickers follow.
    /// </summary>
    internal static bool UseDarkTheme { get; set; } = true;

    private readonly List<ProcessChoice> _choices;

    public ProcessPickerWindow()
    {
        InitializeComponent();
        ApplyTheme(this);
        _choices = [.. ReadRunningExecutables().Select(path => new ProcessChoice(path))];
        ProcessList.ItemsSource = _choices;
    }

    public IReadOnlyList<string> SelectedPaths { get; private set; } = [];

    /// <summary>
    /// The Surface and Ink colours of the main window's palette.
    /// </summary>
    internal static void ApplyTheme(Window window)
    {
        window.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(UseDarkTheme ? "#171320" : "#FFFFFF"));
        window.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(UseDarkTheme ? "#F5F1FF" : "#17132B"));
    }

    /// <summary>
    /// Processes whose path cannot be read (system ones, other users', already exited) are left out.
    /// </summary>
    private static IEnumerable<string> ReadRunningExecutables()
    {
        var paths = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.MainModule?.FileName is { Length: > 0 } path) paths.Add(path);
                }
                catch { }
            }
        }
        return paths.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase);
    }

    private void Browse_Click(object sender, RoutedEventArgs eventArgs)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Приложения (*.exe)|*.exe", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        var choice = _choices.FirstOrDefault(item => item.Path.Equals(dialog.FileName, StringComparison.OrdinalIgnoreCase));
        if (choice is null)
        {
            choice = new ProcessChoice(dialog.FileName);
            _choices.Insert(0, choice);
        }
        choice.IsSelected = true;
        ProcessList.Items.Refresh();
    }

    private void Ok_Click(object sender, RoutedEventArgs eventArgs)
    {
        SelectedPaths = [.. _choices.Where(item => item.IsSelected).Select(item => item.Path)];
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs eventArgs) => DialogResult = false;

    private sealed class ProcessChoice(string path)
    {
        public string Path { get; } = path;
        public bool IsSelected { get; set; }
    }
}
