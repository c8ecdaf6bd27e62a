/*
 * Runs a two-window PDF slide show from the presenter console. It owns the audience
 * PresentationWindow, keeps the current page index, and sends page, black, freeze and pointer
 * changes through Update to both the console views and the projection. Buttons and HandleKey reach
 * the same actions, and the audience window also calls HandleKey. After construction, Start must
 * run to show both windows, place them on screens and begin thumbnail rendering. Quit and both
 * windows' Closing handlers share Shutdown as the teardown path; IsQuitting guards it, and Exited
 * is raised afterwards through a dispatcher post.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using WpfPoint = System.Windows.Point;

namespace BrontoPDF;

public partial class PresenterWindow : Window
{
    /// <summary>
    /// Grey for the timer text before the timer has started and while it is paused; it is white
    /// while running.
    /// </summary>
    private static readonly Brush TimerIdle = new SolidColorBrush(Color.FromRgb(154, 154, 164));
    /// <summary>
    /// Overview thumbnail width in device-independent units; RenderThumbnails also scales it by DPI
    /// to get the pixel width it renders at.
    /// </summary>
    private const double OverviewThumbWidth = 220;

    private readonly PdfSource _pdf;
    private readonly PresentationWindow _presentation;
    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// Holds one item per page and is shared with the UI through Ui.SetThumbs; RenderThumbnails
    /// fills in the images later.
    /// </summary>
    private readonly ObservableCollection<ThumbItem> _thumbs;

    /// <summary>
    /// Zero-based page index, kept within 0..PageCount-1 by the constructor clamp and by GoTo.
    /// </summary>
    private int _current;
    /// <summary>
    /// _timerStarted separates "never started" from "paused", because a stopped stopwatch alone
    /// looks the same in both cases.
    /// </summary>
    private bool _black, _frozen, _pointer, _timerStarted, _swap;
    private readonly DispatcherTimer _tick;

    /// <summary>
    /// Shutdown sets this once and nothing clears it; GoTo, display rearranging and thumbnail
    /// rendering check it so they stop during teardown.
    /// </summary>
    public bool IsQuitting { get; private set; }
    public event Action? Exited;
    /// <summary>Raised when a PDF is dropped on the presenter.</summary>
    public event Action<string>? PdfDropped;

    public PresenterWindow(PdfSource pdf, Options opt)
    {
        InitializeComponent();
        _pdf = pdf;
        _swap = opt.Swap;
        // StartPage is 1-based, so page 5 of a 3-page file gives Clamp(4, 0, 2) = 2, the last
        // page; Program rejects zero-page files first, so the upper bound is never negative.
        _current = Math.Clamp(opt.StartPage - 1, 0, pdf.PageCount - 1);

        Title = Strings.Format("console.windowTitle", ("file", Path.GetFileName(pdf.FilePath)));

        // Only the first page's aspect ratio is read, and it sizes the slide area and every
        // thumbnail.
        double aspect = pdf.Aspect(0);
        Ui.SlideAspect = aspect;
        // With a 16:9 first page (aspect ≈ 1.778), each overview thumbnail is round(220 / 1.778) =
        // 124 high; the strip width is the strip thumbnail height times the aspect, plus 6.
        _thumbs = new ObservableCollection<ThumbItem>(Enumerable.Range(0, pdf.PageCount).Select(i => new ThumbItem
        {
            Index = i,
            ThumbHeight = Math.Round(OverviewThumbWidth / aspect),
            StripWidth = Math.Round(ConsoleView.ThumbHeight * aspect) + 6,
        }));
        Ui.SetThumbs(_thumbs);
        Ui.NextCaption.Text = Strings.Get("console.next");

        // Created here but shown only in Start.
        _presentation = new PresentationWindow(this);

        PreviewKeyDown += (_, e) => HandleKey(e, fromPresentation: false);
        // Closing the console from its frame runs the same teardown as Quit; passing this tells
        // Shutdown not to call Close on a window that is already closing.
        Closing += (_, _) => { if (!IsQuitting) { Shutdown(this); } };

        AllowDrop = true;
        // Drop a PDF anywhere in the presenter window: consumed here, never on the audience screen.
        // Only .pdf drops are handled; anything else falls through and is ignored by the window default.
        DragOver += (_, e) =>
        {
            // Shows the copy effect only when the drag holds at least one .pdf path, and the
            // refusal cursor otherwise.
            e.Effects = DroppedPdf(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            if (DroppedPdf(e) is { } path)
            {
                // Program's subscriber may quit this window to open the dropped file, so the call
                // is posted to run after the drop event returns.
                Dispatcher.BeginInvoke(() => PdfDropped?.Invoke(path));
            }
        };

        // Slides
        Ui.CurrentView.MouseWheel += (_, e) => { if (e.Delta < 0) { Next(); } else { Previous(); } };
        // A click on the next-slide preview advances one page.
        Ui.NextView.MouseLeftButtonUp += (_, _) => Next();
        // The laser position follows the mouse over the console's page, and leaving the page hides
        // the laser on both screens.
        Ui.CurrentView.PageArea.MouseMove += (_, e) => MovePointer(e);
        Ui.CurrentView.PageArea.MouseLeave += (_, _) => SetPointerPosition(null);

        Ui.StripList.MouseLeftButtonUp += OnStripClick;
        Ui.OverviewList.MouseLeftButtonUp += (_, e) =>
        {
            // ListBoxItems are recycled; resolve by visual tree, not e.Source.
            if (ItemsControl.ContainerFromElement(Ui.OverviewList, e.OriginalSource as DependencyObject) is
                    ListBoxItem { DataContext: ThumbItem item })
            {
                CloseOverview();
                GoTo(item.Index);
            }
        };

        // Buttons
        Ui.PrevButton.Click += (_, _) => Previous();
        Ui.NextButton.Click += (_, _) => Next();
        Ui.ExitButton.Click += (_, _) => Quit();
        Ui.LaserButton.Click += (_, _) => TogglePointer();
        Ui.PauseButton.Click += (_, _) => ToggleTimer();
        Ui.ResetButton.Click += (_, _) => ResetTimer();
        Ui.BlackButton.Click += (_, _) => ToggleBlack();
        Ui.FreezeButton.Click += (_, _) => ToggleFrozen();
        Ui.SwapButton.Click += (_, _) => SwapScreens();

        _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _tick.Tick += (_, _) => UpdateTimer();
        _tick.Start();
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
    }

    /// <summary>A PDF file dropped on the window, or null when nothing droppable was dropped.</summary>
    public static string? DroppedPdf(DragEventArgs e) =>
        e.Data.GetData(DataFormats.FileDrop) is string[] files
            ? files.FirstOrDefault(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            : null;

    private void OnStripClick(object sender, MouseButtonEventArgs e)
    {
        // Reads the ThumbItem from the clicked element's own DataContext; a click on empty strip
        // space finds none and does nothing.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is ThumbItem item)
        {
            GoTo(item.Index);
        }
    }

    // ======================================================================
    // Lifecycle
    // ======================================================================

    public void Start()
    {
        Show();
        _presentation.Show();
        // Runs after both Show calls, so it places two windows that are already open.
        ArrangeWindows();

        // Reassert after both windows are placed so the projection stays frontmost.
        Topmost = true;
        Topmost = false;
        // Keyboard focus goes back to the console.
        Activate();

        Update();
        // Draws the timer as "not started" at once, without waiting for the first 200 ms tick.
        UpdateTimer();
        // An async void method, so it returns at its first await and renders the thumbnails while
        // the show is already usable.
        RenderThumbnails();
    }

    /// <summary>With two screens the console takes the primary screen and the projection the other
    /// (or the reverse when swapped); with one, the windows share it (console is not fullscreen).
    /// Runs again whenever displays change.</summary>
    private void ArrangeWindows()
    {
        Forms.Screen[] screens = Forms.Screen.AllScreens;
        bool two = screens.Length >= 2;

        if (two)
        {
            Forms.Screen primary = Forms.Screen.PrimaryScreen ?? screens[0];
            // Takes the first screen that is not the primary; when there are three or more
            // screens, the others are left unused.
            Forms.Screen secondary = screens.First(s => !s.Equals(primary));
            (Forms.Screen console, Forms.Screen projection) = _swap ? (secondary, primary) : (primary, secondary);

            ScreenHelper.MakeFullscreen(this, console);
            ScreenHelper.MakeFullscreen(_presentation, projection);
            _presentation.Topmost = true;   // only the show screen floats above other apps
        }
        else
        {
            Forms.Screen screen = Forms.Screen.PrimaryScreen ?? screens[0];
            // Cleared before windowing, so the half-size projection is not held above the console
            // when both share one screen.
            _presentation.Topmost = false;
            ScreenHelper.MakeWindowed(this, screen, 0.9, 0.9, maximized: true);
            ScreenHelper.MakeWindowed(_presentation, screen, 0.5, 0.5, maximized: false);
        }

        // Swapping needs two screens; SwapScreens checks this flag, so the S key does nothing on
        // one screen too.
        Ui.SwapButton.IsEnabled = two;
        Activate();
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // Queued on the UI dispatcher at Background priority, after pending higher-priority work;
        // IsQuitting is checked again when it runs, because Shutdown may have happened in between.
        Dispatcher.BeginInvoke(() => { if (!IsQuitting) { ArrangeWindows(); } }, DispatcherPriority.Background);
    }

    private void SwapScreens()
    {
        if (!Ui.SwapButton.IsEnabled)
        {
            return;
        }
        _swap = !_swap;
        ArrangeWindows();
    }

    private void TogglePresentationFullscreen()
    {
        // Uses the screen the projection is on now, so toggling never moves it to another display.
        Forms.Screen screen = ScreenHelper.ScreenOf(_presentation);
        if (_presentation.WindowStyle == WindowStyle.None)
        {
            // Leave fullscreen for a window on the same screen.
            _presentation.Topmost = false;
            ScreenHelper.MakeWindowed(_presentation, screen, 0.5, 0.5, maximized: false);
        }
        else
        {
            ScreenHelper.MakeFullscreen(_presentation, screen);
            // Kept above other apps only when a second screen exists, so on a shared screen it is
            // not held above the console.
            _presentation.Topmost = Forms.Screen.AllScreens.Length > 1;
        }
        Activate();
    }

    // ======================================================================
    // State
    // ======================================================================

    public void Next() => GoTo(_current + 1);
    /// <summary>
    /// Next and Previous rely on GoTo's clamp: past either end they just redraw the same page.
    /// </summary>
    public void Previous() => GoTo(_current - 1);

    public void GoTo(int index)
    {
        // While the goto or help overlay is open, every page change is ignored, including clicks
        // and the wheel; the overview panel is not part of this check.
        if (OverlayOpen || IsQuitting)
        {
            return;
        }
        index = Math.Clamp(index, 0, _pdf.PageCount - 1);

        // First navigation starts the timer.
        if (!_timerStarted && index != _current)
        {
            // A move that lands on the same page, such as Previous on the first page, does not
            // start the timer; after ResetTimer, the next real page change starts it again.
            _timerStarted = true;
            _stopwatch.Start();
        }
        _current = index;
        Update();
    }

    private bool OverlayOpen =>
        Ui.GotoPanel.Visibility == Visibility.Visible || Ui.HelpPanel.Visibility == Visibility.Visible;

    /// <summary>
    /// Redraws everything that depends on _current and the flags, and each toggle calls it.
    /// </summary>
    private void Update()
    {
        int total = _pdf.PageCount;

        Ui.CurrentView.Show(_pdf, _current);
        // For example, on page 10 of 10 (_current 9), atEnd is true: the preview gets no source,
        // the end label shows and Next is disabled.
        bool atEnd = _current + 1 >= total;
        Ui.NextView.Show(atEnd ? null : _pdf, _current + 1);
        Ui.EndLabel.Visibility = atEnd ? Visibility.Visible : Visibility.Collapsed;

        Ui.CounterText.Text = Strings.Format("console.counter", ("n", _current + 1), ("total", total));
        Ui.PrevButton.IsEnabled = _current > 0;
        Ui.NextButton.IsEnabled = !atEnd;

        // Freeze holds the show image; the console keeps updating behind the still.
        if (!_frozen)
        {
            _presentation.View.Show(_pdf, _current);
        }
        // Black is applied even while frozen, so the screen can be blanked over a held image.
        _presentation.SetBlack(_black);

        Ui.LaserButton.IsLit = _pointer;
        Ui.BlackButton.IsLit = _black;
        Ui.FreezeButton.IsLit = _frozen;
        Ui.CurrentCaption.Text = Strings.Get(_frozen ? "console.currentFrozen" : "console.current");

        // Each view prefetches the page it will show next; the preview is already one page ahead,
        // so it prefetches _current + 2.
        Ui.SelectStrip(_current);
        _presentation.View.Prefetch(_current + 1);
        Ui.CurrentView.Prefetch(_current + 1);
        Ui.NextView.Prefetch(_current + 2);

    }

    private void ToggleBlack()
    {
        _black = !_black;
        Update();
    }

    private void ToggleFrozen()
    {
        _frozen = !_frozen;
        if (_frozen)
        {
            // Freezing clears the audience laser at once, and SetPointerPosition keeps it cleared
            // while frozen.
            _presentation.View.SetPointer(null);
        }
        Update();
    }

    // ======================================================================
    // Timer
    // ======================================================================

    private void UpdateTimer()
    {
        // Counts as paused only once the timer has started; before that it is idle rather than
        // paused.
        bool paused = _timerStarted && !_stopwatch.IsRunning;

        Ui.PauseButton.IsLit = paused;
        Ui.TimerText.Text = Format(_stopwatch.Elapsed);
        Ui.TimerSub.Text = Strings.Get(_timerStarted ? "timer.elapsed" : "timer.notStarted");
        Ui.TimerText.Foreground = paused || !_timerStarted ? TimerIdle : Brushes.White;
    }

    /// <summary>
    /// For example, 1 h 5 min 3 s shows "1:05:03" and 12 min 7 s shows "12:07"; hours are not
    /// padded and go past 23.
    /// </summary>
    private static string Format(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes:00}:{t.Seconds:00}";

    private void ToggleTimer()
    {
        // Pause/play also marks the timer started, so starting it by hand before the first page
        // change keeps GoTo from starting it again.
        _timerStarted = true;
        if (_stopwatch.IsRunning)
        {
            _stopwatch.Stop();
        }
        else
        {
            _stopwatch.Start();
        }
        UpdateTimer();
    }

    private void ResetTimer()
    {
        // Reset stops the stopwatch and zeroes it; clearing _timerStarted lets the next page
        // change start it again.
        _stopwatch.Reset();
        _timerStarted = false;
        UpdateTimer();
    }

    // ======================================================================
    // Pointer
    // ======================================================================

    private void MovePointer(MouseEventArgs e)
    {
        if (!_pointer)
        {
            return;
        }
        var area = Ui.CurrentView.PageArea;
        WpfPoint p = e.GetPosition(area);
        // Skips the move before layout has given the page a size, which would mean dividing by
        // zero.
        if (area.ActualWidth <= 0 || area.ActualHeight <= 0)
        {
            return;
        }
        // Coordinates are scaled to 0..1, so the same point maps onto an audience view of any
        // size; (300, 150) in a 600×300 area gives (0.5, 0.5).
        SetPointerPosition(new WpfPoint(p.X / area.ActualWidth, p.Y / area.ActualHeight));
    }

    private void SetPointerPosition(WpfPoint? normalized)
    {
        Ui.CurrentView.SetPointer(normalized);
        // While frozen the audience laser stays hidden, and only the console's laser moves.
        _presentation.View.SetPointer(_frozen ? null : normalized);
    }

    private void TogglePointer()
    {
        _pointer = !_pointer;
        var area = Ui.CurrentView.PageArea;
        // Hides the system cursor over the console page while the laser dot stands in for it.
        area.Cursor = _pointer ? Cursors.None : null;

        if (!_pointer)
        {
            SetPointerPosition(null);
        }
        else if (area.IsMouseOver)
        {
            // Shows the laser at once when the mouse is already over the page, without waiting for
            // it to move.
            WpfPoint p = Mouse.GetPosition(area);
            SetPointerPosition(new WpfPoint(p.X / area.ActualWidth, p.Y / area.ActualHeight));
        }
        // Update lights or dims the laser button to match.
        Update();
    }

    // ======================================================================
    // Overview
    // ======================================================================

    private async void RenderThumbnails()
    {
        // Pixel width for the window's DPI; at 150% scaling, 220 × 1.5 gives Ceiling(330) = 330
        // px.
        int px = (int)Math.Ceiling(OverviewThumbWidth * VisualTreeHelper.GetDpi(this).DpiScaleX);
        foreach (ThumbItem item in _thumbs)
        {
            // Checked before each page, so rendering stops after shutdown; a render already being
            // awaited still finishes.
            if (IsQuitting)
            {
                return;
            }
            // Renders one page at a time, in order, and the UI stays responsive between awaits.
            item.Image = await _pdf.RenderAsync(item.Index, px, useCache: false);
        }
    }

    private void OpenOverview()
    {
        ListBox list = Ui.OverviewList;
        Ui.OverviewPanel.Visibility = Visibility.Visible;
        // Activated so the list can take keyboard focus even when the overview was opened from the
        // audience window.
        Activate();

        list.SelectedIndex = _current;
        // Forces layout so that ContainerFromIndex can find the current item's container; if it
        // still returns null, focus falls back to the list itself.
        list.UpdateLayout();
        list.ScrollIntoView(list.SelectedItem);
        if (list.ItemContainerGenerator.ContainerFromIndex(_current) is ListBoxItem container)
        {
            container.Focus();
        }
        else
        {
            list.Focus();
        }
    }

    private void CloseOverview()
    {
        Ui.OverviewPanel.Visibility = Visibility.Collapsed;
        // Keyboard focus leaves the list and returns to the window.
        Keyboard.Focus(this);
    }

    // ======================================================================
    // Keyboard
    // ======================================================================

    /// <summary>Handled from both windows so the remote works while the projection is focused.</summary>
    public void HandleKey(KeyEventArgs e, bool fromPresentation)
    {
        // With Alt held, or for F10, the key arrives as Key.System and the real key is in
        // SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        // Goto overlay swallows keys so digits don't navigate.
        if (Ui.GotoPanel.Visibility == Visibility.Visible)
        {
            if (key == Key.Enter)
            {
                // The panel is collapsed before GoTo, because GoTo refuses to navigate while the
                // goto overlay is open.
                Ui.GotoPanel.Visibility = Visibility.Collapsed;
                Keyboard.Focus(this);
                // The typed number is 1-based and GoTo clamps it, so "0" goes to the first page
                // and "999" to the last; input that isn't a number just closes the panel.
                if (int.TryParse(Ui.GotoBox.Text.Trim(), out int page))
                {
                    GoTo(page - 1);                    
                }
                e.Handled = true;
            }
            else if (key == Key.Escape)
            {
                Ui.GotoPanel.Visibility = Visibility.Collapsed;
                Keyboard.Focus(this);
                e.Handled = true;
            }
            // Other keys are left unhandled so they reach the text box.
            return;
        }

        if (Ui.HelpPanel.Visibility == Visibility.Visible)
        {
            // Any key closes help and is swallowed, without doing anything else.
            Ui.HelpPanel.Visibility = Visibility.Collapsed;
            e.Handled = true;
            return;
        }

        if (Ui.OverviewPanel.Visibility == Visibility.Visible)
        {
            switch (key)
            {
                case Key.Enter:
                    if (Ui.OverviewList.SelectedItem is ThumbItem t)
                    {
                        CloseOverview();
                        GoTo(t.Index);
                    }
                    e.Handled = true;
                    break;
                case Key.Tab or Key.Escape or Key.O:
                    CloseOverview();
                    e.Handled = true;
                    break;
                // Keys such as the arrows are left unhandled, so the list moves its selection.
                default:
                    if (fromPresentation)
                    {
                        Activate(); // a stray key on the audience window still drives the console
                    }
                    break;
            }
            return;
        }

        // Keys are marked handled by default, and the default case clears this so unlisted keys
        // keep their normal behavior.
        e.Handled = true;
        switch (key)
        {
            // Ctrl+N, like Ctrl+R below, skips these cases and ends in the default case,
            // unhandled.
            case Key.N when !ctrl:
            case Key.Enter or Key.Space or Key.PageDown or Key.Right or Key.Down:
                Next();
                break;
            case Key.Left or Key.PageUp or Key.Up or Key.Back:
                Previous();
                break;
            case Key.Home:
                GoTo(0);
                break;
            case Key.End:
                GoTo(_pdf.PageCount - 1);
                break;
            case Key.B or Key.OemPeriod:
                ToggleBlack();
                break;
            case Key.F:
                ToggleFrozen();
                break;
            case Key.L:
                TogglePointer();
                break;
            case Key.P or Key.Pause:
                ToggleTimer();
                break;
            case Key.R when !ctrl:
                ResetTimer();
                break;
            case Key.G:
                // The box is cleared first; Activate lets it take focus even when G was pressed on
                // the audience window.
                Ui.GotoBox.Text = "";
                Ui.GotoPanel.Visibility = Visibility.Visible;
                Activate();
                Ui.GotoBox.Focus();
                break;
            case Key.O or Key.Tab:
                OpenOverview();
                break;
            case Key.S:
                SwapScreens();
                break;
            case Key.F11:
                TogglePresentationFullscreen();
                break;
            case Key.H or Key.Oem2 or Key.F1:
                // Help stays open until the next key, which the help branch above consumes.
                Ui.HelpPanel.Visibility = Visibility.Visible;
                break;
            case Key.Escape or Key.Q:
                Quit();
                break;
            default:
                e.Handled = false;
                break;
        }
    }

    /// <summary>
    /// Passes null because neither window is closing yet, so Shutdown closes both.
    /// </summary>
    public void Quit() => Shutdown(null);

    public void Shutdown(Window? alreadyClosing)
    {
        if (IsQuitting)
        {
            return;
        }
        // Set before any Close call, so the windows' Closing handlers, which check it, do not
        // enter Shutdown again.
        IsQuitting = true;
        _tick.Stop();
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;

        // The window whose Closing started the teardown is skipped, since it is already closing.
        if (!ReferenceEquals(alreadyClosing, _presentation))
        {
            _presentation.Close();
        }
        if (!ReferenceEquals(alreadyClosing, this))
        {
            Close();
        }
        // Raised from a dispatcher post: if this runs while the presenter is still inside its own Close
        // work, the owner would otherwise finish the shell. Posting keeps the teardown ordering safe either way.
        Dispatcher.BeginInvoke(() => Exited?.Invoke());
    }
}
