using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrontoPDF;

/// <summary>A recently opened file, shown as its file name and its folder.</summary>
public sealed record RecentItem(string Path)
{
    public string Name => System.IO.Path.GetFileName(Path);

    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
}

/// <summary>
/// The presenter screen: current slide on the left, the next slide further right and smaller with
/// the timer below it, the row of thumbnails at the bottom.
/// </summary>
public partial class ConsoleView
{
    /// <summary>Thumbnail height in the strip.</summary>
    public const double ThumbHeight = 90;

    /// <summary>Frame thickness in the strip (the current slide's frame is this wide and coloured)</summary>
    public const double StripFrame = 3;

    private const double Edge = 24;            // blank around the outside
    private const double ColumnGap = 20;
    private const double SlidesTop = 42;
    private const double ColumnRatio = 2.4;    // width of the current slide's column : width of the next slide
    private const double StripGap = 36;        // gap between the current slide and the strip
    private const double ExitTop = 10;         // top of the caption row
    private const double ThumbGap = 13;        // gap between thumbnails in the strip
    private const double KeyGap = 10;
    private const double MinKeyWidth = 159;
    private const double RecentWidth = 420;
    private const double BannerWidth = 340;

    private ObservableCollection<ThumbItem>? _thumbs;

    public KeyButton[] KeyButtons { get; }

    /// <summary>No slides: the empty state with a button for opening a file and the recently
    /// opened files shows instead of the slides.</summary>
    public bool IsEmpty { get; private set; }

    /// <summary>Width/height ratio of the slides (16:9 until set).</summary>
    public double SlideAspect
    {
        get => _slideAspect;
        set
        {
            _slideAspect = value;
            LayoutMain();
        }
    }

    private double _slideAspect = 16.0 / 9;

    public ConsoleView()
    {
        InitializeComponent();
        KeyButtons = new[] { LaserButton, PauseButton, ResetButton, BlackButton, FreezeButton, SwapButton };
        HelpText.Text = Strings.HelpText();

        Main.SizeChanged += (_, _) => LayoutMain();
        Bar.SizeChanged += (_, _) => LayoutBar();
        StripScroll.SizeChanged += (_, _) => ScrollStripToCurrent();

        // Wheel scrolling over the strip (the ScrollBar doesn't show in this setup).
        StripScroll.PreviewMouseWheel += (_, e) =>
        {
            // A positive Delta (wheel away from the user) moves the strip to the left.
            StripScroll.ScrollToHorizontalOffset(StripScroll.HorizontalOffset - e.Delta);
            e.Handled = true;
        };

        // Clicks in the recent files list don't travel further up.
        RecentBox.MouseLeftButtonUp += (_, e) => e.Handled = true;
    }

