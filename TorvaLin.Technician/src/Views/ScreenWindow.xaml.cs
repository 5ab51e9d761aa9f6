/*
 * Shows a remote desktop picture and, when the host allows it, forwards the technician's mouse,
 * wheel, keyboard, text and dropped files to it. The viewer gets the sink at construction and
 * reports geometry, state, stats and maintenance through events that are marshalled to the UI
 * thread; these update fields, and then Relabel, UpdateControl and RenderShare redraw from those
 * fields. Frames reach the window through the sink's BitmapChanged and Painted events, which drive
 * the notice overlay and the scaling choice. Mouse input goes through the control session and
 * keys, text and files through the share object. Once _ended is set, nearly every handler returns
 * early.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using TorvaLin.Agent.Technician.Screen;
using TorvaLin.Shared;
using TorvaLin.UI.Controls;
using TorvaLin.UI.Screen;
using ShareViewKind = TorvaLin.Agent.Technician.Screen.ShareViewKind;
using TorvaLin.Shared.Screen;

namespace TorvaLin.Technician.Views;

/// <summary>
/// Remote-viewing window. It never decides on its own that the session is over;
/// that comes from outside through <see cref="ShowEnded"/>, or the window is closed.
/// </summary>
public partial class ScreenWindow : HudWindow
{
    /// <summary>
    /// Created before the viewer because createViewer needs it; it hands decoded bitmaps to Picture
    /// on this window's Dispatcher.
    /// </summary>
    private readonly BitmapFrameSink _sink;
    private readonly ScreenViewer _viewer;
    private readonly string _who;
    /// <summary>
    /// Last hello from the host, null until the first arrives; its 0-based Monitor and its Monitors
    /// count drive the monitor button.
    /// </summary>
    private ScreenHello? _geometry;
    /// <summary>
    /// True shows the picture 1:1 with scroll bars, false fits it uniformly into the scroller.
    /// </summary>
    private bool _realSize;
    /// <summary>
    /// Set by ShowEnded or CloseSilently and never cleared here; it makes viewer events no-ops and
    /// stops Closed from raising StopRequested.
    /// </summary>
    private bool _ended;
    /// <summary>
    /// Latches once the first painted frame removes the waiting or lost notice, so later frames
    /// don't touch the notice.
    /// </summary>
    private bool _gotPicture;
    /// <summary>
    /// Kept so that Relabel can redraw the stats text in a new language; null hides it.
    /// </summary>
    private (int Kbps, int Fps)? _stats;

    /// <summary>
    /// Horizontal wheel message, handled in WndProc because WPF raises no event for it.
    /// </summary>
    private const int WM_MOUSEHWHEEL = 0x020E;
    private readonly ScreenControlSession _control;
    private bool _controlAllowed;
    private bool _actionsAllowed;
    /// <summary>
    /// The technician's own choice between controlling and only watching; it starts on control but
    /// has effect only while UpdateControl finds the session active.
    /// </summary>
    private bool _wantControl = true;
    private readonly MaintenanceController _maint = new();
    private bool _maintAllowed => _maint.Allowed;
    private bool _maintOn => _maint.Active;
    /// <summary>
    /// Count of mouse buttons pressed on the picture; capture is held while it is above zero, and
    /// it is reset on lost capture and whenever control goes inactive.
    /// </summary>
    private int _buttonsDown;
    private readonly ScreenShare _share;
    /// <summary>
    /// Serial of the received-files notice that the current 8 second dismiss timer belongs to.
    /// </summary>
    private int _noticeSerial;
    /// <summary>
    /// Folder of the last received share, set only while the share view kind is Received.
    /// </summary>
    private string? _shareFolder;

    /// <summary>
    /// Size changes arrive in bursts while the window is dragged; debouncing them
    /// sends one viewport after the last.
    /// </summary>
    private readonly DispatcherTimer _viewportTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };

    /// <summary>
    /// The text key of the notice shown over the picture; empty when none is shown.
    /// </summary>
    private string _noticeKey = "t.screen.waiting";

    /// <summary>
    /// Restarted on every painted frame. Once the picture has stayed still this long,
    /// the scaling is chosen again as settled.
    /// </summary>
    private readonly DispatcherTimer _quietTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };

    /// <summary>
    /// Runs at input priority about every 16 ms only while a pointer move is pending, so moves are
    /// flushed in batches instead of one per mouse event.
    /// </summary>
    private readonly DispatcherTimer _moveTimer = new(DispatcherPriority.Input)
    {
        Interval = TimeSpan.FromMilliseconds(16),
    };
    /// <summary>
    /// Hides a received-files notice 8 seconds after it first appears.
    /// </summary>
    private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Raised from Closed only when the window is closed while the session has not already ended.
    /// </summary>
    public event Action? StopRequested;

    public ScreenWindow(string who, Func<IFrameSink, ScreenViewer> createViewer)
    {
        InitializeComponent();
        _who = who;

        // The sink needs the Dispatcher so that its bitmap events can reach the UI thread.
        _sink = new BitmapFrameSink(Dispatcher);
        _sink.BitmapChanged += bmp =>
        {
            Picture.Source = bmp;
            // A new bitmap can have a new size, so stretch, scroll bars and scaling are applied
            // again.
            ApplySizeMode();
        };
        _sink.Painted += OnPainted;
        // The tick stops the timer first, so UpdateScaling sees IsEnabled false and makes its
        // choice as settled.
        _quietTimer.Tick += (_, _) =>
        {
            _quietTimer.Stop();
            UpdateScaling();
        };
        // Order matters here: the viewer needs the sink, the control session wraps the viewer, and
        // the share object needs both.
        _viewer = createViewer(_sink);
        _control = new ScreenControlSession(_viewer);
        _share = new ScreenShare(_viewer, _control, false);
        _share.Changed += () => TorvaLin.UI.Desktop.Ui(RenderShare);
        _noticeTimer.Tick += (_, _) =>
        {
            _noticeTimer.Stop();
            // Passes the serial the timer was started for, not whatever the share view shows by
            // then.
            _share.DismissNotice(_noticeSerial);
        };

        _moveTimer.Tick += (_, _) =>
        {
            // Sends the coalesced move with the current tick; the timer stops itself once nothing
            // is pending and Picture_MouseMove restarts it.
            _control.Flush(Environment.TickCount64);
            if (!_control.HasPendingMove) _moveTimer.Stop();
        };

        // Preview events on the scroller see input before the ScrollViewer can use it to scroll.
        Scroller.PreviewMouseMove += Picture_MouseMove;
        Scroller.PreviewMouseDown += Picture_MouseDown;
        Scroller.PreviewMouseUp += Picture_MouseUp;
        Scroller.PreviewMouseWheel += Picture_MouseWheel;
        // Capture can be lost without a mouse-up, for example on deactivation; zeroing keeps
        // Picture_MouseUp from ending a hold that is no longer tracked.
        Scroller.LostMouseCapture += (_, _) => { _buttonsDown = 0; };
        PreviewKeyDown += Window_PreviewKeyDown;
        PreviewKeyUp += Window_PreviewKeyUp;
        PreviewTextInput += Window_PreviewTextInput;
        // Control needs the window to be active, so focus changes turn it on and off.
        Deactivated += (_, _) => UpdateControl();
        Activated += (_, _) => UpdateControl();
        // The window handle exists only after SourceInitialized, so the hook for the horizontal
        // wheel is added here.
        SourceInitialized += (_, _) =>
            (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(WndProc);

        // Viewer events are each wrapped in Desktop.Ui before they touch any control.
        _viewer.Geometry += h => TorvaLin.UI.Desktop.Ui(() => OnGeometry(h));
        _viewer.State += code => TorvaLin.UI.Desktop.Ui(() => OnState(code));
        _viewer.Stats += (kbps, fps) => TorvaLin.UI.Desktop.Ui(() => OnStats(kbps, fps));
        _viewer.MaintenanceState += state =>
            TorvaLin.UI.Desktop.Ui(() => OnMaintenanceState(state));

        // The tick stops the timer, so a burst of size changes ends in exactly one SendViewport.
        _viewportTimer.Tick += (_, _) => { _viewportTimer.Stop(); SendViewport(); };
        // Scaling follows every size change at once, while the viewport request is debounced.
        SizeChanged += (_, _) => { QueueViewport(); UpdateScaling(); };
        // Minimizing drops control, and the viewport carrying the minimized flag goes out without
        // the debounce.
        StateChanged += (_, _) =>
        {
            UpdateControl();
            SendViewport();
        };
        Loaded += (_, _) => SendViewport();
        // Timers stop and control is switched off before share, viewer and sink are disposed, so
        // no tick or input reaches a disposed object.
        Closed += (_, _) =>
        {
            _viewportTimer.Stop();
            _quietTimer.Stop();
            _moveTimer.Stop();
            _noticeTimer.Stop();
            _control.Active = false;
            _share.Dispose();
            Text.Changed -= OnLanguage;
            // Raised before the viewer is disposed, and only for a close the technician started.
            if (!_ended) StopRequested?.Invoke();
            _viewer.Dispose();
            _sink.Dispose();
            Picture.Source = null;
        };

        // Unsubscribed in Closed so that the language event no longer reaches this window.
        Text.Changed += OnLanguage;
        Relabel();
    }

    /// <summary>
    /// Language changes are run through Desktop.Ui, as the viewer events are.
    /// </summary>
    private void OnLanguage() => TorvaLin.UI.Desktop.Ui(Relabel);

    /// <summary>
    /// Rebuilds every localized text from the current fields, so it can be called after any state
    /// change. The monitor label is 1-based: Monitor 0 of 2 gives n=1 and total=2.
    /// </summary>
    private void Relabel()
    {
        Title = Text.T("t.screen.title", "who", _who);
        WhoText.Text = Title;
        SizeButton.Content = Text.T(_realSize ? "t.screen.fit" : "t.screen.real");
        if (_geometry is { Monitors: > 1 } g)
            MonitorButton.Content = Text.T("t.screen.monitor",
                "n", g.Monitor + 1, "total", g.Monitors);
        StatsText.Text = _stats is { } s
            ? Text.T("t.screen.stats", "kbps", s.Kbps, "fps", s.Fps)
            : "";
        // An empty key means the notice box is collapsed, so it has no text to refresh.
        if (_noticeKey.Length > 0) NoticeText.Text = Text.T(_noticeKey);
        RenderShare();
        UpdateModeTip();
        ModeButton.Content = Text.T(_wantControl ? "t.screen.mode.control" : "t.screen.mode.view");
        RenderMaintenance();
    }

    // ---- the wall ---------------------------------------------------------

    private void Notice(string key)
    {
        // The key is stored so that Relabel can translate it again and OnPainted can tell which
        // notice is showing.
        _noticeKey = key;
        NoticeBox.Visibility = key.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (key.Length > 0) NoticeText.Text = Text.T(key);
    }

    private void OnGeometry(ScreenHello h)
    {
        if (_ended) return;
        _geometry = h;
        // Bit 0 of Flags allows control and bit 1 allows actions. For example, Flags 3 sets both,
        // and Flags 2 sets neither because actions also need bit 0.
        _controlAllowed = (h.Flags & 1) != 0;
        // Actions are only allowed together with control.
        _actionsAllowed = _controlAllowed && (h.Flags & 2) != 0;
        // Every new hello resets the maintenance allowance to false before the controls are
        // redrawn.
        _maint.SetAllowed(false);
        UpdateControl();
        MonitorButton.Visibility = h.Monitors > 1 ? Visibility.Visible : Visibility.Collapsed;
        Relabel();
    }

    /// <summary>
    /// Codes other than these three leave the notice as it is.
    /// </summary>
    private void OnState(byte code)
    {
        if (_ended) return;
        switch (code)
        {
            case ScreenState.Live:
                Notice("");
                break;
            case ScreenState.SecurePause:
                Notice("t.screen.paused.secure");
                break;
            case ScreenViewer.StateLost:
                _gotPicture = false;          // a new picture has to come before the wall goes
                Notice("t.screen.lost");
                break;
        }
    }

    private void OnStats(int kbps, int fps)
    {
        if (_ended) return;
        // Stored as well as shown, so that a language change can redraw the text.
        _stats = (kbps, fps);
        StatsText.Text = Text.T("t.screen.stats", "kbps", kbps, "fps", fps);
    }

    private void OnMaintenanceState(byte state)
    {
        if (_ended) return;
        // The controller takes the new state first, so UpdateControl and RenderMaintenance read
        // the updated Active and HiddenFromCapture.
        _maint.Applied(state);
        UpdateControl();
        Relabel();
    }

    private void OnPainted()
    {
        if (_ended) return;
        // Only the waiting and lost notices are cleared by a picture; a secure-pause or end notice
        // stays over new frames.
        if (!_gotPicture && _viewer.GotPicture && _noticeKey is "t.screen.waiting" or "t.screen.lost")
        {
            _gotPicture = true;
            Notice("");
        }

        // Stop then Start restarts the 300 ms quiet period, so scaling counts as settled only
        // after the frames pause.
        _quietTimer.Stop();
        _quietTimer.Start();
        UpdateScaling();
    }

    /// <summary>
    /// The scale handed to the policy is the DPI factor times the fit ratio, or the DPI factor
    /// alone at real size. With DPI 1.5 and a fit ratio of 0.5 that is 0.75. Choose is told the
    /// scaling is settled only while the quiet timer is idle.
    /// </summary>
    private void UpdateScaling()
    {
        // Before the first bitmap there is nothing to scale.
        if (Picture.Source is not BitmapSource bitmap) return;
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var policy = ScreenScalingPolicy.Choose(
            _realSize
                ? dpi
                : dpi * ScreenScalingPolicy.FitRatio(
                    Scroller.ViewportWidth,
                    Scroller.ViewportHeight,
                    bitmap.Width,
                    bitmap.Height),
            settled: !_quietTimer.IsEnabled);
        // Any policy other than NearestNeighbor or Fant maps to Linear.
        BitmapScalingMode mode = policy == ScreenScaling.NearestNeighbor
            ? BitmapScalingMode.NearestNeighbor
            : policy == ScreenScaling.Fant
                ? BitmapScalingMode.Fant
                : BitmapScalingMode.Linear;
        // This runs on every painted frame, so the mode is written only when it changes.
        if (RenderOptions.GetBitmapScalingMode(Picture) != mode)
            RenderOptions.SetBitmapScalingMode(Picture, mode);
    }

    // ---- the ends ---------------------------------------------------------

    public void ShowEnded(string textKey)
    {
        _ended = true;
        UpdateControl();
        RenderShare();
        _stats = null;
        StatsText.Text = "";
        MonitorButton.Visibility = SizeButton.Visibility = Visibility.Collapsed;
        Notice(textKey);
    }

    /// <summary>Closes without raising <see cref="StopRequested"/> (the caller already knows).</summary>
    public void CloseSilently()
    {
        _ended = true;
        Close();
    }

    /// <summary>
    /// The viewport is sent at once, not debounced, because the useful size jumps between the
    /// scroller size and 65535.
    /// </summary>
    private void Size_Click(object sender, RoutedEventArgs e)
    {
        _realSize = !_realSize;
        ApplySizeMode();
        Relabel();
        SendViewport();
    }

    /// <summary>
    /// Fit mode disables the scroll bars so that the viewport is exactly the visible area and the
    /// fit ratio matches it.
    /// </summary>
    private void ApplySizeMode()
    {
        Picture.Stretch = _realSize ? Stretch.None : Stretch.Uniform;
        Scroller.HorizontalScrollBarVisibility = Scroller.VerticalScrollBarVisibility =
            _realSize ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        UpdateScaling();
    }

    /// <summary>
    /// Cycles to the next monitor and wraps around: monitor 2 of 3 gives (2+1)%3 = 0. _geometry is
    /// left unchanged here.
    /// </summary>
    private void Monitor_Click(object sender, RoutedEventArgs e)
    {
        if (_ended || _geometry is not { Monitors: > 1 } g) return;
        var (w, h) = Useful();
        // The new geometry comes back through the viewer.
        _viewer.SetViewport((g.Monitor + 1) % g.Monitors, w, h,
            WindowState == WindowState.Minimized);
    }

    /// <summary>
    /// Restarting the timer on each call pushes the send back until 300 ms after the last size
    /// change.
    /// </summary>
    private void QueueViewport() { _viewportTimer.Stop(); _viewportTimer.Start(); }

    /// <summary>What this window can make use of, in physical pixels.</summary>
    private (int W, int H) Useful()
    {
        if (_realSize) return (65535, 65535);
        var dpi = VisualTreeHelper.GetDpi(this);
        return ((int)Math.Max(1, Scroller.ActualWidth * dpi.DpiScaleX),
                (int)Math.Max(1, Scroller.ActualHeight * dpi.DpiScaleY));
    }

    /// <summary>
    /// Before Loaded the scroller has no actual size, which is why the Loaded handler sends the
    /// first viewport. -1 goes where Monitor_Click passes a monitor index.
    /// </summary>
    private void SendViewport()
    {
        if (_ended || !IsLoaded) return;
        var (w, h) = Useful();
        _viewer.SetViewport(-1, w, h, WindowState == WindowState.Minimized);
    }

    /// <summary>
    /// Closing runs the Closed handler, which raises StopRequested unless the session has already
    /// ended.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Works at two levels. Engaged means the host allows control and the session is running, which
    /// shows the mode and keys buttons. Active also needs control to be wanted, the window to be
    /// active and not minimized, which enables input and the highlighted styling.
    /// </summary>
    private void UpdateControl()
    {
        bool engaged = _controlAllowed && !_ended;
        bool active = engaged && _wantControl && IsActive
            && WindowState != WindowState.Minimized;
        // On every path to inactive, pending moves, capture and the button count are dropped
        // together.
        if (!active)
        {
            // Never leave a button or a movement held down in the customer session.
            _moveTimer.Stop();
            if (Scroller.IsMouseCaptured) Scroller.ReleaseMouseCapture();
            _buttonsDown = 0;
        }
        _control.Active = active;
        _share.SetMode(engaged && _wantControl, active);
        UpdateModeTip();
        // Buttons appear when engaged but are enabled only while control is active.
        ModeButton.Visibility = KeysButton.Visibility = engaged
            ? Visibility.Visible : Visibility.Collapsed;
        KeysButton.IsEnabled = engaged && _wantControl && active;
        DevMgrButton.Visibility = engaged && _actionsAllowed ? Visibility.Visible : Visibility.Collapsed;
        DevMgrButton.IsEnabled = engaged && _actionsAllowed && _wantControl && active;
        RenderMaintenance();
        ModeButton.Style = (Style)FindResource(engaged && _wantControl && active
            ? "Btn.Primary" : "Btn.Ghost");
        ModeButton.Content = Text.T(_wantControl ? "t.screen.mode.control" : "t.screen.mode.view");
        Bar.BorderBrush = (Brush)FindResource(engaged && _wantControl && active
            ? "B.Neon" : "B.Line");
        // Only a live customer session invites input; otherwise the normal arrow cursor stays.
        Scroller.Cursor = engaged && _wantControl && active ? Cursors.Cross : null;
    }

    /// <summary>
    /// The tip explains file sharing whenever drops are possible at all, and otherwise the mode
    /// switch.
    /// </summary>
    private void UpdateModeTip() => ModeButton.ToolTip = Text.T(
        !_ended && _share.DropState != ShareDropState.Unavailable ? "t.screen.share.tip" : "t.screen.mode.tip");

    /// <summary>
    /// Redraws the share strip from the share view, which is empty once ended. The dismiss timer is
    /// restarted only for a new serial or when it is idle, so repeated Changed events for the same
    /// notice do not extend its 8 seconds.
    /// </summary>
    private void RenderShare()
    {
        ShareView view = _ended ? ShareView.None : _share.View;
        ShareStrip.Visibility = view.Kind == ShareViewKind.Hidden ? Visibility.Collapsed : Visibility.Visible;
        ShareText.Text = view.Text;
        ShareCancel.Visibility = view.CanCancel ? Visibility.Visible : Visibility.Collapsed;
        ShareReceive.Visibility = ShareDismiss.Visibility = view.Kind == ShareViewKind.WaitingApproval
            ? Visibility.Visible : Visibility.Collapsed;
        _shareFolder = view.Kind == ShareViewKind.Received ? view.Folder : null;
        ShareOpen.Visibility = _shareFolder is not null ? Visibility.Visible : Visibility.Collapsed;
        if (view.Kind == ShareViewKind.Received)
        {
            if (_noticeSerial != view.Serial || !_noticeTimer.IsEnabled)
            {
                _noticeSerial = view.Serial;
                _noticeTimer.Stop(); _noticeTimer.Start();
            }
        }
        else _noticeTimer.Stop();
    }
    /// <summary>
    /// Each share button gives focus back to the picture, so keys keep going to the customer.
    /// </summary>
    private void ShareCancel_Click(object sender, RoutedEventArgs e) { _share.Cancel(); Scroller.Focus(); }
    private void ShareReceive_Click(object sender, RoutedEventArgs e) { _share.Receive(); Scroller.Focus(); }
    private void ShareDismiss_Click(object sender, RoutedEventArgs e) { _share.Dismiss(); Scroller.Focus(); }
    /// <summary>
    /// The folder is checked again because it may have been removed since it was received.
    /// </summary>
    private void ShareOpen_Click(object sender, RoutedEventArgs e)
    { if (_shareFolder is not null && System.IO.Directory.Exists(_shareFolder)) TorvaLin.UI.Desktop.Open(_shareFolder); }

    /// <summary>
    /// Uses three states. Unavailable, which includes an ended session or a drag without files,
    /// hides the overlay and refuses the drop. Any other state that is not Ready shows a dimmed
    /// hint but still refuses. Ready offers Copy.
    /// </summary>
    private void Picture_DragOver(object sender, DragEventArgs e)
    {
        ShareDropState state = _ended || !e.Data.GetDataPresent(DataFormats.FileDrop) ? ShareDropState.Unavailable : _share.DropState;
        e.Effects = state == ShareDropState.Ready ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        if (state == ShareDropState.Unavailable) { DropBox.Visibility = Visibility.Collapsed; return; }
        DropText.Text = Text.T(state == ShareDropState.Ready ? "t.screen.drop.hint" : "t.screen.drop.off");
        DropBox.BorderBrush = DropText.Foreground = (Brush)FindResource(state == ShareDropState.Ready ? "B.Neon" : "B.TextDim");
        DropBox.Visibility = Visibility.Visible;
    }
    private void Picture_DragLeave(object sender, DragEventArgs e) => DropBox.Visibility = Visibility.Collapsed;
    /// <summary>
    /// The overlay is hidden first, so it also disappears when the drop is ignored.
    /// </summary>
    private void Picture_Drop(object sender, DragEventArgs e)
    {
        DropBox.Visibility = Visibility.Collapsed; e.Handled = true;
        if (_ended || e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        _share.Drop(paths);
    }

    /// <summary>
    /// Sends action 1 with the current tick, then returns focus to the picture so that keys reach
    /// the customer again.
    /// </summary>
    private void DevMgr_Click(object sender, RoutedEventArgs e)
    {
        _control.Action(1, Environment.TickCount64);
        Scroller.Focus();
    }

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        _wantControl = !_wantControl;
        UpdateControl();
        if (_wantControl) Scroller.Focus();      // otherwise the first key would do nothing at all
    }
    private void Maint_Click(object sender, RoutedEventArgs e)
    {
    }
    /// <summary>
    /// The maintenance button is always collapsed. The text appears only with control allowed, the
    /// session running and maintenance active, in amber when hidden from capture and red otherwise.
    /// </summary>
    private void RenderMaintenance()
    {
        MaintButton.Visibility = Visibility.Collapsed;
        bool maint = _controlAllowed && !_ended && _maintOn;
        MaintText.Visibility = maint ? Visibility.Visible : Visibility.Collapsed;
        if (!maint) return;
        bool hidden = _maint.HiddenFromCapture;
        MaintText.Text = Text.T(hidden ? "t.screen.maint.playing" : "t.screen.maint.visible");
        MaintText.Foreground = (Brush)FindResource(hidden ? "B.Amber" : "B.Red");
    }

    /// <summary>
    /// The modifiers held down here, as the host expects them.
    /// </summary>
    private static RemoteMods Mods()
    {
        ModifierKeys m = Keyboard.Modifiers;
        return (m.HasFlag(ModifierKeys.Alt) ? RemoteMods.Alt : 0)
             | (m.HasFlag(ModifierKeys.Control) ? RemoteMods.Ctrl : 0)
             | (m.HasFlag(ModifierKeys.Shift) ? RemoteMods.Shift : 0);
    }

    /// <summary>
    /// Where in the host a point in the scroller is, or <c>false</c> when it is not on
    /// the picture.
    /// </summary>
    private bool MapPointer(Point inScroller, out ushort x, out ushort y)
    {
        x = y = 0;
        if (Picture.Source is not BitmapSource bmp) return false;
        return ScreenInputMap.TryMap(
            inScroller.X, inScroller.Y,
            Scroller.ViewportWidth, Scroller.ViewportHeight,
            bmp.Width, bmp.Height,
            !_realSize,
            Scroller.HorizontalOffset, Scroller.VerticalOffset,
            ref x, ref y);
    }

    /// <summary>
    /// A move off the picture still goes out while a button is held, so a drag can continue past
    /// the edge, using the coordinates as TryMap leaves them.
    /// </summary>
    private void Picture_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_control.Active) return;
        if (!MapPointer(e.GetPosition(Scroller), out var x, out var y)
            && _buttonsDown == 0) return;
        _control.Move(x, y, Environment.TickCount64);
        // Starts the flush timer only when the session kept the move pending.
        if (_control.HasPendingMove && !_moveTimer.IsEnabled) _moveTimer.Start();
    }

    /// <summary>The nearest visual ancestor of type T, starting with the element itself.</summary>
    private static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null && d is not T) d = VisualTreeHelper.GetParent(d);
        return d as T;
    }

    /// <summary>
    /// Maps WPF buttons to the host's button numbers, 0 for any other button.
    /// </summary>
    private static byte ButtonOf(MouseButton b) => b switch
    {
        MouseButton.Left => 1,
        MouseButton.Right => 2,
        MouseButton.Middle => 3,
        MouseButton.XButton1 => 4,
        MouseButton.XButton2 => 5,
        _ => 0,
    };

    /// <summary>
    /// Presses on the scroll bars are left to scroll locally. Focus moves to the scroller so
    /// keyboard input follows, and capture keeps the matching release coming even outside the
    /// window.
    /// </summary>
    private void Picture_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_control.Active) return;
        // The scrollbars belong to this window, not to the person at the other end.
        if (e.OriginalSource is DependencyObject d && FindParent<ScrollBar>(d) != null) return;
        if (!MapPointer(e.GetPosition(Scroller), out var x, out var y)) return;
        Scroller.Focus();
        _buttonsDown++;
        Scroller.CaptureMouse();
        _control.Button(true, ButtonOf(e.ChangedButton), x, y, Mods());
        e.Handled = true;
    }

    /// <summary>
    /// A release with no counted press, such as one over a scroll bar, is not forwarded.
    /// </summary>
    private void Picture_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_control.Active || _buttonsDown == 0) return;
        // A button released outside still ends the hold, just at the last good spot.
        MapPointer(e.GetPosition(Scroller), out var x, out var y);
        _control.Button(false, ButtonOf(e.ChangedButton), x, y, Mods());
        // The count is clamped at zero, and capture is released only when the last held button
        // goes up.
        if (--_buttonsDown <= 0) { _buttonsDown = 0; Scroller.ReleaseMouseCapture(); }
        e.Handled = true;
    }

    /// <summary>
    /// The wheel is marked handled even off the picture, so the scroller never scrolls locally
    /// while control is active.
    /// </summary>
    private void Picture_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_control.Active) return;
        if (MapPointer(e.GetPosition(Scroller), out var x, out var y))
            _control.Wheel(false, e.Delta, x, y, Mods());
        e.Handled = true;
    }

    /// <summary>
    /// Sideways scrolling arrives only as a window message; WPF has no event for it.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_MOUSEHWHEEL && _control.Active && Scroller.IsMouseOver
            && MapPointer(Mouse.GetPosition(Scroller), out var x, out var y))
        {
            int delta = (short)((wParam.ToInt64() >> 16) & 0xFFFF);
            _control.Wheel(true, delta, x, y, Mods());
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Keys go to the customer only while control is active and the picture has the
    /// keyboard focus.
    /// </summary>
    private bool KeyboardToCustomer => _control.Active && Scroller.IsKeyboardFocusWithin;

    /// <summary>A key that travels as the text it types rather than as its key.</summary>
    private static bool IsPrintable(Key k) => k switch
    {
        >= Key.A and <= Key.Z or >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.NumPad9
            or Key.Space or (>= Key.OemSemicolon and <= Key.OemBackslash) or Key.OemClear
            or Key.Add or Key.Subtract or Key.Multiply or Key.Divide or Key.Decimal => true,
        _ => false,
    };

    /// <summary>Keys that Windows sends with the extended-key flag.</summary>
    private static bool IsExtended(Key k) => k switch
    {
        Key.RightCtrl or Key.RightAlt or Key.Insert or Key.Delete or Key.Home or Key.End
            or Key.Prior or Key.Next or Key.Left or Key.Right or Key.Up or Key.Down
            or Key.Snapshot or Key.LWin or Key.RWin or Key.Apps or Key.Divide or Key.NumLock => true,
        _ => false,
    };

    /// <summary>
    /// The key that was pressed, with Alt chords unwrapped from <see cref="Key.System"/>;
    /// <see cref="Key.None"/> for one that is not forwarded.
    /// </summary>
    private static Key RealKey(KeyEventArgs e)
    {
        var k = e.Key == Key.System ? e.SystemKey : e.Key;
        // IME and dead keys, the Windows keys and Alt+Tab stay local.
        if (k is Key.None or Key.ImeProcessed or Key.DeadCharProcessed or Key.LWin or Key.RWin)
            return Key.None;
        if (k == Key.Tab && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) return Key.None;
        return k;
    }

    /// <summary>
    /// Alt+F4 is left for this window. A key is marked handled when it was forwarded as a key or is
    /// not printable. A printable key that does not travel as a key stays unhandled, so WPF can
    /// raise TextInput and the character reaches the customer as text. MapVirtualKeyW with type 0
    /// turns the virtual key into its scan code.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!KeyboardToCustomer) return;
        var src = e.Key == Key.System ? e.SystemKey : e.Key;
        // Alt+F4 closes this window rather than one at the customer.
        if (src == Key.F4 && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            return;
        var key = RealKey(e);
        if (key == Key.None) return;
        ushort vk = unchecked((ushort)KeyInterop.VirtualKeyFromKey(key));
        var mods = Mods();
        bool printable = IsPrintable(key);
        _share.KeyDown(vk, unchecked((ushort)MapVirtualKeyW(vk, 0)),
            IsExtended(key), mods, printable);
        if (ScreenControlSession.TravelsAsKey(vk, mods, printable) || !printable)
            e.Handled = true;           // nothing local may act on a key we forwarded
    }

    /// <summary>
    /// Releases are always marked handled, because only the press decides whether a key went out as
    /// text.
    /// </summary>
    private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (!KeyboardToCustomer) return;
        var key = RealKey(e);
        if (key == Key.None) return;
        ushort vk = unchecked((ushort)KeyInterop.VirtualKeyFromKey(key));
        _share.KeyUp(vk, unchecked((ushort)MapVirtualKeyW(vk, 0)),
            IsExtended(key), Mods());
        e.Handled = true;
    }

    private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!KeyboardToCustomer) return;
        // Typing into this window is typing at the customer. The text that results — accent,
        // compose, dead key already resolved by the time WPF says so — travels as Unicode.
        _share.Text(e.Text);
        e.Handled = true;
    }

    /// <summary>
    /// Used only to get scan codes for forwarded keys.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint MapVirtualKeyW(uint uCode, uint uMapType);

    /// <summary>
    /// Offers key chords that the local desktop would otherwise keep for itself.
    /// </summary>
    private void Keys_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu
        {
            Style = (Style)FindResource("Menu"),
            PlacementTarget = KeysButton,
            Placement = PlacementMode.Bottom,
        };
        void Add(string key, (ushort Down, ushort Up, bool Extended)[] combo)
        {
            var item = new MenuItem { Header = Text.T(key) };
            item.Click += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            {
                Scroller.Focus();
                UpdateControl();
                _share.Combo(combo);
            }), DispatcherPriority.Input);
            menu.Items.Add(item);
        }
        Add("t.screen.keys.alttab", [(0x12, 56, false), (0x09, 15, false)]);
        Add("t.screen.keys.win", [(0x5B, 91, true)]);
        Add("t.screen.keys.taskmgr", [(0x11, 29, false), (0x10, 42, false), (0x1B, 1, false)]);
        Add("t.screen.keys.esc", [(0x1B, 1, false)]);
        menu.IsOpen = true;
    }
}
