/*
 * Supplies the WPF building blocks for a HUD-styled interface: embedded fonts, a signal bar meter,
 * a heading with an occasional colour-split glitch, a bar chart of recent values, a framed content
 * panel and attached properties for inputs and height-based hiding. HudWindow is the window base.
 * It derives content minimum sizes from its own size settings and clamps itself to the work area
 * of its monitor, first the primary one in OnInitialized and then the real one in
 * OnSourceInitialized. It also holds a close until the awaitable BeforeCloseAsync has finished.
 * Compact.HideBelow looks up the nearest HudPanel ancestor and hides its element whenever that
 * panel is shorter than the given height.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Interop;

namespace TorvaLin.UI.Controls;

/// <summary>
/// Both font families come from font files embedded in the assembly's Fonts folder through a pack
/// URI. The "./#Name" form picks a family by its name inside that folder.
/// </summary>
public static class Fonts {
    static readonly Uri Base = new("pack://application:,,,/TorvaLin.UI;component/Fonts/");
    public static readonly FontFamily Display = new(Base, "./#Rajdhani");
    public static readonly FontFamily Mono = new(Base, "./#Share Tech Mono");
}

/// <summary>4-bar RSSI meter: 4 vertical bars rising left→right, lit = signal quality.</summary>
public sealed class SignalBars : FrameworkElement {
    /// <summary>
    /// Number of lit bars, counted from the left. Values of 4 or more light every bar, and 0 or
    /// negative values light none.
    /// </summary>
    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(nameof(Level), typeof(int), typeof(SignalBars),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Brush for the lit bars, defaulting to LimeGreen. AffectsRender makes a change redraw the
    /// control.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(typeof(SignalBars),
        new FrameworkPropertyMetadata(Brushes.LimeGreen, FrameworkPropertyMetadataOptions.AffectsRender));
    public int Level { get => (int)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    /// <summary>
    /// Frozen so that one static brush can be shared by every instance and used in OnRender without
    /// being copied.
    /// </summary>
    static readonly Brush Off = Freeze(new SolidColorBrush(Color.FromArgb(0xFF, 0x22, 0x50, 0x3C)));

    static Brush Freeze(Brush b) { b.Freeze(); return b; }

    /// <summary>
    /// The desired size is fixed at 18×14 whatever space is offered. The bars are still drawn from
    /// ActualWidth and ActualHeight, so a stretched control draws larger bars.
    /// </summary>
    protected override Size MeasureOverride(Size available) => new(18, 14);

    protected override void OnRender(DrawingContext dc) {
        // Four bars share the width with three 2-unit gaps. At the desired width of 18, bw = (18 −
        // 6) / 4 = 3.
        double w = ActualWidth, h = ActualHeight, gap = 2, bw = (w - 3 * gap) / 4;
        for (int i = 0; i < 4; i++) {
            // Bar heights grow linearly from 35% to 100% of the height. At h = 14 they are about
            // 4.9, 7.9, 11.0 and 14.
            double bh = h * (0.35 + 0.65 * i / 3);
            // Each bar is anchored to the bottom edge at y = h − bh. Level = 2 lights bars 0 and 1
            // and draws the other two in the dim Off brush.
            dc.DrawRectangle(i < Level ? Foreground : Off, null,
                new Rect(i * (bw + gap), h - bh, bw, bh));
        }
    }
}

/// <summary>HUD heading: rare CRT glitch = RGB channel offset + jitter for a few frames.</summary>
public sealed class GlitchText : Grid {
    /// <summary>
    /// Each change to Text copies the new value into all three layers through Sync.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(GlitchText),
        new PropertyMetadata("", (d, _) => ((GlitchText)d).Sync()));
    /// <summary>
    /// FontSize and Foreground reuse the TextElement properties, and the constructor binds them
    /// onto the child TextBlocks.
    /// </summary>
    public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(typeof(GlitchText));
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(typeof(GlitchText));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    /// <summary>
    /// Three TextBlocks share the Grid's single cell, so they sit exactly on top of one another.
    /// The cyan and red copies only show during a glitch.
    /// </summary>
    readonly TextBlock _main = new(), _cyan = new(), _red = new();
    /// <summary>
    /// Each layer has its own transform, so a glitch can push the ghosts apart while the main text
    /// jitters on its own.
    /// </summary>
    readonly TranslateTransform _tc = new(), _tr = new(), _tm = new();
    readonly DispatcherTimer _timer = new();
    readonly Random _rnd = new();
    /// <summary>
    /// Ticks counted inside the current glitch. Schedule resets it to 0 while the control waits for
    /// the next glitch.
    /// </summary>
    int _frames;

    public GlitchText() {
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        // The order of Children.Add sets the z-order: cyan at the bottom, then red, with the main
        // text drawn on top.
        foreach (var (tb, t) in new[] { (_cyan, _tc), (_red, _tr), (_main, _tm) }) {
            tb.FontFamily = Fonts.Display; tb.FontWeight = FontWeights.Bold;
            tb.RenderTransform = t;
            Children.Add(tb);
        }
        _cyan.Foreground = new SolidColorBrush(Color.FromArgb(200, 0, 229, 255));
        _red.Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 42, 85));
        // The ghost layers stay invisible between glitches.
        _cyan.Opacity = _red.Opacity = 0;
        // The bindings use Source = this, so later changes to this control's Foreground and
        // FontSize reach the child TextBlocks.
        _main.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = this });
        foreach (var tb in new[] { _main, _cyan, _red })
            tb.SetBinding(TextBlock.FontSizeProperty, new System.Windows.Data.Binding("FontSize") { Source = this });
        _timer.Tick += Tick;
        // Loading starts the random wait and unloading stops the timer, so no ticks run while the
        // control is out of the tree. Loading again schedules a fresh wait.
        Loaded += (_, _) => Schedule();
        Unloaded += (_, _) => _timer.Stop();
    }

    void Sync() => _cyan.Text = _red.Text = _main.Text = Text;

    void Schedule() {
        _frames = 0;
        // Random.Next excludes its upper bound, so the idle time is 2500 to 5999 ms.
        _timer.Interval = TimeSpan.FromMilliseconds(_rnd.Next(2500, 6000));
        _timer.Start();
    }

    /// <summary>
    /// The first tick after the idle wait switches the timer to 45 ms frames. Ticks 1 to 5 each
    /// draw a glitch frame, and tick 6 resets everything, so a glitch lasts about 5 × 45 = 225 ms.
    /// </summary>
    void Tick(object? s, EventArgs e) {
        if (_frames == 0) _timer.Interval = TimeSpan.FromMilliseconds(45);   // frame cadence
        _frames++;
        if (_frames <= 5) {
            // o is 2, 3 or 4 units. Cyan moves left and red moves right by the same amount, and
            // the main text jitters by −1, 0 or +1.
            double o = _rnd.Next(2, 5);
            _tc.X = -o; _tr.X = o;
            _tm.X = _rnd.Next(-1, 2);
            _cyan.Opacity = _red.Opacity = 0.85;
        } else {
            _tc.X = _tr.X = _tm.X = 0;
            _cyan.Opacity = _red.Opacity = 0;
            // Schedule sets _frames back to 0 and picks a new random idle interval, so the next
            // tick is treated as the start of a new glitch.
            Schedule();
        }
    }
}

public class HudWindow : Window {
    public static readonly DependencyProperty RoleProperty = DependencyProperty.Register(nameof(Role), typeof(string), typeof(HudWindow), new PropertyMetadata(""));
    public static readonly DependencyProperty TitleBarContentProperty =
        DependencyProperty.Register(nameof(TitleBarContent), typeof(object), typeof(HudWindow));
    public static readonly DependencyProperty ShowRainProperty =
        DependencyProperty.Register(nameof(ShowRain), typeof(bool), typeof(HudWindow), new PropertyMetadata(true));
    public static readonly DependencyProperty FitHeightProperty = DependencyProperty.Register(nameof(FitHeight), typeof(bool), typeof(HudWindow), new PropertyMetadata(false));
    public bool FitHeight { get => (bool)GetValue(FitHeightProperty); set => SetValue(FitHeightProperty, value); }
    /// <summary>
    /// These are derived in OnInitialized and have private setters, so callers can read them but
    /// cannot set them.
    /// </summary>
    public static readonly DependencyProperty ContentMinWidthProperty = DependencyProperty.Register(nameof(ContentMinWidth), typeof(double), typeof(HudWindow), new PropertyMetadata(0.0));
    public static readonly DependencyProperty ContentMinHeightProperty = DependencyProperty.Register(nameof(ContentMinHeight), typeof(double), typeof(HudWindow), new PropertyMetadata(0.0));
    public double ContentMinWidth { get => (double)GetValue(ContentMinWidthProperty); private set => SetValue(ContentMinWidthProperty, value); }
    public double ContentMinHeight { get => (double)GetValue(ContentMinHeightProperty); private set => SetValue(ContentMinHeightProperty, value); }
    public string Role { get => (string)GetValue(RoleProperty); set => SetValue(RoleProperty, value); }
    public object? TitleBarContent { get => GetValue(TitleBarContentProperty); set => SetValue(TitleBarContentProperty, value); }
    public bool ShowRain { get => (bool)GetValue(ShowRainProperty); set => SetValue(ShowRainProperty, value); }

    public HudWindow() {
        // The style is looked up by the HudWindow type key, so derived window classes pick up this
        // style and not a default keyed to their own type.
        SetResourceReference(StyleProperty, typeof(HudWindow));
        // Close, minimize and a maximize/restore toggle are bound to the standard system commands.
        CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (_, _) => Close()));
        CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, (_, _) => WindowState = WindowState.Minimized));
        CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, (_, _) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized));
    }

    /// <summary>
    /// Units taken off the window size for the title bar (44) and the frame (2) when content
    /// minimums are derived.
    /// </summary>
    const double TitleBar = 44, Frame = 2;
    /// <summary>
    /// Flag passed to MonitorFromWindow so that it falls back to the nearest monitor.
    /// </summary>
    const uint MonitorDefaultToNearest = 2;

    /// <summary>
    /// Runs after the XAML property values are set but before a window handle exists, so only the
    /// primary work area from SystemParameters can be used here.
    /// </summary>
    protected override void OnInitialized(EventArgs e) {
        base.OnInitialized(e);
        // client min ≥ children min — otherwise layout larger than client -> blank footer/buttons
        double minW = ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip
            ? MinWidth : (double.IsNaN(Width) ? 0 : Width);
        // The height minimum applies only when FitHeight is set and Height is explicit, and then
        // it is the larger of MinHeight and Height; otherwise it is 0. The width minimum above is
        // MinWidth for resizable windows, and otherwise the fixed Width, or 0 when Width is unset.
        double minH = FitHeight && !double.IsNaN(Height) ? Math.Max(MinHeight, Height) : 0;
        // With minW = 600 and a padding of 10 on every side, ContentMinWidth = 600 − 2 − 20 = 578.
        // With minH = 500, ContentMinHeight = 500 − 44 − 2 − 20 = 434. A minimum of 0 stays 0.
        ContentMinWidth = minW > 0 ? minW - Frame - Padding.Left - Padding.Right : 0;
        ContentMinHeight = minH > 0 ? minH - TitleBar - Frame - Padding.Top - Padding.Bottom : 0;

        var wa = SystemParameters.WorkArea;
        // The caps leave an 8-unit margin on each side but never go below 480×420. A 1366×728 work
        // area gives caps of 1350×712.
        double maxW = Math.Max(480, wa.Width - 16), maxH = Math.Max(420, wa.Height - 16);
        // Minimum sizes are lowered to the caps so that they can never force the window past them.
        // Only explicit sizes are clamped; NaN (auto) is left alone.
        MinHeight = Math.Min(MinHeight, maxH);
        MinWidth = Math.Min(MinWidth, maxW);
        if (!double.IsNaN(Height) && Height > maxH) Height = maxH;
        if (!double.IsNaN(Width) && Width > maxW) Width = maxW;
    }

    // Fit the window into the work area of its monitor and keep it inside the edges.
    protected override void OnSourceInitialized(EventArgs e) {
        base.OnSourceInitialized(e);
        // The handle exists at this point, so the work area of the window's own monitor can be
        // asked for. The primary work area is the fallback.
        if (!TryGetMonitorWorkArea(out var wa)) wa = SystemParameters.WorkArea;
        if (wa.Width <= 0 || wa.Height <= 0) return;
        // The same caps are applied again because this monitor can be smaller than the primary
        // one.
        double maxW = Math.Max(480, wa.Width - 16), maxH = Math.Max(420, wa.Height - 16);
        MinHeight = Math.Min(MinHeight, maxH);
        MinWidth = Math.Min(MinWidth, maxW);
        // An auto-sized window uses ActualWidth and ActualHeight, which can still be 0 here. In
        // that case the placement below is skipped.
        double w = double.IsNaN(Width) ? ActualWidth : Width;
        double h = double.IsNaN(Height) ? ActualHeight : Height;
        if (w > maxW) Width = w = maxW;
        if (h > maxH) Height = h = maxH;
        if (w <= 0 || h <= 0) return;
        // Centering is done again against the chosen monitor. Math.Max keeps at least 8 units from
        // the left and top edges, so on a 1920-wide area an 800-wide window gets Left = wa.Left +
        // 560.
        if (WindowStartupLocation == WindowStartupLocation.CenterScreen) {
            Left = wa.Left + Math.Max(8, (wa.Width - w) / 2);
            Top = wa.Top + Math.Max(8, (wa.Height - h) / 2);
        } else {
            // Other windows are nudged inside an 8-unit margin. The left and top margins win when
            // the window cannot fit between both edges.
            if (Left < wa.Left + 8) Left = wa.Left + 8;
            if (Left + w > wa.Right - 8) Left = Math.Max(wa.Left + 8, wa.Right - w - 8);
            if (Top < wa.Top + 8) Top = wa.Top + 8;
            if (Top + h > wa.Bottom - 8) Top = Math.Max(wa.Top + 8, wa.Bottom - h - 8);
        }
    }

    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfoW(nint hMonitor, ref MonitorInfo lpmi);
    /// <summary>
    /// Sequential layout of the Win32 MONITORINFO struct. cbSize must be filled in before
    /// GetMonitorInfoW is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct MonitorInfo { public int cbSize; public NativeRect rcMonitor; public NativeRect rcWork; public uint dwFlags; }
    [StructLayout(LayoutKind.Sequential)] struct NativeRect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Returns false when not on Windows, when there is no handle or monitor, or when the monitor
    /// query fails. TransformFromDevice turns the work area from device pixels into
    /// device-independent units: at 125% scaling, 1920 px wide becomes 1536.
    /// </summary>
    bool TryGetMonitorWorkArea(out Rect workArea) {
        workArea = default;
        if (!OperatingSystem.IsWindows()) return false;
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == nint.Zero) return false;
        var mon = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
        if (mon == nint.Zero) return false;
        var mi = new MonitorInfo { cbSize = Marshal.SizeOf<MonitorInfo>() };
        if (!GetMonitorInfoW(mon, ref mi)) return false;
        var src = PresentationSource.FromVisual(this)?.CompositionTarget;
        if (src != null) {
            var m = src.TransformFromDevice;
            var tl = m.Transform(new Point(mi.rcWork.Left, mi.rcWork.Top));
            var br = m.Transform(new Point(mi.rcWork.Right, mi.rcWork.Bottom));
            workArea = new Rect(tl, br);
            return true;
        }
        // Without a composition target the work area is taken in raw pixels, with no scaling
        // applied.
        workArea = new Rect(mi.rcWork.Left, mi.rcWork.Top,
            mi.rcWork.Right - mi.rcWork.Left, mi.rcWork.Bottom - mi.rcWork.Top);
        return true;
    }

    /// <summary>Short window: row collapses to 0 height and the panel is hidden; at normal heights height and MinHeight are restored.</summary>
    protected void CollapseWhenShort(RowDefinition row, UIElement panel, double minWindowHeight) {
        // The row's original Height and MinHeight are captured at call time so that Apply can
        // restore them.
        var normal = row.Height; var minH = row.MinHeight;
        void Apply() {
            // ActualHeight is 0 before layout, so the explicit Height is used instead. A NaN
            // Height fails h > 0 and leaves the row at its normal size.
            double h = this.ActualHeight > 0 ? this.ActualHeight : this.Height;
            // With minWindowHeight = 500, a window 420 tall hides the panel and shrinks the row to
            // 0 px.
            bool shrunk = h > 0 && h < minWindowHeight;
            panel.Visibility = shrunk ? Visibility.Collapsed : Visibility.Visible;
            row.MinHeight = shrunk ? 0 : minH;
            row.Height = shrunk ? new GridLength(0, GridUnitType.Pixel) : normal;
        }
        // Apply runs now, on Loaded and on every size change. The handlers are never removed.
        SizeChanged += (_, _) => Apply();
        Loaded += (_, _) => Apply();
        Apply();
    }

    /// <summary>Work to finish before the window closes; awaited before close.</summary>
    protected virtual Task BeforeCloseAsync() => Task.CompletedTask;

    /// <summary>
    /// _closeReady lets the second Close, made by CloseNow, go through. _closeRunning stops a
    /// second wait from starting.
    /// </summary>
    bool _closeReady, _closeRunning;

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
        base.OnClosing(e);
        // base.OnClosing raises the Closing event first, and a cancellation made by a handler
        // there is respected.
        if (_closeReady || e.Cancel) return;
        e.Cancel = true;                                // don't close immediately — BeforeCloseAsync is awaited first
        // Further close requests made during the wait are cancelled and otherwise ignored.
        if (_closeRunning) return;
        _closeRunning = true;
        IsEnabled = false;                              // don't allow clicking again during wait
        // Runs without being awaited; the window closes only when FinishCloseAsync calls CloseNow.
        _ = FinishCloseAsync();
    }

    async Task FinishCloseAsync() {
        // A failure in BeforeCloseAsync is passed to CrashLog.Write so that the close still goes
        // ahead.
        try { await BeforeCloseAsync(); }
        catch (Exception ex) { CrashLog.Write(ex); }     // window must still close
        // The final close is queued at Background priority, so it runs after the dispatcher's
        // higher-priority pending work.
        await Dispatcher.InvokeAsync(CloseNow, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Skips BeforeCloseAsync entirely, so derived windows can call it to close at once.
    /// </summary>
    protected void CloseNow() {
        _closeReady = true;
        Close();
    }
}

/// <summary>Spark bars: draw recent values left→right along bottom; newer bars brighter.</summary>
public sealed class Sparkline : FrameworkElement {
    /// <summary>
    /// AffectsRender reacts only when a new array is assigned. Changing elements of the current
    /// array does not redraw the control.
    /// </summary>
    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(nameof(Values), typeof(double[]), typeof(Sparkline),
        new FrameworkPropertyMetadata(Array.Empty<double>(), FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(typeof(Sparkline),
        new FrameworkPropertyMetadata(Brushes.LimeGreen, FrameworkPropertyMetadataOptions.AffectsRender));

    public double[]? Values { get => (double[]?)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    /// <summary>
    /// Slots and MinScale are plain properties, so changing them does not trigger a redraw.
    /// </summary>
    public int Slots { get; set; } = 40;
    public double MinScale { get; set; } = 65536;   // bytes/slot — lower bound of the scale so small values don't fill the height

    protected override void OnRender(DrawingContext dc) {
        double w = ActualWidth, h = ActualHeight;
        // Nothing is drawn when the control is under 20 wide or 2 tall. Foreground is cloned so
        // that changing the opacity does not alter the shared brush.
        if (w < 20 || h <= 2) return;
        var bl = Foreground.Clone(); bl.Opacity = 0.25;
        dc.DrawRectangle(bl, null, new Rect(0, h - 1, w, 1));

        var vs = Values ?? Array.Empty<double>();
        if (vs.Length == 0) return;
        // The scale uses the largest value in the whole array, including values outside the
        // visible slots. With MinScale = 65536, a value of 32768 fills half the usable height.
        double scale = Math.Max(MinScale, vs.Max());
        // Each slot leaves a 2-unit gap, and bars are at least 1 unit wide.
        double slw = w / Slots;
        double bw = Math.Max(1, slw - 2);
        // Only the newest n values are drawn.
        int n = Math.Min(vs.Length, Slots);
        for (int i = 0; i < n; i++) {
            // Values are right-aligned, with the newest at the right edge. With 50 values and 40
            // slots, n = 40 and i = 0 reads vs[10].
            double v = vs[vs.Length - n + i];
            // Zero and negative values leave their slot empty but still take up its position.
            if (v <= 0) continue;
            // Bars are at least 2 units tall. The height minus 2 keeps them above the baseline: at
            // h = 30, a value equal to the scale gives bh = 28.
            double bh = Math.Max(2, v / scale * (h - 2));
            var br = Foreground.Clone();
            // Opacity rises from 0.35 + 0.65/n on the oldest bar to 1.0 on the newest.
            br.Opacity = 0.35 + 0.65 * (i + 1) / n;   // right side newer brighter
            // Slot i starts at w − (n − i) × slw and is inset by 1. With w = 200 and 40 slots, slw
            // = 5 and bw = 3, and the newest bar starts at x = 196.
            dc.DrawRectangle(br, null, new Rect(w - (n - i) * slw + 1, h - 1 - bh, bw, bh));
        }
    }
}

/// <summary>Responsive shrink: the element is hidden while its enclosing HudPanel is shorter than the given height. `<Grid Compact.HideBelow="320">`.</summary>
public static class Compact {
    public static readonly DependencyProperty HideBelowProperty =
        DependencyProperty.RegisterAttached("HideBelow", typeof(double), typeof(Compact), new PropertyMetadata(0.0, (d, _) => {
            // The property only hooks Loaded on elements that are not loaded yet. Setting it on an
            // element that is already loaded does nothing here.
            if (d is FrameworkElement e && !e.IsLoaded) e.Loaded += Attach;
        }));

    public static double GetHideBelow(DependencyObject d) => (double)d.GetValue(HideBelowProperty);
    public static void SetHideBelow(DependencyObject d, double value) => d.SetValue(HideBelowProperty, value);

    /// <summary>
    /// Attach removes itself from Loaded, then walks up the visual tree to the nearest HudPanel.
    /// Without such an ancestor nothing happens.
    /// </summary>
    static void Attach(object sender, RoutedEventArgs e) {
        var el = (FrameworkElement)sender;
        el.Loaded -= Attach;
        DependencyObject? p = el;
        while (p != null && p is not HudPanel) p = VisualTreeHelper.GetParent(p);
        if (p is not HudPanel panel) return;
        void Apply() {
            // SetCurrentValue hides the element without replacing its local value or binding. Once
            // the panel is tall enough, an existing binding is refreshed, or else the local value
            // is cleared. A panel height of 0, before layout, is ignored.
            if (panel.ActualHeight > 0 && panel.ActualHeight < GetHideBelow(el)) el.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            else if (BindingOperations.GetBindingExpressionBase(el, UIElement.VisibilityProperty) is { } b) b.UpdateTarget();
            else el.ClearValue(UIElement.VisibilityProperty);
        }
        // Each size change of the panel runs Apply again. The handler keeps a reference to the
        // element and is never removed.
        panel.SizeChanged += (_, _) => Apply();
        Apply();
    }
}

/// <summary>Panel with neon-green frame and header (accent can be overridden).</summary>
public class HudPanel : ContentControl {
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(string), typeof(HudPanel));
    public static readonly DependencyProperty HeaderRightProperty = DependencyProperty.Register(nameof(HeaderRight), typeof(object), typeof(HudPanel));
    public static readonly DependencyProperty AccentProperty = DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(HudPanel));
    /// <summary>
    /// The header gets 14 units of bottom spacing by default.
    /// </summary>
    public static readonly DependencyProperty HeaderSpacingProperty =
        DependencyProperty.Register(nameof(HeaderSpacing), typeof(Thickness), typeof(HudPanel), new PropertyMetadata(new Thickness(0, 0, 0, 14)));
    public string Header { get => (string)GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public object? HeaderRight { get => GetValue(HeaderRightProperty); set => SetValue(HeaderRightProperty, value); }
    public Brush? Accent { get => (Brush?)GetValue(AccentProperty); set => SetValue(AccentProperty, value); }
    public Thickness HeaderSpacing { get => (Thickness)GetValue(HeaderSpacingProperty); set => SetValue(HeaderSpacingProperty, value); }

    /// <summary>
    /// The style is found by the HudPanel type key, so derived panel classes share it.
    /// </summary>
    public HudPanel() => SetResourceReference(StyleProperty, typeof(HudPanel)); // estilo en generic.xaml
}

/// <summary>
/// Attached string properties that default to "". This class only stores them and attaches no
/// behaviour to them.
/// </summary>
public static class Input {
    public static readonly DependencyProperty PrefixProperty = DependencyProperty.RegisterAttached("Prefix", typeof(string), typeof(Input), new PropertyMetadata(""));
    public static string GetPrefix(DependencyObject o) => (string)o.GetValue(PrefixProperty);
    public static void SetPrefix(DependencyObject o, string v) => o.SetValue(PrefixProperty, v);

    public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(Input), new PropertyMetadata(""));
    public static string GetPlaceholder(DependencyObject o) => (string)o.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject o, string v) => o.SetValue(PlaceholderProperty, v);

}