    /// <summary>No slides: true hides the captions, slides, timer, strip and exit button, disables
    /// the keys and navigation, and shows the empty state and side panel; false reverses it.</summary>
    public void SetEmpty(bool empty)
    {
        Visibility Vis(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
        IsEmpty                                   = empty;
        EmptyState.Visibility = SidePanel.Visibility      = Vis(empty);
        // Showing slides always hides the update banner; becoming empty leaves its visibility as
        // it was.
        if (!empty) UpdateBar.Visibility = Visibility.Collapsed;
        foreach (var f in new FrameworkElement[] { CurrentCaption, NextCaption, CurrentView, NextBox, TimerBlock, StripScroll, ExitButton })
            f.Visibility = Vis(!empty);
        foreach (var b in KeyButtons) b.IsEnabled     = !empty;
        PrevButton.IsEnabled = NextButton.IsEnabled = !empty;
        // The counter is cleared only when becoming empty; the caller sets it again otherwise.
        if (empty) CounterText.Text = "";
        LayoutMain();
    }

    /// <summary>Drag and drop target highlight on the empty state.</summary>
    public void SetDropTarget(bool on)
    {
        EmptyFrame.Fill            = Brush(on ? "#FF26262C" : "#FF222228");
        EmptyFrame.Stroke          = on ? Brushes.CornflowerBlue : Brush("#FF44444F");
        EmptyFrame.StrokeDashArray = on ? null : new DoubleCollection { 4, 3 };
    }

    private static Brush Brush(string color) => (Brush)new BrushConverter().ConvertFrom(color)!;

    /// <summary>The recent files list; hidden when there are none.</summary>
    public void SetRecent(IEnumerable<string> paths)
    {
        var items = paths.Select(p => new RecentItem(p)).ToList();
        RecentList.ItemsSource   = items;
        RecentBox.Visibility     = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetThumbs(ObservableCollection<ThumbItem> thumbs)
    {
        _thumbs = thumbs;
        StripList.ItemsSource = thumbs;
        OverviewList.ItemsSource = thumbs;
    }

    public void SelectStrip(int index)
    {
        // Stored before the null check so that a later resize scrolls to the right slide once
        // thumbnails are set.
        _stripIndex = index;
        if (_thumbs is null) return;
        foreach (var t in _thumbs)
        {
            t.IsCurrent = t.Index == index;
            t.IsPast = t.Index < index;
        }
        ScrollStripToCurrent();
    }
    private int _stripIndex;

    /// <summary>Scrolls the strip only as far as needed to keep the current slide's neighbours
    /// on both sides in view.</summary>
    private void ScrollStripToCurrent()
    {
        double w = StripScroll.ActualWidth;
        if (w <= 0 || _thumbs is null || _thumbs.Count == 0) return;
        double thumbWidth = _thumbs[0].StripWidth;
        // With a strip width of 160: step = 160+13-6 = 167.
        double step = thumbWidth + ThumbGap - 6;
        // For index 5 and step 167: lo = 835-167 = 668, hi = 835+160+167 = 1162; the strip scrolls
        // only if 668..1162 is not fully inside the visible range.
        double lo = _stripIndex * step - step;                       // a little before the frame: the previous slide
        double hi = _stripIndex * step + thumbWidth + step;          // and after it: the next one
        double left = StripScroll.HorizontalOffset;
        // Never scrolls to a negative offset at the start of the strip.
        if (lo < left) StripScroll.ScrollToHorizontalOffset(Math.Max(0, lo));
        else if (hi > left + w) StripScroll.ScrollToHorizontalOffset(hi - w);
    }

    private void LayoutMain()
    {
        double W = Main.ActualWidth, H = Main.ActualHeight;
        // Skips layout until the canvas has a usable size, e.g. before the first SizeChanged.
        if (W < 100 || H < 100) return;

        double asp    = _slideAspect;
        // 3.4 is ColumnRatio + 1, so the two columns share the width 2.4 : 1. For W = 1920:
        // (1920-48-20)/3.4 ≈ 544.7, giving a current column of ≈ 1307.3.
        double nextW  = (W - 2 * Edge - ColumnGap) / 3.4;       // the next slide's width
        double colW   = nextW * ColumnRatio;
        double nextL  = Edge + colW + ColumnGap;
        double nextH  = nextW / asp;

        // Height depends on the column width: first set the font size, then measure.
        double timerFont  = Math.Max(Edge, Math.Min(84, Math.Floor(nextW * 0.23)));
        TimerText.FontSize   = timerFont;
        TimerText.LineHeight = Math.Round(timerFont * 1.15);
        TimerBlock.Width     = nextW;
        TimerBlock.Measure(new Size(nextW, double.PositiveInfinity));
        double timerTop    = SlidesTop + nextH + 6;
        double timerBottom = timerTop + TimerBlock.DesiredSize.Height;

        // The current slide fills its column, but leaves room for the strip below it.
        double stripH     = ThumbHeight + 2 * StripFrame;
        // The slide is fitted to its column but capped by the height left above the strip, with a
        // floor of 60.
        double mainH      = Math.Max(60, Math.Min(colW / asp, H - SlidesTop - 66 - stripH));
        double mainW      = mainH * asp;
        // The strip sits below whichever is lower, the current slide or the timer; in the empty
        // state the timer is hidden and not counted.
        double stripTop   = Math.Max(SlidesTop + mainH + StripGap - StripFrame,
                                     IsEmpty ? 0 : timerBottom + 12);

        Place(CurrentView, Edge,    SlidesTop, mainW, mainH);
        Place(EmptyState,  Edge,    SlidesTop, mainW, mainH);
        // Stays 48 narrower than the slide area and never negative.
        RecentBox.Width = Math.Max(0, Math.Min(RecentWidth, mainW - 48));
        Place(NextBox,     nextL,   SlidesTop, nextW, nextH);
        Place(TimerBlock,  nextL,   timerTop);
        Place(StripScroll, Edge - StripFrame, stripTop, W - 2 * (Edge - StripFrame), stripH);

        // The side panel (about the program, update banner) sits right of the current slide,
        // vertically centred on it.
        double sideLeft  = Edge + mainW;
        // The width right of the current slide, used by the side panel.
        double sideWidth = Math.Max(0, W - Edge - sideLeft);
        UpdateBar.Width  = Math.Max(0, Math.Min(BannerWidth, sideWidth - 16));
        AboutPanel.Measure(new Size(sideWidth, double.PositiveInfinity));
        // Centred using only AboutPanel's height, so the update banner below it is not included in
        // the centring.
        Place(SidePanel,   sideLeft, Math.Round(SlidesTop + mainH / 2 - AboutPanel.DesiredSize.Height / 2), sideWidth);

        // The captions above the slides are vertically centred on the exit button's height.
        double rowH = ExitButton.DesiredSize.Height;
        // Uses the sizes from the last measure pass, which may be zero before the first layout.
        double rowY = Math.Round(ExitTop + rowH / 2 - CurrentCaption.DesiredSize.Height / 2);
        Place(CurrentCaption, Edge, rowY);
        CurrentCaption.MaxWidth = colW;
        Place(NextCaption, nextL, rowY);
        // Leaves 12 between the caption and the exit button.
        NextCaption.MaxWidth = Math.Max(0, W - Edge - ExitButton.DesiredSize.Width - 12 - nextL);
        Place(ExitButton, W - Edge - ExitButton.DesiredSize.Width, ExitTop);
        // The overview is the overlay over the whole slide area.
        Place(OverviewPanel, 0, 0, W, H);
    }

    private static void Place(FrameworkElement e, double left, double top,
                              double width = double.NaN, double height = double.NaN)
    {
        Canvas.SetLeft(e, left);
        Canvas.SetTop(e, top);
        // NaN leaves the size unset; negative sizes are clamped to 0.
        if (!double.IsNaN(width)) e.Width = Math.Max(0, width);
        if (!double.IsNaN(height)) e.Height = Math.Max(0, height);
    }

    /// <summary>The three keys on each side of the navigation share the remaining width; each is at
    /// least as wide as its own content and at most as wide as the widest key (or MinKeyWidth).</summary>
    private void LayoutBar()
    {
        // The cap is at least MinKeyWidth even when all keys are narrower.
        double hint = Math.Max(MinKeyWidth, KeyButtons.Max(k => k.NaturalWidth()));

        Nav.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Half the bar width outside the navigation, less the column gap, split over three keys.
        double w = ((Bar.ActualWidth - Nav.DesiredSize.Width) / 2 - ColumnGap) / 3;
        foreach (var k in KeyButtons)
            k.Width = Math.Max(k.NaturalWidth(), Math.Min(hint, w));
    }

}
