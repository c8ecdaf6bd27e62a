using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrontoPDF;

/// <summary>
/// The audience window. Closing it quits the app; the show never loses its screen by accident.
/// </summary>
public sealed class PresentationWindow : Window
{
    private readonly PresenterWindow _owner;
    private readonly Border _black = new() { Background = Brushes.Black, Visibility = Visibility.Collapsed };

    public SlideView View { get; } = new();

    public PresentationWindow(PresenterWindow owner)
    {
        _owner = owner;
        Title = Strings.Get("presentation.windowTitle");
        Background = Brushes.Black;
        Width = 960;
        Height = 540;

        // The black border is added after the view so it sits on top and covers the slide when
        // visible.
        var grid = new Grid();
        grid.Children.Add(View);
        grid.Children.Add(_black);
        Content = grid;

        // Keys pressed while the audience window has focus are routed to the console so a remote
        // keeps working.
        PreviewKeyDown += (_, e) => _owner.HandleKey(e, fromPresentation: true);
        MouseLeftButtonUp += (_, _) => _owner.Next();
        MouseRightButtonUp += (_, _) => _owner.Previous();
        MouseWheel += (_, e) => { if (e.Delta < 0) { _owner.Next(); } else { _owner.Previous(); } };

        // Closing the audience window quits the whole app; the IsQuitting check stops Shutdown
        // from recursing when it closed this window itself.
        Closing += (_, _) =>
        {
            if (!_owner.IsQuitting)
            {
                _owner.Shutdown(this);                
            }
        };
        // The cursor is re-evaluated on state changes because fullscreen and windowed modes differ
        // in window style.
        StateChanged += (_, _) => UpdateCursor();
    }

    public void SetBlack(bool black) => _black.Visibility = black ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The projection is a show screen with no pointer machinery: the cursor stays visible in the
    /// windowed state used while developing, and hides only in true fullscreen.</summary>
    private void UpdateCursor() => Cursor = WindowStyle == WindowStyle.None ? Cursors.None : null;
}
