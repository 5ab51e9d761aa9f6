using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using TorvaLin.Shared;

namespace TorvaLin.UI;

/// <summary>Small chores against the local desktop: the interface thread, windows, clipboard, shell.</summary>
public static class Desktop
{
    /// <summary>
    /// Runs <paramref name="action"/> on the interface thread: at once when already there,
    /// otherwise queued in order. Nothing runs once the app is shutting down.
    /// </summary>
    public static void Ui(Action action)
    {
        var d = Application.Current?.Dispatcher;
        if (d is null) return;
        if (d.CheckAccess()) { action(); return; }
        try { if (!d.HasShutdownStarted) d.BeginInvoke(action); }
        catch (InvalidOperationException) { }   // shutting down between the check and the call
    }

    /// <summary>Restores, shows and activates the window.</summary>
    public static void BringToFront(Window w)
    {
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        if (!w.IsVisible) w.Show();
        w.Activate();
        // Windows only lets a background app take the foreground this way: briefly topmost.
        bool top = w.Topmost;
        w.Topmost = true;
        w.Topmost = top;
        w.Focus();
    }

    /// <summary>Puts text on the clipboard, retrying while another app holds it open.</summary>
    public static void Copy(string text)
    {
        for (int i = 0; i < 5; i++)
        {
            try { Clipboard.SetDataObject(text, true); return; }
            catch (ExternalException) { Thread.Sleep(40); }
        }
    }

    /// <summary>Opens a link, file or folder with the program the shell picks.</summary>
    public static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Diag.Line("Warning", $"open {target}: {ex.Message}"); }
    }

    /// <summary>A running clock: "mm:ss" under an hour, then the catalog's hours and minutes.</summary>
    public static string Duration(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return t.TotalHours >= 1
            ? Text.T("common.duration.h", "h", (int)t.TotalHours, "m", t.Minutes.ToString("00"))
            : $"{t.Minutes:00}:{t.Seconds:00}";
    }
}
