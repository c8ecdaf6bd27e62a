/*
 * Displays one PDF page as a bitmap rendered at the control's device-pixel width and centred in
 * the _host grid, which is sized to the page's aspect ratio. A laser dot is drawn on an overlay
 * that covers that grid. Show and DPI changes re-render at once. Size changes resize the host
 * immediately and re-render only after a 120 ms pause. A token counter discards renders that a
 * newer request has superseded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace BrontoPDF;

/// <summary>
/// The PDF page plus the laser dot. WPF stacking is explicit: the overlay is
/// canvas-sized and sits on top of the page, so the pointer draws over the PDF
/// no matter which page is displayed. (The slide window's shadow is applied
/// here, not on the window, so it traces the slide instead of the monitor.)
/// </summary>
public sealed class SlideView : Grid
{
    private readonly Image _image;
    private readonly Canvas _overlay;
    private readonly Grid _host;
    private readonly Ellipse _dot;
    private readonly DispatcherTimer _resizeTimer;
    private PdfSource? _pdf;
    /// <summary>
    /// -1 means no page, so an initial Show(null, -1) matches the current state and does nothing.
    /// </summary>
    private int _page = -1;
    /// <summary>
    /// Incremented by each Refresh; an awaited render is applied only if no other Refresh started
    /// meanwhile.
    /// </summary>
    private int _token;

    public bool ShowShadow
    {
        get => _host.Effect is not null;
        // The shadow sits on _host, which is sized to the page, so it outlines the slide.
        set => _host.Effect = value
            ? new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.6 }
            : null;
    }
    public FrameworkElement PageArea => _host;
    private Point? _pointer;

    public SlideView()
    {
        // Fill does not distort because LayoutHost gives _host the page's own aspect ratio.
        _image = new Image { Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        // The overlay takes no mouse input, and clipping keeps a dot near an edge from drawing
        // outside the page.
        _overlay = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        _host = new Grid { HorizontalAlignment = HorizontalAlignment.Center,
                           VerticalAlignment = VerticalAlignment.Center,
                           Background = Brushes.White };
        _dot = new Ellipse
        {
            Width = 18, Height = 18,
            Fill = new SolidColorBrush(Color.FromArgb(230, 255, 30, 30)),
            Effect = new DropShadowEffect { Color = Colors.Red, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.9 },
            Visibility = Visibility.Collapsed,
        };
        _overlay.Children.Add(_dot);
        _host.Children.Add(_image);
        _host.Children.Add(_overlay);
        _host.Visibility = Visibility.Collapsed;   // until the first render
        Children.Add(_host);
        _resizeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _resizeTimer.Tick += (_, _) => { _resizeTimer.Stop(); Refresh(); };
        // Layout follows the resize immediately by scaling the old bitmap; each further size
        // change restarts the timer, so only the last one re-renders.
        SizeChanged += (_, _) => { LayoutHost(); _resizeTimer.Stop(); _resizeTimer.Start(); };
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        Refresh(); // re-render at the new pixel width
    }

    public void Show(PdfSource? pdf, int page)
    {
        if (ReferenceEquals(pdf, _pdf) && page == _page) return;
        _pdf = pdf; _page = page;
        Refresh();
    }

    /// <summary>
    /// Coordinates are fractions of page width and height, 0 to 1; null hides the dot.
    /// </summary>
    public void SetPointer(Point? normalized)
    {
        _pointer = normalized;
        PlaceDot();
    }

    // Pre-render the next page into the cache so navigation shows it without delay.
    public void Prefetch(int page)
    {
        if (_pdf is null || page < 0 || page >= _pdf.PageCount) return;
        // The width comes from the current control size and the target page's own aspect ratio, so
        // it matches what Refresh will later request for that page.
        int w = PixelWidth(page, out _);
        if (w > 0) _ = _pdf.RenderAsync(page, w, transparent: true);
    }

    private int PixelWidth(int page, out double dipWidth)
    {
        dipWidth = 0;
        if (_pdf is null || ActualWidth < 4 || ActualHeight < 4) return 0;
        double aspect = _pdf.Aspect(page);
        // Aspect is width over height; a 1600x900 DIP area with aspect 4/3 gives min(1600, 1200) =
        // 1200 DIPs.
        dipWidth = Math.Min(ActualWidth, ActualHeight * aspect);
        var dpi = VisualTreeHelper.GetDpi(this);
        // At 150% scaling, 1200 DIPs become 1800 pixels.
        return (int)Math.Ceiling(dipWidth * dpi.DpiScaleX);
    }

    private void LayoutHost()
    {
        if (_pdf is null || _page < 0) return;
        PixelWidth(_page, out var w);
        if (w <= 0) return;
        _host.Width = w;
        _host.Height = w / _pdf.Aspect(_page);
        PlaceDot();
    }

    private async void Refresh()
    {
        int token = ++_token;
        if (_pdf is null || _page < 0 || _page >= _pdf.PageCount)
        {
            _image.Source = null;
            _host.Visibility = Visibility.Collapsed;
            return;
        }
        int w = PixelWidth(_page, out _);
        // A control under 4 DIPs in either dimension keeps whatever is shown.
        if (w <= 0) return;
        var bmp = await _pdf.RenderAsync(_page, w, transparent: true);
        if (token != _token) return; // a newer render is in flight
        // The host is resized only when the new bitmap arrives, so the size and the image change
        // together.
        LayoutHost();
        _image.Source = bmp;
        _host.Visibility = Visibility.Visible;
    }

    private void PlaceDot()
    {
        // Width stays NaN until LayoutHost first sets it, so no dot appears before a page is laid
        // out.
        if (_pointer is not { } p || double.IsNaN(_host.Width))
        {
            _dot.Visibility = Visibility.Collapsed;
            return;
        }
        // Diameter scales with the page, 1/70 of its width, with a minimum of 10: a 1200-wide page
        // gives about 17.1.
        double d = Math.Max(10, _host.Width / 70.0);
        _dot.Width = _dot.Height = d;
        // Offsetting by half the diameter centres the dot on the point; X = 0.5 on that page puts
        // its left edge near 591.4.
        Canvas.SetLeft(_dot, p.X * _host.Width - d / 2);
        Canvas.SetTop(_dot, p.Y * _host.Height - d / 2);
        _dot.Visibility = Visibility.Visible;
    }
}
