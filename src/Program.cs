/*
 * Runs the WPF application: it loads settings, then opens a presenter for a PDF given on the
 * command line or shows an empty console to choose one. At most one presenter is active at a time.
 * When it exits, a file dropped during the show opens next; otherwise the empty console returns.
 * The application ends only when the empty console is closed.
 */
using System.IO;
using System.Windows;
namespace BrontoPDF;
public static class Program
{
    /// App entry point.
    [STAThread]
    public static int Main(string[] args)
    {
        // Explicit shutdown keeps the app alive between one window closing and the next opening.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // The console's labels that the nested string table can't hold (ConsoleView.xaml's
        // DynamicResource keys).
        app.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/BrontoPDF;component/ConsoleResources.xaml", UriKind.Relative),
        });
        app.DispatcherUnhandledException += (_, e) =>
        {
            // Shows any unhandled UI exception and marks it handled, so the application keeps
            // running.
            MessageBox.Show(e.Exception.ToString(), Strings.Get("app.errorTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };
        var settings = AppSettings.Load();
        var updater = new Updater(settings);
        // Shared by the local functions: presenter is non-null while a show is open, and nextFile
        // holds a PDF dropped onto it.
        EmptyConsoleWindow? empty = null;
        PresenterWindow? presenter = null;
        string? nextFile = null;
        void ShowEmpty()
        {
            // The empty console is created once and reused, so its handlers are attached only
            // once.
            if (empty is null)
            {
                empty = new EmptyConsoleWindow(settings, updater);
                empty.Chosen += file => OpenPdf(file, new Options());
                empty.Closed += (_, _) => { updater.Cancel(); app.Shutdown(); };
            }
            empty.ShowEmpty();
        }
        void HandleDroppedPdf(string file)
        {
            // During a show, the file is remembered and the show quits; the Exited handler then
            // opens it.
            if (presenter is not null) { nextFile = file; presenter.Quit(); return; }
            OpenPdf(file, new Options());
        }
        async void OpenPdf(string file, Options opt)
        {
            if (presenter is not null) return;
            updater.Cancel();
            PresenterWindow? window = null;
            try
            {
                file = Path.GetFullPath(file);
                var pdf = await PdfSource.OpenAsync(file);
                if (pdf.PageCount == 0) throw new InvalidDataException(Strings.Get("errors.noPages"));
                // Checked again after the await, since another open may have finished while this
                // PDF loaded.
                if (presenter is not null) return;
                settings.AddRecent(file);
                settings.Save();
                window = new PresenterWindow(pdf, opt);
                window.Exited += () =>
                {
                    presenter = null;
                    if (nextFile is { } next) { nextFile = null; OpenPdf(next, new Options()); }
                    else ShowEmpty();
                };
                window.PdfDropped += HandleDroppedPdf;
                // Set before Start, so if Start throws, the catch finds this window and releases
                // it.
                presenter = window;
                window.Start();
                // The empty console hides only after the presenter has started.
                empty?.Hide();
            }
            catch (Exception ex)
            {
                // A presenter whose Start threw is let go, so later opens are not refused.
                if (ReferenceEquals(presenter, window)) presenter = null;
                MessageBox.Show(Strings.Format("errors.openFailed",
                    ("file", file), ("message", ex.Message)),
                    Strings.Get("app.name"), MessageBoxButton.OK, MessageBoxImage.Error);
                ShowEmpty();
            }
        }
        app.Startup += (_, _) =>
        {
            Updater.CleanUp();
            ContextMenuEntry.RefreshIfMoved();
            var opt = Options.Parse(args);
            // A file argument opens straight away with the parsed options; otherwise the empty
            // console appears.
            if (opt.File is { } file) OpenPdf(file, opt);
            else ShowEmpty();
        };
        return app.Run();
    }
}
