/*
 * A start window shown while no PDF is open lets the user pick a file by browsing, by clicking a
 * recent entry or by dropping a PDF. It reports the pick through Chosen, but only while the window
 * is visible. Recent entries come from the shared settings, filtered to files that still exist,
 * and a button inside an entry removes that path and saves the settings. ShowEmpty is the entry
 * point: it refreshes the list, sizes and shows the window on first use, brings it to the front
 * and starts the timed update check. A successful update install shuts the application down.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace BrontoPDF;

public sealed class EmptyConsoleWindow : Window
{
	/// <summary>
	/// Missing files are filtered out before this cap, so up to five existing files appear even
	/// when older paths are gone.
	/// </summary>
	const int RecentMax = 5;

	public ConsoleView Ui { get; } = new();
	public event Action<string>? Chosen;
	readonly AppSettings _settings;
	readonly Updater _updater;
	/// <summary>
	/// Set for the lifetime of the modal dialog so that Browse ignores re-entry from keys or
	/// clicks.
	/// </summary>
	bool _browsing;

	public EmptyConsoleWindow(AppSettings settings, Updater updater)
	{
		_settings = settings;
		_updater = updater;
		Title = Strings.Get("start.windowTitle");
		Background = new SolidColorBrush(Color.FromRgb(27, 27, 31));
		Width = 1280;
		Height = 800;
		AllowDrop = true;
		Content = Ui;
		Ui.SetEmpty(true);
		Ui.VersionText.Text = Updater.IsDevBuild ? Strings.Get("start.devVersion") : Strings.Format("start.version", ("version", Updater.CurrentVersion));
		// Only unhandled clicks open the dialog, so a child that handles its own click does not
		// trigger a second open.
		Ui.EmptyState.MouseLeftButtonUp += (_, e) =>
		{
			if (!e.Handled) Browse();
		};
		// The Button marks its own MouseLeftButtonUp handled, so it opens through Click.
		Ui.OpenButton.Click += (_, _) => Browse();
		Ui.RecentList.MouseLeftButtonUp += (_, e) =>
		{
			// The click lands on some element inside a row, whose DataContext carries that row's
			// RecentItem.
			if (e.OriginalSource is FrameworkElement { DataContext: RecentItem item }) Choose(item.Path);
		};
		Ui.RecentList.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
		{
			if ((e.OriginalSource as FrameworkElement)?.DataContext is not RecentItem item) return;
			// The match ignores case, so every stored copy of the path that differs only by case
			// is removed too.
			_settings.Recent.RemoveAll(p => string.Equals(p, item.Path, StringComparison.OrdinalIgnoreCase));
			_settings.Save();
			LoadRecent();
			e.Handled = true;
		}));
		Ui.UpdatesLink.MouseLeftButtonUp += (_, _) => CheckForUpdates();
		Ui.CreditsLink.MouseLeftButtonUp += (_, _) => OpenInBrowser(Strings.Get("start.creditsUrl"));
		Ui.UpdateBar.InstallRequested += InstallUpdate;
		Ui.UpdateBar.OpenSiteRequested += () => OpenInBrowser(Updater.SiteUrl.AbsoluteUri);
		Ui.UpdateBar.HideRequested += () => Ui.UpdateBar.Visibility = Visibility.Collapsed;
		PreviewKeyDown += OnKey;
		DragOver += (_, e) =>
		{
			// The window shows the copy cursor and the drop highlight only when DroppedPdf finds a
			// PDF in the drag data.
			var pdf = PresenterWindow.DroppedPdf(e);
			e.Effects = pdf != null ? DragDropEffects.Copy : DragDropEffects.None;
			Ui.SetDropTarget(pdf != null);
			e.Handled = true;
		};
		DragLeave += (_, _) => Ui.SetDropTarget(false);
		Drop += (_, e) =>
		{
			Ui.SetDropTarget(false);
			var pdf = PresenterWindow.DroppedPdf(e);
			// BeginInvoke lets the drop handler return before the subscribers of Chosen run.
			if (pdf != null) Dispatcher.BeginInvoke(() => Choose(pdf));
		};
	}

	public void ShowEmpty()
	{
		LoadRecent();
		if (!IsVisible)
		{
			var screen = Forms.Screen.PrimaryScreen ?? Forms.Screen.AllScreens[0];
			// Placement at 90% of the screen happens only on first show, so later calls leave the
			// window where it is.
			ScreenHelper.MakeWindowed(this, screen, 0.9, 0.9, true);
			Show();
		}
		// Toggling Topmost raises the window above other windows without leaving it pinned there.
		Topmost = true;
		Topmost = false;
		Activate();
		CheckForUpdatesIfDue();
	}

	void LoadRecent() => Ui.SetRecent(_settings.Recent.Where(File.Exists).Take(RecentMax));

	static void OpenInBrowser(string url)
	{
		// Only absolute https links open in the default browser; anything else is ignored without
		// a message.
		if (Uri.TryCreate(url, UriKind.Absolute, out var link) && link.Scheme == Uri.UriSchemeHttps)
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
		}
	}

	void Choose(string file)
	{
		// A pick that arrives after the window was hidden, such as a deferred drop, is ignored.
		if (!IsVisible) return;
		Chosen?.Invoke(file);
	}

	void OnKey(object sender, KeyEventArgs e)
	{
		// With Alt held, WPF reports Key.System and puts the actual key in SystemKey.
		var key = e.Key == Key.System ? e.SystemKey : e.Key;
		var mods = Keyboard.Modifiers;
		// Modifiers must match exactly, so Ctrl+Shift+O or Shift+Enter do nothing here.
		if ((mods == ModifierKeys.None && key is Key.Enter or Key.Space) || (mods == ModifierKeys.Control && key == Key.O)) { Browse(); e.Handled = true; }
	}

	void Browse()
	{
		if (_browsing) return;
		var dialog = new Microsoft.Win32.OpenFileDialog
		{
			Title = Strings.Get("start.openDialogTitle"),
			Filter = Strings.Get("start.openDialogFilter") + " (*.pdf)|*.pdf",
		};
		// The whole recent list is searched in order, not just the five shown, and the first
		// existing file's folder becomes the start folder.
		var newest = _settings.Recent.FirstOrDefault(File.Exists);
		if (newest != null) dialog.InitialDirectory = Path.GetDirectoryName(newest);
		_browsing = true;
		try
		{
			if (dialog.ShowDialog(this) == true) Choose(dialog.FileName);
		}
		finally { _browsing = false; }
	}

	void ShowUpdateBar() => Ui.UpdateBar.Visibility = Visibility.Visible;

	async void CheckForUpdatesIfDue()
	{
		var version = await _updater.CheckIfDueAsync();
		// The result can arrive after the window was hidden, while a manual check is running or
		// while the bar already shows something; in each case the notice is skipped.
		if (version != null && IsVisible && !_updater.IsBusy && Ui.UpdateBar.Visibility != Visibility.Visible)
		{
			Ui.UpdateBar.ShowAvailable(version);
			ShowUpdateBar();
		}
	}

	async void CheckForUpdates()
	{
		if (_updater.IsBusy) return;
		ShowUpdateBar();
		// Dev builds only show a note unless IsTrying is set.
		if (Updater.IsDevBuild && !Updater.IsTrying)
		{
			Ui.UpdateBar.ShowNote(Strings.Get("update.devBuild"));
			return;
		}
		Ui.UpdateBar.ShowChecking();
		try
		{
			var release = await _updater.CheckAsync();
			if (release != null) Ui.UpdateBar.ShowAvailable(release.Version);
			else Ui.UpdateBar.ShowUpToDate();
		}
		catch (UpdateFailure error) { Ui.UpdateBar.ShowFailed(error.Text); }
	}

	async void InstallUpdate()
	{
		// Cancellation hides the bar, an UpToDate failure reports up to date, and any other
		// UpdateFailure shows its text.
		Ui.UpdateBar.ShowDownloading(0);
		try
		{
			// Progress captures the UI context here, so download reports reach ShowDownloading on
			// the UI thread.
			await _updater.InstallAsync(new Progress<double>(Ui.UpdateBar.ShowDownloading));
			Application.Current.Shutdown();
		}
		catch (UpdateFailure error) when (error.Reason == UpdateFailure.Kind.Cancelled) { Ui.UpdateBar.Visibility = Visibility.Collapsed; }
		catch (UpdateFailure error) when (error.Reason == UpdateFailure.Kind.UpToDate) { Ui.UpdateBar.ShowUpToDate(); }
		catch (UpdateFailure error) { Ui.UpdateBar.ShowFailed(error.Text); }
	}
}
