/*
 * Shows one of several update states by sending each Show method through Set. Set replaces the
 * message and rebuilds the button row from key, primary-flag and action triples. The buttons only
 * raise the bar's events, so the owner decides what install, open site and hide actually do.
 * States with no buttons collapse the row.
 */
using System.Windows;
using System.Windows.Controls;
namespace BrontoPDF;
/// <summary>
/// The update bar: a visual state machine (available / checking / progress / up to date /
/// failure). It consumes its clicks so that a press inside it does not reach the
/// content that sits underneath it.
/// </summary>
public partial class UpdateBar
{
    public event Action? InstallRequested;
    public event Action? OpenSiteRequested;
    public event Action? HideRequested;
    public UpdateBar()
    {
        InitializeComponent();
        MouseLeftButtonUp += (_, e) => e.Handled = true;
        MouseLeftButtonDown += (_, e) => e.Handled = true;
    }
    public void ShowAvailable(string version)
        => Set(Strings.Format("update.available", ("version", version)),
            ("update.install", true, new Action(() => InstallRequested?.Invoke())),
            ("update.later", false, new Action(() => HideRequested?.Invoke())));
    public void ShowChecking() => Set(Strings.Get("update.checking"));
    public void ShowUpToDate()
        => Set(Strings.Format("update.upToDate", ("version", Updater.CurrentVersion)),
            ("update.close", false, new Action(() => HideRequested?.Invoke())));
    /// <summary>
    /// A fraction of 1 or more shows the installing text; below that the percent truncates, so
    /// 0.456 shows 45.
    /// </summary>
    public void ShowDownloading(double fraction)
        => Set(fraction >= 1
            ? Strings.Get("update.installing")
            : Strings.Format("update.downloading", ("percent", (int)(fraction * 100))));
    public void ShowFailed(string reason)
        => Set(Strings.Format("update.failed", ("reason", reason)),
            ("update.openSite", false, new Action(() => OpenSiteRequested?.Invoke())),
            ("update.close", false, new Action(() => HideRequested?.Invoke())));
    public void ShowNote(string text)
        => Set(text, ("update.close", false, new Action(() => HideRequested?.Invoke())));
    private void Set(string message, params (string Key, bool Primary, Action Click)[] buttons)
    {
        Message.Text = message;
        // Clearing drops the previous state's buttons along with their click handlers.
        Buttons.Children.Clear();
        foreach (var (key, primary, click) in buttons)
        {
            var btn = new Button { Content = Strings.Get(key),
                Style = (Style)Resources[primary ? "PrimaryButton" : "BarButton"] };
            btn.Click += (_, _) => click();
            Buttons.Children.Add(btn);
        }
        Buttons.Visibility = buttons.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
