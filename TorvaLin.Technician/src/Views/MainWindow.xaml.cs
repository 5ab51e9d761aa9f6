using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using TorvaLin.Agent;
using TorvaLin.Agent.Technician;
using TorvaLin.Shared;
using TorvaLin.Technician.Services;
using TorvaLin.Technician.ViewModels;
using TorvaLin.UI;
using TorvaLin.UI.Controls;

namespace TorvaLin.Technician.Views;

/// <summary>
/// The technician's panel. Everything it shows comes from <see cref="TechnicianViewModel"/>; this
/// wires the view model's events to the window and holds the fixed labels and the menus.
/// </summary>
public partial class MainWindow : HudWindow
{
    private readonly TechnicianViewModel _vm;
    private readonly SessionCache _session;
    private Task? _shutdown;
    private string? _restartExe;
    private IReadOnlyList<NewsRelease> _news = [];
    private bool _newsShown;

    public MainWindow(SessionCache session, Hwid hwid)
    {
        InitializeComponent();
        _session = session;
        _vm = new TechnicianViewModel(session, hwid);
        DataContext = _vm;

        _vm.AttentionRequested += () => Desktop.BringToFront(this);
        _vm.ChatAttention += () =>
        {
            // Only a taskbar flash: a chat line must not pull the window over what they are doing.
            if (!IsActive) FlashWindow(new WindowInteropHelper(this).Handle, true);
        };
        _vm.AccountLost += (code, message) =>
        {
            // Once closing (shutdown started) a late repeat must not open a second login window.
            if (_shutdown is not null) return;
            // The login window is shown first, so the app keeps a window when this one closes.
            ((App)Application.Current).ShowLogin(code, message, SavedLogin);
            Close();
        };
        _vm.RestartRequested += OnRestartRequested;
        _vm.FocusConsoleRequested += () =>
            // The console tab may only now be turning visible, so focus waits for the layout.
            Dispatcher.InvokeAsync(() => ConsoleBox.Focus(), DispatcherPriority.Input);
        _vm.ExpandStateChanged += ApplyExpand;
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(TechnicianViewModel.BlockArmed) or null) LabelBlock();
            // The panel turns idle only after the relay's welcome: the loaded news waits for that.
            ShowNews();
        };
        _vm.Chat.Lines.CollectionChanged += (_, _) =>
            Dispatcher.InvokeAsync(ChatScroll.ScrollToEnd, DispatcherPriority.Background);
        ConsoleView.InputFocusRequested += () => ConsoleBox.Focus();

        Loaded += async (_, _) =>
        {
            _vm.Start();
            await ShowNewsAsync();
        };
        Text.Changed += OnLanguage;
        Closed += (_, _) => Text.Changed -= OnLanguage;
        Labels();
        ApplyExpand();
    }

    // The login saved with the session ("" when Remember was off) prefills the login window.
    private string? SavedLogin => string.IsNullOrEmpty(_session.Login) ? null : _session.Login;

    /// <summary>The connection and the devices are let go before the window goes; a restart into
    /// an update starts the new exe only once that is done.</summary>
    protected override async Task BeforeCloseAsync()
    {
        await (_shutdown ??= _vm.ShutdownAsync());
        if (_restartExe is { } exe)
        {
            var app = (App)Application.Current;
            app.StartUpdated(exe);
            app.Shutdown();
        }
    }

    /// <summary>The downloaded update is put in place now; the window then closes and the new
    /// version starts. If it cannot be put in place the view model is told, to try again later.</summary>
    private void OnRestartRequested()
    {
        if (_shutdown is not null) return;
        var exe = SelfUpdate.ExePath;
        if (exe is null || !SelfUpdate.ApplyPending(exe))
        {
            _vm.UpdateFailed();
            return;
        }
        _restartExe = exe;
        Close();
    }

    private void SignOut()
    {
        _shutdown ??= _vm.SignOutAsync();
        // The token goes; the login stays only if it was saved (Remember).
        Storage.ForgetToken(keepLogin: true);
        ((App)Application.Current).ShowLogin(null, Text.T("t.account.signedout"), SavedLogin);
        Close();
    }

    /// <summary>The expanded terminal takes the whole work area; otherwise it sits below the panel.</summary>
    private void ApplyExpand()
    {
        var expanded = _vm.IsConsoleExpanded;
        ModePanels.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        PanelRow.Height = expanded ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        TerminalRow.Height = expanded ? new GridLength(1, GridUnitType.Star) : new GridLength(260);
    }

    private void OnLanguage() => Desktop.Ui(Labels);

    /// <summary>The fixed texts of the window, in the current language.</summary>
    private void Labels()
    {
        Title = Text.T("t.title");
        Role = Text.T("t.role");
        UpdateText.Text = Text.T("t.update.ready");
        MenuButton.ToolTip = Text.T("t.account.tip");
        UserLabel.Text = Text.T("t.user");
        CopyUserButton.ToolTip = Text.T("t.user.copy");
        UserShare.Text = Text.T("t.user.share");
        LicenseLabel.Text = Text.T("t.license");
        RenewButton.Content = Text.T("t.renew.link");
        RenewButton.ToolTip = RenewTip.Text = Text.T("t.renew.tip");
        StateLabel.Text = Text.T("t.state");
        AcceptingCheck.Content = Text.T("t.accepting");
        AutoAcceptCheck.Content = Text.T("t.autoaccept");
        InstallDriverButton.Content = Text.T("t.motor.install");
        ReconnectButton.Content = Text.T("t.reconnect");

        WaitingTitle.Text = Text.T("t.waiting");
        WaitingText.Text = Text.T("t.waiting.text");
        LastPanel.Header = Text.T("t.last");

        RequestPanel.Header = Text.T("t.request");
        RequestClientLabel.Text = Text.T("t.request.client") + "  ";
        RequestNoteLabel.Text = Text.T("t.request.note") + "  ";
        RequestAnswerLabel.Text = Text.T("t.request.answer") + "  ";
        AcceptButton.Content = BannerAccept.Content = Text.T("t.accept");
        RejectButton.Content = BannerReject.Content = Text.T("t.reject");
        BlockButton.ToolTip = BannerBlock.ToolTip = Text.T("t.block.tip");
        LabelBlock();

        TabStrip.ToolTip = Text.T("t.tabs.tip");
        AnotherLabel.Text = Text.T("t.request.another") + "  ";
        ClientPanel.Header = Text.T("t.active");
        ClientIdLabel.Text = Text.T("t.request.client") + "  ";
        DisconnectButton.Content = Text.T("t.end");
        DisconnectButton.ToolTip = Text.T("t.end.text");
        UsbMeterLabel.Text = Text.T("meter.usb");
        DevicesPanel.Header = Text.T("t.devices");
        WatchButton.ToolTip = Text.T("t.watch.tip");
        GuideButton.ToolTip = Text.T("t.guide.tip");
        Input.SetPlaceholder(ChatBox, Text.T("t.chat.placeholder"));
        ChatEmpty.Text = Text.T("t.chat.empty");

        LogTabButton.Content = Text.T("t.con.tab.log");
        ConsoleTabButton.Content = Text.T("t.con.tab.console");
        ConsoleTabButton.ToolTip = Text.T("t.con.open.tip");
        ExpandButton.ToolTip = Text.T("t.con.expand.tip");
        UnmountButton.Content = Text.T("t.unmount");
        GoDevicesButton.Content = Text.T("t.con.godevices");
        NoMountText.Text = Text.T("t.con.nomount");
        RunButton.Content = Text.T("t.con.run");
        StopButton.Content = Text.T("t.con.stop");
        CopyConsoleButton.Content = Text.T("t.con.copy");
        CopyConsoleButton.ToolTip = Text.T("t.con.copy.tip");
        ClearConsoleButton.Content = Text.T("t.con.clear");
        ClearConsoleButton.ToolTip = Text.T("t.con.clear.tip");

        NewsTitle.Text = Text.T("n.title");
        NewsHint.Text = Text.T("n.hint");
        NewsNeverButton.Content = Text.T("n.never");
        NewsNeverButton.ToolTip = Text.T("n.never.tip");
        NewsCloseButton.ToolTip = Text.T("n.close.tip");
        if (_news.Count > 0) RenderNews();

        MotorFooterLabel.Text = Text.T("common.motor.footer") + " ";
        NodeFooterLabel.Text = Text.T("t.footer.node") + " ";
        SignalLabel.Text = Text.T("meter.signal");
        VersionText.Text = "v" + BuildInfo.Version;
    }

    // Blocking takes two clicks: the second click's text is shown while the first one is armed.
    private void LabelBlock()
        => BlockButton.Content = BannerBlock.Content = Text.T(_vm.BlockArmed ? "t.block.confirm" : "t.block");

    private ContextMenu NewMenu(UIElement target) => new()
    {
        Style = (Style)FindResource("Menu"),
        PlacementTarget = target,
        Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
    };

    private static MenuItem Item(string header, Action click)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => click();
        return item;
    }

    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        var menu = NewMenu(MenuButton);
        menu.Items.Add(new MenuItem { Header = Text.T("t.menu.account"), Command = _vm.OpenAccountCommand });
        menu.Items.Add(Item(Text.T(_vm.SoundOn ? "t.menu.mute" : "t.menu.unmute"), () => _vm.SoundOn = !_vm.SoundOn));
        menu.Items.Add(Item(_vm.LangMenuText, _vm.ToggleLanguage));
        menu.Items.Add(Item(Text.T("t.menu.logs"), () => Desktop.Open(Diag.Dir)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Text.T("t.menu.signout"), SignOut));
        menu.IsOpen = true;
    }

    /// <summary>The brands whose service modes mount by themselves, each with a check.</summary>
    private void Watch_Click(object sender, RoutedEventArgs e)
    {
        var menu = NewMenu(WatchButton);
        menu.Items.Add(new MenuItem { Header = Text.T("t.watch.menu"), IsEnabled = false });
        foreach (var brand in WatchBrand.All)
        {
            var item = Item($"{brand.Name}  ·  {brand.Modes}", () => _vm.ToggleWatch(brand));
            item.IsCheckable = true;
            item.IsChecked = _vm.IsWatched(brand);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>The guides that can be shown to the customer of the selected tab.</summary>
    private void Guide_Click(object sender, RoutedEventArgs e)
    {
        var menu = NewMenu(GuideButton);
        menu.Items.Add(new MenuItem { Header = Text.T("t.guide.menu"), IsEnabled = false });
        foreach (var guide in _vm.GuideOptions)
            menu.Items.Add(Item(guide.Title, () => _vm.SendGuide(guide)));
        menu.IsOpen = true;
    }

    private void Prompt_Click(object sender, RoutedEventArgs e)
    {
        _vm.ToggleConsoleTool();
        ConsoleBox.Focus();
    }

    /// <summary>Enter runs the command; Up and Down walk the command history.</summary>
    private void ConsoleBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                if (_vm.RunConsoleCommand.CanExecute(null)) _vm.RunConsoleCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Up or Key.Down when _vm.BrowseConsoleHistory(e.Key == Key.Up ? -1 : 1):
                ConsoleBox.CaretIndex = ConsoleBox.Text.Length;
                e.Handled = true;
                break;
        }
    }

    // ---- what is new in this version --------------------------------------------------------

    private async Task ShowNewsAsync()
    {
        var releases = await NewsFeed.LoadAsync(NewsAudience.Technician);
        _news = News.Pending(NewsAudience.Technician, BuildInfo.Version, _vm.NewsSeen, releases);
        ShowNews();
    }

    /// <summary>Shows the loaded news once, as soon as the panel can take it.</summary>
    private void ShowNews()
    {
        // Never over a request, a session or a pending restart.
        if (_newsShown || _news.Count == 0 || !_vm.CanShowNews) return;
        _newsShown = true;
        RenderNews();
        NewsBox.Visibility = Visibility.Visible;
    }

    private void RenderNews()
    {
        var lang = Text.Current;
        NewsList.Children.Clear();
        foreach (var release in _news)
        {
            var date = release.Date is { } d ? "  ·  " + d.ToString(Text.T("n.datefmt"), Text.Culture(lang)) : "";
            NewsList.Children.Add(new TextBlock
            {
                Text = Text.T("n.release", "version", release.Version) + date,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 8, 0, 4),
            });
            foreach (var item in release.For(NewsAudience.Technician))
            {
                NewsList.Children.Add(new TextBlock
                {
                    Text = Text.T(item.KindKey) + "  ·  " + item.Title(lang),
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                });
                NewsList.Children.Add(new TextBlock
                {
                    Text = item.Detail(lang),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6),
                });
            }
        }
    }

    private void NewsClose_Click(object sender, RoutedEventArgs e) => NewsBox.Visibility = Visibility.Collapsed;

    private void NewsNever_Click(object sender, RoutedEventArgs e)
    {
        if (News.SeenAfter(_news, _vm.NewsSeen) is { } seen) _vm.MarkNewsSeen(seen);
        NewsBox.Visibility = Visibility.Collapsed;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindow(nint hWnd, bool bInvert);
}
