using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using TorvaLin.Shared;

namespace TorvaLin.UI;

/// <summary>
/// Unhandled errors: each one goes to a crash file in Diag's folder and to the diagnostics log,
/// and the person is told once per error.
/// </summary>
public static class CrashLog
{
    private static int _showing;

    /// <summary>
    /// Hooks the dispatcher, the app domain and unobserved tasks. With <paramref name="showMessage"/>
    /// the notice shows the file and the error; otherwise it only says a report was saved.
    /// Errors on the interface thread are marked handled, so the app keeps running.
    /// </summary>
    public static void Install(Application app, bool showMessage)
    {
        app.DispatcherUnhandledException += (_, e) =>
        {
            var path = Write(e.Exception);
            e.Handled = true;
            Tell(e.Exception, path, showMessage);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Write(ex);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write(e.Exception);
            e.SetObserved();
        };
    }

    /// <summary>Saves the error; returns the file written, or null when nothing could be.</summary>
    public static string? Write(Exception ex)
    {
        try { Diag.Line("crash", ex.ToString()); } catch { }
        try
        {
            Directory.CreateDirectory(Diag.Dir);
            var path = Path.Combine(Diag.Dir, $"crash-{DateTime.Now:yyyy-MM-dd-HHmmss-fff}.log");
            File.WriteAllText(path, $"{DateTimeOffset.Now:O}{Environment.NewLine}{ex}{Environment.NewLine}");
            return path;
        }
        catch { return null; }
    }

    private static void Tell(Exception ex, string? path, bool showMessage)
    {
        // One notice at a time: an error repeating on every frame must not stack dialogs.
        if (Interlocked.Exchange(ref _showing, 1) != 0) return;
        try
        {
            var text = showMessage
                ? Text.T("crash.details", "path", path ?? Diag.Dir, "error", ex.Message)
                : Text.T("crash.simple");
            MessageBox.Show(text, "TorvaLin", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch { }
        finally { Volatile.Write(ref _showing, 0); }
    }
}
