using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TorvaLin.Shared.Screen;

namespace TorvaLin.UI.Screen;

/// <summary>
/// <see cref="IClipboardPort"/> over the WPF clipboard. The clipboard wants an STA thread with a
/// message loop, so the port keeps its own: every read and write runs there, and a hidden
/// message-only window listens for WM_CLIPBOARDUPDATE to raise <see cref="Changed"/>.
/// </summary>
public sealed class WpfClipboardPort : IClipboardPort
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(2);

    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new();
    private Dispatcher? _dispatcher;
    private HwndSource? _window;
    private int _disposed;

    public event Action? Changed;

    public WpfClipboardPort()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "TorvaLin.Portapapeles" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        _ready.Wait(Patience);
    }

    private void Loop()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        try
        {
            // HWND_MESSAGE (-3) as parent: a window that only receives messages.
            _window = new HwndSource(new HwndSourceParameters("TorvaLin.Clipboard") { ParentWindow = new IntPtr(-3), Width = 0, Height = 0 });
            _window.AddHook(Hook);
            AddClipboardFormatListener(_window.Handle);
        }
        catch { }   // no listener: reads and writes still work
        _ready.Set();
        Dispatcher.Run();
    }

    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Raised off this thread, so a handler that reads the clipboard back never waits on it.
        if (msg == WM_CLIPBOARDUPDATE && Changed is { } changed) ThreadPool.QueueUserWorkItem(_ => changed());
        return IntPtr.Zero;
    }

    /// <summary>Runs <paramref name="job"/> on the clipboard thread; <paramref name="fallback"/> on failure.</summary>
    private T Run<T>(Func<T> job, T fallback)
    {
        var d = _dispatcher;
        if (Volatile.Read(ref _disposed) != 0 || d is null || d.HasShutdownStarted) return fallback;
        try
        {
            if (d.CheckAccess()) return job();
            var op = d.InvokeAsync(job);
            // A clipboard held by another app must not freeze the caller.
            return op.Wait(Patience) == DispatcherOperationStatus.Completed ? op.Result : fallback;
        }
        catch { return fallback; }   // busy or protected clipboard
    }

    public ClipboardSnapshot Read() => Run(() =>
    {
        if (Clipboard.ContainsFileDropList())
        {
            var files = Clipboard.GetFileDropList();
            var list = new List<string>(files.Count);
            foreach (var f in files) if (f is not null) list.Add(f);
            return ClipboardSnapshot.OfFiles(list);
        }
        if (Clipboard.ContainsText()) return ClipboardSnapshot.OfText(Clipboard.GetText());
        if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ClipboardSnapshot.OfImage(ms.ToArray());
        }
        return ClipboardSnapshot.Empty;
    }, ClipboardSnapshot.Empty);

    public bool SetText(string text) => Run(() => { Clipboard.SetDataObject(text, true); return true; }, false);

    public bool SetImage(ReadOnlyMemory<byte> png)
    {
        var bytes = png.ToArray();
        return Run(() =>
        {
            using var ms = new MemoryStream(bytes, false);
            var frame = new PngBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            Clipboard.SetImage(frame);
            return true;
        }, false);
    }

    public bool SetFiles(IReadOnlyList<string> paths) => Run(() =>
    {
        var list = new StringCollection();
        foreach (var p in paths) list.Add(p);
        Clipboard.SetFileDropList(list);
        return true;
    }, false);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Changed = null;
        var d = _dispatcher;
        if (d is null) return;
        try
        {
            d.InvokeAsync(() =>
            {
                if (_window is { } w)
                {
                    RemoveClipboardFormatListener(w.Handle);
                    w.Dispose();
                }
                d.InvokeShutdown();
            });
        }
        catch { }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
}
