/*
 * Binds the technician's panel to a TechnicianClient: each client event is passed through
 * Desktop.Ui, and bursts of Changed notifications are merged into a single queued Refresh. Refresh
 * is the central reconcile step. It reads the link state, sessions and pending request, derives
 * the panel Mode, then syncs the tabs, screen windows, device rows and console target, and starts
 * or applies updates. A 250 ms DispatcherTimer drives Tick for countdowns, the Block confirmation
 * timeout, stale-request expiry, periodic update and driver checks and the traffic meter. Start
 * must follow construction. ShutdownAsync unwinds subscriptions, windows and owned resources.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Input;
using TorvaLin.Agent;
using TorvaLin.Agent.Technician;
using TorvaLin.Agent.Technician.Screen;
using TorvaLin.Shared;
using TorvaLin.Shared.Screen;
using TorvaLin.Technician.Services;
using TorvaLin.Technician.Views;
using TorvaLin.UI;
using TorvaLin.UI.Controls;
using TorvaLin.UI.Screen;
using static TorvaLin.Shared.Text;

namespace TorvaLin.Technician.ViewModels;

/// <summary>The technician panel the whole session revolves around: who they are, what the server is
/// doing for them, the machines being shared and the request that came in. The session data itself
/// comes from <see cref="TechnicianClient"/>.</summary>
public sealed partial class TechnicianViewModel : ObservableObject
{
    readonly TechnicianClient _client;
    /// <summary>
    /// Demo mode swaps in a demo USB/IP client. Its IsInstalled value feeds DriverInstalled, the
    /// periodic driver check in Tick and the initial Accepting option.
    /// </summary>
    readonly IUsbIpClient _usbip = Demo.Enabled ? new DemoUsbIpClient() : new UsbipWin2();
    /// <summary>
    /// Loaded once per instance. Every setter below that changes a setting saves the whole object
    /// back with Storage.SaveSettings, so in-memory and stored values stay in step.
    /// </summary>
    readonly TechSettings _settings = Storage.LoadSettings();
    /// <summary>
    /// Its token goes to the client run loop, console commands, update downloads and the delayed
    /// retry timers. It is cancelled only at the end of ShutdownAsync.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Tick counts these 250 ms ticks: every 4th tick (about 1 s) takes a meter reading and every
    /// 20th (about 5 s) checks the driver.
    /// </summary>
    readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    readonly SessionCache _session;
    readonly AdbFastbootConsole _console = new();
    /// <summary>
    /// Both are null in demo mode. ShutdownAsync disposes them after every screen window is closed.
    /// </summary>
    readonly WicImageCodec? _screenCodec = Demo.Enabled ? null : new WicImageCodec();
    readonly WpfClipboardPort? _clipboard = Demo.Enabled ? null : new WpfClipboardPort();
    /// <summary>
    /// Holds at most one screen window per session id. A window's Closed handler removes its entry
    /// only while it is still the registered window, so a replaced window cannot evict its
    /// successor.
    /// </summary>
    readonly Dictionary<string, ScreenWindow> _screens = new(StringComparer.Ordinal);
    /// <summary>
    /// Chat history per session id, capped at 300 lines in OnChat, so switching tabs can replay a
    /// conversation. An entry is dropped when its tab disappears in SyncTabs.
    /// </summary>
    readonly Dictionary<string, List<ChatLine>> _chats = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a bus id to the failure reason whose alert already played. A device repeating the same
    /// error stays silent, while a new reason for it plays the alert again.
    /// </summary>
    readonly Dictionary<string, string> _soundedErrors = new(StringComparer.Ordinal);
    /// <summary>
    /// Typed and quick-action commands, oldest first, capped at ConsoleHistoryMax. A command equal
    /// to the newest entry is not added again.
    /// </summary>
    readonly List<string> _commandHistory = new();
    /// <summary>
    /// Keys of the form "session:bus:vid:pid" for mounts that have already opened the console on
    /// their own. Keys whose mount is gone are pruned, so a remount announces itself again.
    /// </summary>
    readonly HashSet<string> _autoOpenedMounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept as a field so ShutdownAsync can unsubscribe the same delegate instance it subscribed
    /// with; a new lambda would not match.
    /// </summary>
    readonly Action _languageChanged;

    const int ConsoleHistoryMax = 50;

    IncomingRequest? _request;
    string? _requestId;
    /// <summary>
    /// Seconds between first sight of a request and its deadline, the denominator of
    /// RequestProgress. It starts at 45 and is recomputed in Refresh for each new request id, with
    /// a minimum of 1 so Tick never divides by zero.
    /// </summary>
    double _requestTotal = 45;
    DateTimeOffset? _sessionStart;
    /// <summary>
    /// Set by the first Block click. Tick disarms it after 5 s, and Refresh disarms it once no
    /// request is pending.
    /// </summary>
    DateTimeOffset? _blockArmedAt;
    /// <summary>
    /// True while one Refresh is already queued on the UI, so further Changed events add nothing.
    /// </summary>
    bool _dirty;
    /// <summary>
    /// Mounted-device count from the previous SyncDevices pass. A larger count plays the Done
    /// sound, and a non-zero count makes the meter report idle instead of nothing mounted.
    /// </summary>
    int _mounted;
    string? _selectedId;
    /// <summary>
    /// Session id whose devices the Devices rows currently show. When it differs from the selected
    /// session, the rows are rebuilt from scratch.
    /// </summary>
    string? _devicesFor;
    /// <summary>
    /// Compared by reference with LastSummary, so each finished session's recap and sound fire
    /// once.
    /// </summary>
    SessionSummary? _seenSummary;
    /// <summary>
    /// Makes the must-change-password warning appear once per panel lifetime, not once per Refresh.
    /// </summary>
    bool _mustChangeSaid;
    /// <summary>
    /// Version whose download has already started. Refresh and the auto check skip a version equal
    /// to it, so it is cleared only by the delayed timers after a failure.
    /// </summary>
    string? _updateTried;
    bool _downloadingUpdate;
    /// <summary>
    /// Counts every Tick, including the extra one Refresh runs. The driver check fires when it
    /// reaches a multiple of 20.
    /// </summary>
    int _driverTicks;

    bool _canViewScreen;
    ScreenPhase _screenPhase;
    bool _screenControl;

    bool _isConsoleTab, _isConsoleExpanded, _consoleRunning, _consoleReady;
    ConsoleTool _consoleTool;
    string _consoleCommandText = "", _consoleStatusText = "", _consoleStatusTone = "ok";
    string _consoleDeviceName = "", _consoleDeviceMeta = "";
    string _consoleDeviceBusId = "", _consoleDeviceVid = "", _consoleDevicePid = "";
    UsbKind _consoleDeviceKind = UsbKind.Adb;
    /// <summary>
    /// -1 means the prompt holds the technician's own draft. Any other value is an index into
    /// _commandHistory.
    /// </summary>
    int _historyCursor = -1;
    /// <summary>
    /// The text typed before the up key was first pressed. It is restored once browsing moves past
    /// the newest entry.
    /// </summary>
    string _historyDraft = "";
    /// <summary>
    /// "sessionId:busId" of the device chosen with a row's console button. SyncConsoleState prefers
    /// it as the console target while it is mounted and speaks adb or fastboot.
    /// </summary>
    string? _consolePicked;

    public TechnicianViewModel(SessionCache session, Hwid hwid)
    {
        // Language changes are routed through Desktop.Ui, like every client event handler below,
        // because OnLanguageChanged rewrites bound properties and collections.
        _languageChanged = () => Desktop.Ui(OnLanguageChanged);
        _session = session;
        // Accepting only starts on when the saved switch is on and the driver is installed. Demo
        // mode passes no codec, file transfer or clipboard.
        _client = new TechnicianClient(new TechnicianOptions(ServerConfig.Servers, session.Token, hwid.Full, _usbip)
        {
            Accepting = _settings.Accepting && _usbip.IsInstalled,
            Codec = _screenCodec,
            TransferFiles = Demo.Enabled ? null : new DiskTransferFiles(),
            Clipboard = _clipboard,
        });

        // The client hands over a factory for the viewer. OpenScreen builds the window from it and
        // gives it the frame sink.
        _client.ScreenOpening += (id, create) =>
            Desktop.Ui(() => OpenScreen(id, create));
        _client.ScreenClosed += (id, reason) =>
            Desktop.Ui(() => OnScreenClosed(id, reason));

        // Disabled while the screen is still being asked for, so a second request cannot go out
        // over the first. Refresh re-queries CanExecute after updating _screenPhase.
        ViewScreenCommand = new RelayCommand(ViewScreen, () => CanViewScreen && _screenPhase != ScreenPhase.Asking);

        _client.SetWatched(_settings.Watch);
        // Merges bursts of changes. The first Changed queues one Refresh, and later ones return
        // here until it runs. The flag is cleared before Refresh, so a change arriving during
        // Refresh queues another pass rather than being lost.
        _client.Changed += () =>
        {
            if (_dirty)
            {
                return;
            }
            _dirty = true;
            Desktop.Ui(() => { _dirty = false; Refresh(); });
        };
        _client.Log += (k, m) => Desktop.Ui(() => Log.Add(k, m));
        Sounds.Enabled = _settings.SoundOn;

        // The session id is read when the message is sent, so chat always goes to whichever tab is
        // selected at that moment.
        Chat = new ChatViewModel("tech", text => _client.SendChat(_selectedId, text));
        Chat.Incoming += () => { Sounds.Play(Sound.Chat); ChatAttention?.Invoke(); };
        _client.ChatReceived += line => Desktop.Ui(() => OnChat(line));
        _client.Rated += (_, _) => Desktop.Ui(() => { Sounds.Play(Sound.Done); RefreshLastSession(); });

        // With auto-accept on, the request is answered at once and logged. Otherwise
        // AttentionRequested lets the window bring itself forward.
        _client.RequestReceived += req => Desktop.Ui(() =>
        {
            if (AutoAccept)
            {
                Log.Add(LogKind.Info, T("t.log.autoaccepted")); _client.Answer(req.Id, true);
            }
            else AttentionRequested?.Invoke();
        });
        _client.AccountRejected += (code, msg) => Desktop.Ui(() => AccountLost?.Invoke(code, msg));

        // The pending request is copied into a local before use. Accept, Reject and Block are all
        // disabled once this server has accepted the request.
        AcceptCommand = new RelayCommand(() => { var r = _request; if (r is not null) { _client.Answer(r.Id, true); } }, () => _request is not null && !RequestAccepted);
        RejectCommand = new RelayCommand(() => { var r = _request; if (r is not null) { _client.Answer(r.Id, false); } }, () => _request is not null && !RequestAccepted);
        // A two-step command. The first click only arms it, and a second click within the 5 s that
        // Tick allows sends a rejection with block set.
        BlockCommand = new RelayCommand(() =>
        {
            if (_blockArmedAt is null)
            {
                // First click only asks for a second one: blocking somebody is an absolute,
                // remote action, so it never gets to happen on a single misplaced click.
                _blockArmedAt = DateTimeOffset.Now;
                OnPropertyChanged(nameof(BlockArmed));
                return;
            }
            Disarm();
            var r = _request;
            if (r is not null) { _client.Answer(r.Id, false, block: true); }
        }, () => _request is not null && !RequestAccepted);
        // Ends only the selected session, and only while the panel is in Session mode.
        DisconnectCommand = new RelayCommand(() => { var id = _selectedId; if (id is not null) { _client.EndSession(id); } }, () => Mode == PanelMode.Session && _selectedId is not null);
        CopyUsernameCommand = new RelayCommand(() => { Desktop.Copy(Username); Log.Add(LogKind.Info, T("t.log.copied", "user", Username)); });
        // Cannot run while an install is in progress or when ComponentInstaller reports the system
        // as unsupported.
        InstallDriverCommand = new AsyncCommand(InstallDriverAsync, () => !Installing && CanInstallDriver);
        OpenAccountCommand = new AsyncCommand(OpenAccountAsync);
        RenewCommand = OpenAccountCommand; // one listing, two places to find it
        // Enabled only while the client reports a stop reason. It restarts the client's run loop
        // with the same token used by Start.
        ReconnectCommand = new RelayCommand(() =>
        {
            Log.Add(LogKind.Info, T("t.log.reconnecting"));
            _client.RunAsync(_cts.Token);
        }, () => Stopped);
        CopyProfileCommand = new RelayCommand(() =>
        {
            if (_client.ProfileUrl is { } url) { Desktop.Copy(url); Log.Add(LogKind.Info, T("t.log.profilecopied", "url", url)); }
        });
        // Offered only once an update is staged. While a request or session is active it refuses
        // and logs a warning instead of restarting.
        RestartCommand = new RelayCommand(() =>
        {
            if (Busy)
            {
                Log.Add(LogKind.Warning, T("t.log.finishfirst"));
                return;
            }
            RestartRequested?.Invoke();
        }, () => UpdateReady);

        // The Devices tab and the Log tab share this command. Leaving the console tab also
        // collapses the expanded console.
        ShowLogTabCommand = new RelayCommand(() => { IsConsoleExpanded = false; IsConsoleTab = false; });
        ShowDevicesTabCommand = ShowLogTabCommand;
        ShowConsoleTabCommand = new RelayCommand(() => { IsConsoleTab = true; FocusConsoleRequested?.Invoke(); });
        // The console tab is set before toggling, because the IsConsoleTab setter collapses the
        // console whenever it is not on that tab.
        ToggleConsoleExpandCommand = new RelayCommand(() =>
        {
            IsConsoleTab = true;
            IsConsoleExpanded = !IsConsoleExpanded;
            FocusConsoleRequested?.Invoke();
        });
        // Unmounts the device currently shown as the console target, in the selected session.
        UnmountConsoleDeviceCommand = new RelayCommand(() =>
        {
            if (_selectedId is { } sid && _consoleDeviceBusId.Length > 0)
            {
                _client.Unmount(sid, _consoleDeviceBusId);
            }
        }, () => ConsoleReady && _selectedId is not null && _consoleDeviceBusId.Length > 0);
        // Fire-and-forget. ExecuteConsoleCommandAsync checks ConsoleRunning again, so a second
        // trigger during a run does nothing.
        RunConsoleCommand = new RelayCommand(() => _ = ExecuteConsoleCommandAsync(),
            () => !ConsoleRunning && !string.IsNullOrWhiteSpace(ConsoleCommandText));
        StopConsoleCommand = new RelayCommand(() => _console.CancelCurrent(), () => ConsoleRunning);
        CopyConsoleCommand = new RelayCommand(CopyConsoleOutput, () => ConsoleLog.Count > 0);
        ClearConsoleCommand = new RelayCommand(() =>
        {
            ConsoleLog.Clear();
            // Copy and Clear depend on the log count, so their enabled state is re-queried right
            // after clearing.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }, () => ConsoleLog.Count > 0);

        RebuildQuickActions();
        Text.Changed += _languageChanged;

        // The clock is only wired here. Start starts it, and a Refresh at the end fills every
        // bound property before the first show.
        _clock.Tick += (_, _) => Tick();
        CheckDriver();
        DiagCloud.Update(session.Username, null, null, null, null);
        Log.Add(LogKind.Info, T("t.log.started", "user", session.Username));
        AddConsole(LogKind.Info, T("t.con.welcome"));
        // An unsupported-system reason is logged as an error in place of the missing-driver
        // warning.
        if (!DriverInstalled && Unsupported is not null)
        {
            Log.Add(LogKind.Error, Unsupported);
        }
        else if (!DriverInstalled)
        {
            Log.Add(LogKind.Warning, T("t.log.nomotor", "product", ComponentInstaller.ProductName));
        }
        Refresh();
    }

    /// <summary>
    /// Must be called once after construction. The client's run loop is started without being
    /// awaited.
    /// </summary>
    public void Start()
    {
        _clock.Start();
        _client.RunAsync(_cts.Token);
    }

    /// <summary>
    /// The order matters. The language handler is unsubscribed and the client shut down first, then
    /// each screen window is closed from a copied list, since a window's Closed handler can remove
    /// entries from _screens. The codec and clipboard are disposed only after the windows, the
    /// crash buffer is flushed, and then pending timers are cancelled.
    /// </summary>
    public async Task ShutdownAsync()
    {
        Text.Changed -= _languageChanged;
        _console.Dispose();
        await _client.ShutdownAsync();
        foreach (var w in _screens.Values.ToList())
        {
            w.CloseSilently();
        }
        _screens.Clear();
        _screenCodec?.Dispose(); // the image decoders, owned from out here
        _clipboard?.Dispose();   // and the worker that owns the wpf one
        // Give the crash buffer one last chance to leave before the process goes away.
        await DiagCloud.FlushAsync(TimeSpan.FromMilliseconds(1500));
        _cts.Cancel();
        _clock.Stop();
    }

    /// <summary>
    /// Asks the client for an account link and opens it. When no link comes back, the returned
    /// error text is logged as a warning.
    /// </summary>
    async Task OpenAccountAsync()
    {
        Log.Add(LogKind.Info, T("t.account.opening"));
        var (url, error) = await _client.AccountLinkAsync();
        if (url is not null)
        {
            Desktop.Open(url);
        }
        else
        {
            Log.Add(LogKind.Warning, error!);
        }
    }

    /// <summary>
    /// Logout is issued first and a fixed 400 ms pause precedes the full shutdown, which cancels
    /// the client's work.
    /// </summary>
    public async Task SignOutAsync()
    {
        _client.Logout();
        await Task.Delay(400);
        await ShutdownAsync();
    }

    /// <summary>Raised whenever somebody is waiting for an answer, so the window can be brought up.</summary>
    public event Action? AttentionRequested;
    public event Action? ChatAttention;
    public event Action<string, string>? AccountLost;
    public event Action? RestartRequested;
    public event Action? FocusConsoleRequested;
    public event Action? ExpandStateChanged;

    public ICommand AcceptCommand { get; }
    public ICommand RejectCommand { get; }
    public ICommand BlockCommand { get; }

    public ChatViewModel Chat { get; }

    /// <summary>The situations somebody can send: the same saved replies as the left-hand column.</summary>
    public IReadOnlyList<Guide> GuideOptions => Guides.All;

    /// <summary>
    /// The guide goes to the selected session. A false result from the client is reported with the
    /// no-session warning.
    /// </summary>
    public void SendGuide(Guide g)
    {
        if (!_client.SendGuide(_selectedId, g))
        {
            Log.Add(LogKind.Warning, T("t.guide.nosession"));
        }
    }

    public ICommand ViewScreenCommand { get; }

    public bool CanViewScreen { get => _canViewScreen; private set => Set(ref _canViewScreen, value); }

    /// <summary>
    /// Asking has its own text, and every state past asking shows the viewing text. Idle wording
    /// depends on whether control is allowed as well as viewing.
    /// </summary>
    public string ScreenButtonText => T(_screenPhase switch
    {
        ScreenPhase.None => _screenControl ? "t.screen.view.both" : "t.screen.view",
        ScreenPhase.Asking => "t.screen.asking",
        _ => "t.screen.viewing", // requested or streaming — either way there is a window to return to
    });

    public string ScreenButtonTip => T(_screenControl ? "t.screen.tip.both" : "t.screen.tip");

    /// <summary>
    /// With no session selected there is nothing to view. Otherwise the request goes to the client,
    /// which answers later through ScreenOpening or ScreenClosed.
    /// </summary>
    void ViewScreen()
    {
        var id = _selectedId;
        if (id is null)
        {
            return;
        }

        // Already there: a second click must not ask again — that would start a second viewer over
        // the one painting — so it only brings the open window to the front.
        if (_screenPhase is ScreenPhase.Opening or ScreenPhase.Viewing)
        {
            if (_screens.TryGetValue(id, out var open))
            {
                Desktop.BringToFront(open);
            }
            return;
        }
        _client.RequestScreen(id);
    }

    /// <summary>
    /// A leftover window for the same session is closed first so only one viewer per session
    /// exists. The session can vanish between the event and this call, in which case nothing opens.
    /// The title falls back to the peer id when the peer has no name.
    /// </summary>
    void OpenScreen(string sessionId, Func<IFrameSink, ScreenViewer> create)
    {
        if (_screens.Remove(sessionId, out var stale))
        {
            stale.CloseSilently();
        }

        var session = _client.SessionById(sessionId);
        if (session is null)
        {
            return;
        }

        var name = string.IsNullOrWhiteSpace(session.Peer.Name) ? session.Peer.Id : session.Peer.Name.Trim();
        var w = new ScreenWindow(name, create);
        w.StopRequested += () => _client.StopScreen(sessionId);
        // Removes the entry only if this window is still the one registered, because a newer
        // window may already have replaced it.
        w.Closed += (_, _) =>
        {
            if (_screens.TryGetValue(sessionId, out var open) && open == w)
            {
                _screens.Remove(sessionId);
            }
        };
        _screens[sessionId] = w;
        w.Show();
    }

    /// <summary>
    /// Ignores sessions without a window.
    /// </summary>
    void OnScreenClosed(string sessionId, string reason)
    {
        if (!_screens.TryGetValue(sessionId, out var w))
        {
            return;
        }

        // An empty reason or a denial closes the window outright. Any other reason leaves the
        // window open and shows why the stream ended.
        if (reason.Length == 0 || reason == "t.screen.denied")
        {
            _screens.Remove(sessionId);
            w.CloseSilently();
        }
        else
        {
            w.ShowEnded(reason);
        }
    }

    /// <summary>One tab per machine facing this server right now; the strip only shows once there is more than one.</summary>
    public ObservableCollection<SessionTab> Tabs { get; } = new();

    public bool HasTabs => Tabs.Count > 1;
    public bool ShowRequestBanner => Mode == PanelMode.Session && _request is not null;

    /// <summary>
    /// A line with no session id is attributed to the selected session. If nothing is selected, it
    /// is shown without being stored.
    /// </summary>
    void OnChat(ChatLine line)
    {
        // Messages can still arrive for a machine the technician already left: keep them so
        // reopening it shows the whole conversation.
        var id = line.SessionId ?? _selectedId;
        if (id is null)
        {
            Chat.Add(line);
            return;
        }

        if (!_chats.TryGetValue(id, out var list))
        {
            _chats[id] = list = new List<ChatLine>();
        }
        list.Add(line);
        // Keeps at most 300 lines per session by dropping the oldest as each new one arrives.
        if (list.Count > 300)
        {
            list.RemoveAt(0);
        }

        if (id == _selectedId)
        {
            Chat.Add(line);
        }
        else if (!line.IsSystem && line.From != "tech")
        {
            if (Tabs.FirstOrDefault(t => t.Id == id) is { } tab)
            {
                tab.HasNews = true;
            }
            Sounds.Play(Sound.Chat);
            ChatAttention?.Invoke();
        }
    }

    /// <summary>
    /// Tab click callback: switching sessions needs a full Refresh so devices, console and screen
    /// state follow the new selection.
    /// </summary>
    void SelectTab(string id)
    {
        Select(id);
        Refresh();
    }

    /// <summary>
    /// Selecting the current id again does nothing. Otherwise the chat is cleared and the stored
    /// history replayed quietly, and the chosen tab's news flag is reset.
    /// </summary>
    void Select(string? id)
    {
        if (id == _selectedId)
        {
            return;
        }
        _selectedId = id;
        Chat.Clear();
        if (id is not null && _chats.TryGetValue(id, out var kept))
        {
            foreach (var line in kept)
            {
                Chat.Add(line, quiet: true);
            }
        }
        foreach (var t in Tabs)
        {
            t.IsSelected = t.Id == id;
            if (t.IsSelected) { t.HasNews = false; }
        }
    }

    /// <summary>
    /// Reconciles Tabs with the client's sessions: tabs of ended sessions go together with their
    /// chat, and new sessions get tabs. Titles are refreshed on every call.
    /// </summary>
    void SyncTabs(IReadOnlyList<SessionView> sessions)
    {
        var ids = sessions.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var gone in Tabs.Where(t => !ids.Contains(t.Id)).ToList())
        {
            Tabs.Remove(gone);
            _chats.Remove(gone.Id); // their conversation went with them
        }

        var grew = false;
        foreach (var s in sessions)
        {
            var tab = Tabs.FirstOrDefault(t => t.Id == s.Id);
            if (tab is null)
            {
                // One more machine behind this same server: add a second tab instead of
                // overwriting the one in front of the technician.
                tab = new SessionTab(s.Id, SelectTab) { HasNews = _selectedId is not null };
                Tabs.Add(tab);
                grew = true;
            }
            var name = string.IsNullOrWhiteSpace(s.Peer.Name) ? s.Peer.Id : s.Peer.Name.Trim();
            var mounted = s.Devices.Count(d => d.Mounted);
            // A title carries the mounted count when there is one, for example "name  ·  2" for
            // two mounted devices; with none it is just the name.
            tab.Title = mounted > 0 ? $"{name}  ·  {mounted}" : name;
        }
        if (grew)
        {
            Sounds.Play(Sound.Info); // another machine appeared — worth hearing from across the room
        }

        // When the selected session is gone, the first session is selected instead, or none if the
        // list is empty.
        if (_selectedId is null || !ids.Contains(_selectedId))
        {
            Select(sessions.FirstOrDefault()?.Id);
        }
        // Reapplied because Select returns early when the id did not change, and new tabs still
        // need their IsSelected value.
        foreach (var tab in Tabs)
        {
            tab.IsSelected = tab.Id == _selectedId;
        }
        OnPropertyChanged(nameof(HasTabs));
    }

    /// <summary>The text of the language toggle.</summary>
    public string LangMenuText => T("t.menu.lang", "lang", Native(Current));

    /// <summary>Restore whatever the technician picked last time, before the first window shows, so the
    /// panel never opens in one language and switches after a click.</summary>
    public static void ApplySavedLanguage()
    {
        var code = Storage.LoadSettings().Lang;
        Text.Set(string.IsNullOrEmpty(code) ? FromSystem() : Parse(code));
    }

    /// <summary>
    /// The choice is saved before Text.Set, so the stored and the active language agree even if a
    /// Text.Changed handler reads the settings.
    /// </summary>
    public void ToggleLanguage()
    {
        var next = Other(Current);
        _settings.Lang = Code(next);
        Storage.SaveSettings(_settings);
        Text.Set(next); // the WPF windows re-read it themselves
        _client.SetLanguage(next); // and the cloud is told too
        Log.Add(LogKind.Info, T("common.lang.switched"));
    }

    /// <summary>
    /// Values built from T() and stored (driver status, quick-action labels, recap text) are
    /// rebuilt. OnPropertyChanged(null) then tells bindings that every property may have changed,
    /// so computed getters are read again in the new language.
    /// </summary>
    void OnLanguageChanged()
    {
        CheckDriver();
        RebuildQuickActions();
        if (_client.LastSummary is not null)
        {
            RefreshLastSession();
        }
        Refresh();
        OnPropertyChanged(null);
    }

    // ---- the bell = quiet demo mode -------------------------------------------------
    public bool SoundOn
    {
        get => _settings.SoundOn;
        // Writes the setting and the global Sounds switch in one assignment. Switching sound on
        // plays a chat sound right away.
        set
        {
            if (_settings.SoundOn == value)
            {
                return;
            }
            _settings.SoundOn = Sounds.Enabled = value;
            Storage.SaveSettings(_settings);
            OnPropertyChanged(nameof(SoundOn));
            if (value)
            {
                Sounds.Play(Sound.Chat);
            }
        }
    }

    // ---- last session recap ---------------------------------------------------------
    bool _hasLastSession;
    public bool HasLastSession { get => _hasLastSession; private set => Set(ref _hasLastSession, value); }

    string _lastSessionTitle = "", _lastSessionLine = "", _lastRatingText = "";
    int _lastRating;
    public string LastSessionTitle { get => _lastSessionTitle; private set => Set(ref _lastSessionTitle, value); }
    public string LastSessionLine { get => _lastSessionLine; private set => Set(ref _lastSessionLine, value); }
    public int LastRating { get => _lastRating; private set => Set(ref _lastRating, value); }
    public string LastRatingText { get => _lastRatingText; private set => Set(ref _lastRatingText, value); }

    /// <summary>
    /// Fills the recap from the client's last summary, with no-name and missing-rating fallbacks.
    /// Nothing changes when there is no summary yet.
    /// </summary>
    void RefreshLastSession()
    {
        var s = _client.LastSummary;
        if (s is null)
        {
            return;
        }
        HasLastSession = true;
        LastSessionTitle = (string.IsNullOrWhiteSpace(s.CustomerName) ? T("t.last.noname") : s.CustomerName) + "  ·  " + s.ClientId;
        var n = s.Devices.Count;
        // The device phrase follows the count: 1 gives the single-device text, any larger count
        // the counted text, and 0 the no-devices text. Traffic is appended only when the byte
        // count is above zero.
        LastSessionLine = Duration(s.Duration) + "  ·  " + n switch { 1 => T("t.last.onedevice"), > 0 => T("t.last.devices", "n", n), _ => T("t.last.nodevices") } + (s.Bytes > 0 ? "  ·  " + TrafficMeter.Size(s.Bytes) : "");
        // An unrated session shows 0 in the numeric rating and the unrated text alongside it.
        LastRating = _client.LastRating ?? 0;
        LastRatingText = _client.LastRating is { } r ? T("t.last.rated", "n", r) : T("t.last.unrated");
    }

    /// <summary>
    /// Worked cases: 65 minutes gives "1 h 05 min", 90 seconds gives "1 min 30 s", 42 seconds gives
    /// "42 s", and a negative span shows "0 s".
    /// </summary>
    static string Duration(TimeSpan t)
        => t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes:00} min" : t.TotalMinutes >= 1 ? $"{t.Minutes} min {t.Seconds:00} s" : $"{Math.Max(0, t.Seconds)} s";

    public ICommand DisconnectCommand { get; }
    public ICommand CopyUsernameCommand { get; }
    public ICommand InstallDriverCommand { get; }
    public ICommand RenewCommand { get; }
    public ICommand OpenAccountCommand { get; }
    public ICommand ReconnectCommand { get; }
    public ICommand CopyProfileCommand { get; }
    public ICommand RestartCommand { get; }
    public ICommand ShowLogTabCommand { get; }
    public ICommand ShowDevicesTabCommand { get; }
    public ICommand ShowConsoleTabCommand { get; }
    public ICommand ToggleConsoleExpandCommand { get; }
    public ICommand UnmountConsoleDeviceCommand { get; }
    public ICommand RunConsoleCommand { get; }
    public ICommand StopConsoleCommand { get; }
    public ICommand CopyConsoleCommand { get; }
    public ICommand ClearConsoleCommand { get; }
    public LogBuffer Log { get; } = new();
    public LogBuffer ConsoleLog { get; } = new();
    public ObservableCollection<ConsoleQuickAction> QuickActions { get; } = [];

    public ObservableCollection<DeviceRow> Devices { get; } = new();

    /// <summary>
    /// Set reports whether the value changed, so nothing below runs on a repeat assignment. Leaving
    /// the console tab also collapses the expanded view, and ExpandStateChanged lets the window
    /// resize.
    /// </summary>
    public bool IsConsoleTab
    {
        get => _isConsoleTab;
        set
        {
            if (!Set(ref _isConsoleTab, value))
            {
                return;
            }
            if (!value && _isConsoleExpanded)
            {
                IsConsoleExpanded = false; // the big view only lives on the Console tab
            }
            OnPropertyChanged(nameof(TerminalHeader));
            ExpandStateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Raises the button caption and ExpandStateChanged only when the value really changed.
    /// </summary>
    public bool IsConsoleExpanded
    {
        get => _isConsoleExpanded;
        set
        {
            if (Set(ref _isConsoleExpanded, value))
            {
                OnPropertyChanged(nameof(ExpandConsoleText));
                ExpandStateChanged?.Invoke();
            }
        }
    }

    public string ExpandConsoleText => T(IsConsoleExpanded ? "t.con.collapse" : "t.con.expand");
    public string TerminalHeader => T(IsConsoleTab ? "t.con.header" : "t.terminal");

    public bool ConsoleReady
    {
        get => _consoleReady;
        private set => Set(ref _consoleReady, value);
    }

    public string ConsoleStatusText
    {
        get => _consoleStatusText;
        private set => Set(ref _consoleStatusText, value);
    }

    public string ConsoleStatusTone
    {
        get => _consoleStatusTone;
        private set => Set(ref _consoleStatusTone, value);
    }

    public string ConsoleDeviceName
    {
        get => _consoleDeviceName;
        private set => Set(ref _consoleDeviceName, value);
    }

    public string ConsoleDeviceMeta
    {
        get => _consoleDeviceMeta;
        private set => Set(ref _consoleDeviceMeta, value);
    }

    public UsbKind ConsoleDeviceKind
    {
        get => _consoleDeviceKind;
        private set => Set(ref _consoleDeviceKind, value);
    }

    public bool ConsoleRunning
    {
        get => _consoleRunning;
        private set => Set(ref _consoleRunning, value);
    }

    /// <summary>Green when adb is active, blue for fastboot.</summary>
    public string ConsoleTone => _consoleTool == ConsoleTool.Fastboot ? "info" : "ok";

    /// <summary>
    /// The literal prompt is picked purely by the current tool; it is not translated, unlike the
    /// badge and placeholder below.
    /// </summary>
    public string ConsolePrompt => _consoleTool == ConsoleTool.Fastboot
        ? "fastboot@panda:~$ "
        : "adb@panda:~$ ";

    public string ConsolePromptBadge => T(_consoleTool == ConsoleTool.Fastboot ? "t.con.prompt.fb" : "t.con.prompt.adb");

    public string ConsolePlaceholder => T(_consoleTool == ConsoleTool.Fastboot ? "t.con.ph.fastboot" : "t.con.ph.adb");

    /// <summary>
    /// RunConsoleCommand's CanExecute depends on this text being non-blank, so each edit re-queries
    /// it.
    /// </summary>
    public string ConsoleCommandText
    {
        get => _consoleCommandText;
        set
        {
            if (Set(ref _consoleCommandText, value))
            {
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>Manual: alterna el prompt entre ADB y fastboot sin depender del dispositivo seleccionado.</summary>
    public void ToggleConsoleTool()
    {
        SetConsoleTool(_consoleTool == ConsoleTool.Adb ? ConsoleTool.Fastboot : ConsoleTool.Adb);
    }

    /// <summary>
    /// Switching the tool swaps the quick-action set and the four tool-dependent texts. Asking for
    /// the current tool does nothing.
    /// </summary>
    void SetConsoleTool(ConsoleTool tool)
    {
        if (_consoleTool == tool)
        {
            return;
        }
        _consoleTool = tool;
        RebuildQuickActions();
        OnPropertyChanged(nameof(ConsoleTone));
        OnPropertyChanged(nameof(ConsolePrompt));
        OnPropertyChanged(nameof(ConsolePromptBadge));
        OnPropertyChanged(nameof(ConsolePlaceholder));
    }

    /// <summary>
    /// Rebuilt on tool switch and on language change, because each label is translated when it is
    /// built. Each set has seven entries, and the last parameter is the tone key for the button.
    /// </summary>
    void RebuildQuickActions()
    {
        QuickActions.Clear();
        if (_consoleTool == ConsoleTool.Fastboot)
        {
            QA("t.con.q.fb.devices", "fastboot devices", "info");
            QA("t.con.q.fb.getvar", "fastboot getvar all", "info");
            QA("t.con.q.fb.lock", "fastboot getvar unlocked", "ok");
            QA("t.con.q.fb.token", "fastboot oem get_unlock_data", "ok");
            QA("t.con.q.fb.reboot", "fastboot reboot", "ok");
            QA("t.con.q.fb.bootloader", "fastboot reboot-bootloader", "info");
            QA("t.con.q.fb.fastbootd", "fastboot reboot fastboot", "warn");
            return;
        }

        QA("t.con.q.adb.devices", "adb devices -l", "ok");
        QA("t.con.q.adb.info", "adb device-info", "ok");
        QA("t.con.q.adb.frp", "adb -d shell \"echo Bootloader=$(getprop ro.boot.flash.locked) VBoot=$(getprop ro.boot.verifiedbootstate) USB=$(getprop sys.usb.state)\"", "info");
        QA("t.con.q.adb.bootloader", "adb -d reboot bootloader", "info");
        QA("t.con.q.adb.recovery", "adb -d reboot recovery", "info");
        QA("t.con.q.adb.edl", "adb -d reboot edl", "warn");
        QA("t.con.q.adb.reboot", "adb -d reboot", "idle");
    }

    /// <summary>
    /// Every quick action runs its fixed command through the same path as typed input, passed as a
    /// preset so the draft in the prompt is kept.
    /// </summary>
    void QA(string labelKey, string cmd, string tone)
    {
        QuickActions.Add(new ConsoleQuickAction(T(labelKey), cmd, tone, c => _ = ExecuteConsoleCommandAsync(c)));
    }

    /// <summary>
    /// Records the pick as "session:bus" and then refreshes, so SyncConsoleState can adopt this row
    /// as the target. The pick only counts while the device is mounted and speaks adb or fastboot.
    /// </summary>
    void OpenConsoleFor(DeviceRow row)
    {
        if (_selectedId is { } sid)
        {
            _consolePicked = $"{sid}:{row.BusId}";
        }
        Refresh();
        SetConsoleTool(row.Kind == UsbKind.Fastboot ? ConsoleTool.Fastboot : ConsoleTool.Adb);
        IsConsoleTab = true;
        FocusConsoleRequested?.Invoke();
    }

    /// <summary>
    /// Input is trimmed. An empty command, or one issued while another is still running, is dropped
    /// before history or state change.
    /// </summary>
    async Task ExecuteConsoleCommandAsync(string? preset = null)
    {
        var cmd = (preset ?? ConsoleCommandText).Trim();
        if (cmd.Length == 0 || ConsoleRunning)
        {
            return;
        }

        // Adds to history unless the command equals the newest entry, then trims to
        // ConsoleHistoryMax. For example, running "adb devices -l" twice in a row stores it once.
        if (_commandHistory.Count == 0 || !string.Equals(_commandHistory[^1], cmd, StringComparison.Ordinal))
        {
            _commandHistory.Add(cmd);
            if (_commandHistory.Count > ConsoleHistoryMax)
            {
                _commandHistory.RemoveAt(0);
            }
        }
        _historyCursor = -1;
        _historyDraft = "";

        // Only typed commands clear the prompt. A quick action leaves whatever was being typed in
        // place.
        if (preset is null)
        {
            ConsoleCommandText = "";
        }
        IsConsoleTab = true;
        ConsoleRunning = true;
        // The tool is captured before the await, so switching tools during the run cannot change
        // the tool used or the diagnostic note.
        var toolUsed = _consoleTool;
        // A device hint is passed only when a console target is known with both vid and pid;
        // otherwise the command runs without one.
        var target = ConsoleReady && _consoleDeviceVid.Length > 0 && _consoleDevicePid.Length > 0
            ? new ConsoleTargetHint(_consoleDeviceVid, _consoleDevicePid, _consoleDeviceBusId)
            : null;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            var r = await _console.RunAsync(
                cmd,                     // the command exactly as written — including any serial they typed
                toolUsed,
                (k, line) => Desktop.Ui(() => AddConsole(k, line)),
                _cts.Token,
                target);
            Diag.Note($"Consola {toolUsed}: {r.Status} -> código {r.ExitCode}" + (r.TimedOut ? " (timeout)" : r.Cancelled ? " (detenido)" : ""));
        }
        finally
        {
            ConsoleRunning = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Each line is stamped HH:mm:ss and the log is capped at 2000 lines, oldest first. Commands
    /// are re-queried only on the empty-to-non-empty step, since Copy and Clear depend only on the
    /// log having lines.
    /// </summary>
    void AddConsole(LogKind kind, string text)
    {
        var wasEmpty = ConsoleLog.Count == 0;
        ConsoleLog.Add(new LogLine(DateTime.Now.ToString("HH:mm:ss"), text, kind));
        while (ConsoleLog.Count > 2000)
        {
            ConsoleLog.RemoveAt(0);
        }

        if (wasEmpty)
        {
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>↑/↓ en prompt: navega el historial real de comandos de la sesión.</summary>
    public bool BrowseConsoleHistory(int delta)
    {
        if (_commandHistory.Count == 0)
        {
            return false;
        }

        if (_historyCursor < 0)
        {
            if (delta > 0)
            {
                return false; // ya estamos abajo, del todo
            }
            _historyDraft = ConsoleCommandText;
            _historyCursor = _commandHistory.Count - 1;
        }
        else
        {
            var next = _historyCursor + delta;
            if (next < 0)
            {
                next = 0;
            }
            if (next >= _commandHistory.Count)
            {
                _historyCursor = -1;
                ConsoleCommandText = _historyDraft;
                return true;
            }
            _historyCursor = next;
        }

        ConsoleCommandText = _commandHistory[_historyCursor];
        return true;
    }

    /// <summary>
    /// Lines starting with "$ " get their time prefixed, for example "[14:02:11] $ adb devices -l";
    /// output lines are copied bare. A confirmation line is then added to the console itself.
    /// </summary>
    void CopyConsoleOutput()
    {
        if (ConsoleLog.Count == 0)
        {
            return;
        }
        var text = string.Join(Environment.NewLine,
            ConsoleLog.Select(l => l.Text.StartsWith("$ ", StringComparison.Ordinal)
                ? "[" + l.Time + "] " + l.Text
                : l.Text));
        Desktop.Copy(text);
        AddConsole(LogKind.Info, T("t.con.copied"));
    }

    /// <summary>
    /// The name the client reports wins over the one cached at sign-in.
    /// </summary>
    public string Username => "@" + (_client.Username ?? _session.Username);
    // What to tell a technician who cannot get in.
    public string ServerText => _client.Endpoint?.ToString()
        ?? string.Join(" · ", ServerConfig.Servers.Select(s => s.ToString()));

    /// <summary>
    /// The client's value wins over the one cached at sign-in. DaysLeft, the expiry texts and the
    /// tone all derive from it.
    /// </summary>
    DateTimeOffset? Expires => _client.ExpiresAt ?? _session.ExpiresAt;

    /// <summary>
    /// Partial days round up: 1.2 days left shows 2, an expiry already passed shows 0, and no
    /// expiry also gives 0.
    /// </summary>
    int DaysLeft => Expires is { } e ? Math.Max(0, (int)Math.Ceiling((e - DateTimeOffset.Now).TotalDays)) : 0;

    public string DaysLeftText => Expires is null ? T("t.days.none") : DaysLeft == 1 ? T("t.days.one") : T("t.days.many", "n", DaysLeft);
    public string ExpiresText
    {
        get
        {
            // The date and the credits are joined with a separator only when both exist. Credits
            // appear only when above zero, and 1 uses the singular text.
            var expires = Expires is { } e ? T("t.expires", "date", e.ToLocalTime().ToString("dd/MM/yyyy")) : "";
            var credits = _client.Credits is { } c and > 0 ? (c == 1 ? T("t.credits.one") : T("t.credits.many", "n", c)) : "";
            return expires.Length > 0 && credits.Length > 0 ? expires + "  ·  " + credits : expires + credits;
        }
    }
    /// <summary>
    /// More than 7 days left, or no expiry, is ok; 4 to 7 days is warn; 3 or fewer is error. For
    /// example, 5 days left reads warn.
    /// </summary>
    public string ExpiryTone => Expires is null || DaysLeft > 7 ? "ok" : DaysLeft > 3 ? "warn" : "error";
    public bool ExpiringSoon => Expires is not null && DaysLeft <= 7;

    /// <summary>A remote install is a promise made with somebody else's keyboard: while there is a
    /// request waiting, or one is running, anything that would change what is installed or restart
    /// the process under it waits instead.</summary>
    public bool Busy => Mode is PanelMode.Request or PanelMode.Session;

    /// <summary>True once this server accepted the request on screen: what was asked is then already being done.</summary>
    public bool RequestAccepted
    {
        get
        {
            var id = _request?.Id;
            return id is not null && _client.IsAccepted(id);
        }
    }

    public bool Stopped => _client.StoppedReason is not null;

    /// <summary>What to tell the technician about why their session dropped.</summary>
    public string StoppedText => _client.StoppedCode switch
    {
        "kicked" => T("t.stopped.kicked", "reason", _client.StoppedReason),
        "version" when UpdateReady => T("t.stopped.version.ready", "reason", _client.StoppedReason),
        "version" when _downloadingUpdate => T("t.stopped.version.downloading", "reason", _client.StoppedReason),
        _ => _client.StoppedReason ?? "",
    };

    /// <summary>
    /// Reconnecting after a version stop is offered only while no update is staged or downloading;
    /// any other stop can always reconnect.
    /// </summary>
    public bool CanReconnect => Stopped && (_client.StoppedCode != "version" || (!UpdateReady && !_downloadingUpdate));

    /// <summary>
    /// These start with the connecting text and are overwritten on the first Refresh.
    /// </summary>
    string _linkText = T("t.link.connecting"), _linkTone = "warn";
    public string LinkText { get => _linkText; private set => Set(ref _linkText, value); }
    public string LinkTone { get => _linkTone; private set => Set(ref _linkTone, value); }

    PanelMode _mode;
    public PanelMode Mode { get => _mode; private set => Set(ref _mode, value); }

    string _stateTitle = T("t.link.connecting"), _stateTone = "warn", _stateHint = "";
    public string StateTitle { get => _stateTitle; private set => Set(ref _stateTitle, value); }
    public string StateTone { get => _stateTone; private set => Set(ref _stateTone, value); }
    public string StateHint { get => _stateHint; private set => Set(ref _stateHint, value); }

    /// <summary>
    /// Turning on without the driver is refused: the warning is logged and Accepting is raised
    /// again so the bound switch snaps back. Turning off also clears auto-accept. The value is
    /// saved and pushed to the client.
    /// </summary>
    public bool Accepting
    {
        get => _client.Accepting;
        set
        {
            if (value == _client.Accepting)
            {
                return;
            }
            if (value && !DriverInstalled)
            {
                Log.Add(LogKind.Warning, IdleWarning);
                OnPropertyChanged(nameof(Accepting));
                return;
            }

            _client.SetAccepting(value);
            _settings.Accepting = value;
            Storage.SaveSettings(_settings);
            if (!value)
            {
                _autoAccept = false;
            }
            OnPropertyChanged(nameof(Accepting));
            OnPropertyChanged(nameof(AutoAccept));
            Refresh();
        }
    }

    bool _autoAccept;

    /// <summary>
    /// The getter is false while not accepting. The switch itself is not saved, so each new panel
    /// starts with auto-accept off.
    /// </summary>
    public bool AutoAccept
    {
        get => Accepting && _autoAccept;
        set
        {
            if (value == _autoAccept)
            {
                return;
            }
            _autoAccept = value;
            OnPropertyChanged(nameof(AutoAccept));
            Log.Add(LogKind.Info, value ? T("t.log.autoaccept.on") : T("t.log.autoaccept.off"));
        }
    }

    /// <summary>
    /// Watching is keyed by vendor id in the saved settings.
    /// </summary>
    public bool IsWatched(WatchBrand b) => _settings.Watch.Contains(b.Vid);

    /// <summary>
    /// Flips one brand, saves, and pushes the whole watch set to the client rather than a delta.
    /// </summary>
    public void ToggleWatch(WatchBrand b)
    {
        var now = !IsWatched(b);
        if (now)
        {
            _settings.Watch.Add(b.Vid);
        }
        else
        {
            _settings.Watch.Remove(b.Vid);
        }
        Storage.SaveSettings(_settings);
        _client.SetWatched(_settings.Watch);
        Log.Add(LogKind.Info, T(now ? "t.log.watch.on" : "t.log.watch.off", "brand", b.Name));
        OnPropertyChanged(nameof(WatchText));
    }

    /// <summary>
    /// Counts over every known brand: 0 gives the off text, 1 the singular text, and more the
    /// counted text.
    /// </summary>
    public string WatchText
    {
        get
        {
            var n = WatchBrand.All.Count(IsWatched);
            return n switch { 0 => T("t.watch.off"), 1 => T("t.watch.one"), _ => T("t.watch.many", "n", n) };
        }
    }

    // ---- the profile this server shows before somebody contacts it ------
    public string PublicName => _client.PublicName;
    public string Whatsapp => _client.Whatsapp;
    /// <summary>Just for this technician to read out or copy.</summary>
    public string? ProfileUrl => _client.ProfileUrl;
    /// <summary>Without its scheme.</summary>
    public string ProfileLinkText => ProfileUrl?.Replace("https://", "") ?? "";
    public bool HasProfile => ProfileUrl is not null;

    bool _updateReady;
    public bool UpdateReady { get => _updateReady; private set => Set(ref _updateReady, value); }

    // ---- What is new in this version -------------------------------------------------
    // The version the technician last acknowledged.
    public string NewsSeen => _settings.NewsSeen ?? "";

    /// <summary>
    /// News is shown only in a plain idle state, with no stop, no staged update and no download
    /// under way.
    /// </summary>
    public bool CanShowNews => !Demo.Enabled && Mode == PanelMode.Idle && !Stopped && !UpdateReady && !_downloadingUpdate;

    /// <summary>
    /// Saves the version string as given, and NewsSeen reads it back.
    /// </summary>
    public void MarkNewsSeen(string version)
    {
        _settings.NewsSeen = version;
        Storage.SaveSettings(_settings);
    }

    string _updateVersion = "";
    public string UpdateVersion { get => _updateVersion; private set => Set(ref _updateVersion, value); }
    public string UpdateTooltip => T("t.update.tip", "version", UpdateVersion);

    /// <summary>
    /// Clears the staged flag and refreshes the stop texts. _updateTried keeps the version, so
    /// Refresh will not download it again until the 30-minute timer runs out.
    /// </summary>
    public void UpdateFailed()
    {
        UpdateReady = false;
        // The marker is cleared thirty minutes later, together with the queued refresh, which is
        // what lets Refresh download the same version again.
        OnPropertyChanged(nameof(StoppedText));
        OnPropertyChanged(nameof(CanReconnect));
        Log.Add(LogKind.Warning, T("t.log.update.failedinstall"));
        // Look again later instead of re-downloading a bad file right away.
        _ = Task.Delay(TimeSpan.FromMinutes(30), _cts.Token).ContinueWith(_ => Desktop.Ui(() =>
        {
            _updateTried = null; // it must be able to be looked for again
            Refresh();
        }), TaskScheduler.Default);
    }

    /// <summary>Poll for an update every five minutes while idle.</summary>
    DateTimeOffset _lastAutoUpdateCheck = DateTimeOffset.Now;
    bool _checkingAutoUpdate;

    /// <summary>
    /// Skips when self-update is unavailable, when a check or download is already running, or when
    /// an update is staged. The timestamp is set before probing, so a failed probe also waits out
    /// the next five-minute window.
    /// </summary>
    async Task CheckUpdateAutoAsync()
    {
        if (!Installer.Enabled || ServerConfig.IsPlaceholder || SelfUpdate.ExePath is null
            || _checkingAutoUpdate || _downloadingUpdate || UpdateReady)
        {
            return;
        }

        _checkingAutoUpdate = true;
        _lastAutoUpdateCheck = DateTimeOffset.Now;
        try
        {
            // ConfigureAwait(false) can resume off the UI thread, so the decision to download is
            // made inside Desktop.Ui. Any probe failure is swallowed.
            var probe = await CompanionClient.ProbeAsync(ServerConfig.Servers, BuildInfo.Version, _cts.Token, "tech").ConfigureAwait(false);
            var update = probe.Update;
            if (update is not null)
            {
                Desktop.Ui(() =>
                {
                    // Rechecked on the UI because Refresh may have started the same version or
                    // staged one while the probe was out.
                    if (update.Version != _updateTried && !UpdateReady && !_downloadingUpdate)
                    {
                        _updateTried = update.Version;
                        _ = DownloadUpdateAsync(update);
                    }
                });
            }
        }
        catch
        {
        }
        finally
        {
            _checkingAutoUpdate = false;
        }
    }

    /// <summary>
    /// Nothing happens without a known executable path. The downloading flag makes the stop texts
    /// and CanReconnect change at once.
    /// </summary>
    async Task DownloadUpdateAsync(UpdateInfo u)
    {
        var exe = SelfUpdate.ExePath;
        if (exe is null)
        {
            return;
        }

        _downloadingUpdate = true;
        OnPropertyChanged(nameof(StoppedText));
        OnPropertyChanged(nameof(CanReconnect));
        Log.Add(LogKind.Info, T("t.log.update.downloading", "version", u.Version));

        try
        {
            var staged = await SelfUpdate.DownloadAsync(u, exe, null, _cts.Token);
            _downloadingUpdate = false;

            // A staged file that is not newer than the running build is discarded and the panel
            // returns to its previous state. _updateTried still holds the version, so it is not
            // fetched again this run.
            if (!SelfUpdate.IsNewerThanRunning(staged))
            {
                // The feed may publish the build before the .exe: installing a file that is not newer
                // would not update at all, so it is thrown away.
                SelfUpdate.Discard(staged);
                OnPropertyChanged(nameof(StoppedText));
                OnPropertyChanged(nameof(CanReconnect));
                Diag.Note($"Actualización {u.Version} descartada: el archivo publicado no es más nuevo que {BuildInfo.Version}");
                return;
            }

            UpdateVersion = u.Version;
            UpdateReady = true;
            OnPropertyChanged(nameof(UpdateTooltip));
            OnPropertyChanged(nameof(StoppedText));
            OnPropertyChanged(nameof(CanReconnect));
            CommandManager.InvalidateRequerySuggested();
            Log.Add(LogKind.Success, T("t.log.update.ready", "version", u.Version));

            // Restarts right away when idle. Otherwise Refresh restarts once the last request or
            // session ends.
            if (!Busy)
            {
                RestartRequested?.Invoke();
            }
        }
        catch (OperationCanceledException)
        {
            _downloadingUpdate = false;
        }
        catch (Exception)
        {
            _downloadingUpdate = false;
            OnPropertyChanged(nameof(StoppedText));
            OnPropertyChanged(nameof(CanReconnect));
            Log.Add(LogKind.Warning, T("t.log.update.failed"));
            // Any other failure allows the same version again after five minutes, through the
            // clearing of _updateTried.
            _ = Task.Delay(TimeSpan.FromMinutes(5), _cts.Token).ContinueWith(_ => _updateTried = null, TaskScheduler.Default);
        }
    }

    string _requestName = "", _requestNote = "", _requestClientId = "", _requestSeconds = "";
    double _requestProgress;

    public string RequestName { get => _requestName; private set => Set(ref _requestName, value); }

    /// <summary>True between the first click on Block and the confirming second one.</summary>
    public bool BlockArmed => _blockArmedAt is not null;

    /// <summary>
    /// Raises BlockArmed only when it was actually armed.
    /// </summary>
    void Disarm()
    {
        if (_blockArmedAt is null)
        {
            return;
        }
        _blockArmedAt = null;
        OnPropertyChanged(nameof(BlockArmed));
    }

    public string RequestNote { get => _requestNote; private set => Set(ref _requestNote, value); }
    public string RequestClientId { get => _requestClientId; private set => Set(ref _requestClientId, value); }
    public string RequestSeconds { get => _requestSeconds; private set => Set(ref _requestSeconds, value); }
    public double RequestProgress { get => _requestProgress; private set => Set(ref _requestProgress, value); }

    string _clientName = "", _clientNote = "", _clientId = "", _sessionClock = "00:00";
    public string ClientName { get => _clientName; private set => Set(ref _clientName, value); }
    public string ClientNote { get => _clientNote; private set => Set(ref _clientNote, value); }
    public string ClientId { get => _clientId; private set => Set(ref _clientId, value); }
    public string SessionClock { get => _sessionClock; private set => Set(ref _sessionClock, value); }

    string _devicesCount = "";
    public string DevicesCount { get => _devicesCount; private set => Set(ref _devicesCount, value); }
    /// <summary>
    /// Reads "mounted/total", for example "2/3". It is empty when there are no rows.
    /// </summary>
    public string DevicesBadge => Devices.Count > 0 ? $"{Devices.Count(d => d.Mounted)}/{Devices.Count}" : "";
    public double[] TrafficHistory { get => _trafficHistory; private set => Set(ref _trafficHistory, value); }
    public string TrafficRate { get => _trafficRate; private set => Set(ref _trafficRate, value); }
    public string TrafficTotal { get => _trafficTotal; private set => Set(ref _trafficTotal, value); }
    public string TrafficState { get => _trafficState; private set => Set(ref _trafficState, value); }
    public string TrafficTone { get => _trafficTone; private set => Set(ref _trafficTone, value); }

    int _meterTicks;
    double[] _trafficHistory = [];
    /// <summary>
    /// These start as the nothing-mounted idle state until the first meter reading.
    /// </summary>
    string _trafficRate = "0 B/s", _trafficTotal = "", _trafficState = T("meter.nothing.mounted"), _trafficTone = "idle";

    int _signalLevel;
    string _signalTone = "idle", _signalText = T("link.measuring"), _latencyText = "—", _signalTooltip = "";

    public int SignalLevel { get => _signalLevel; private set => Set(ref _signalLevel, value); }
    public string SignalTone { get => _signalTone; private set => Set(ref _signalTone, value); }
    public string SignalText { get => _signalText; private set => Set(ref _signalText, value); }
    public string LatencyText { get => _latencyText; private set => Set(ref _latencyText, value); }
    public string SignalTooltip { get => _signalTooltip; private set => Set(ref _signalTooltip, value); }

    /// <summary>
    /// Copies one link snapshot into the bound signal properties; Tick calls it about once a
    /// second.
    /// </summary>
    void UpdateSignal(TorvaLin.Shared.Protocol.LinkSnapshot s)
    {
        SignalLevel = s.Level;
        SignalTone = s.Tone;
        SignalText = s.Text;
        LatencyText = s.LatencyText;
        SignalTooltip = Meter.SignalTooltip(s);
    }

    string _emptyText = "";
    public string EmptyText { get => _emptyText; private set => Set(ref _emptyText, value); }

    public bool HasDevices => Devices.Count > 0;

    bool _driverInstalled, _installing;
    string _driverStatus = "";

    public bool DriverInstalled { get => _driverInstalled; private set => Set(ref _driverInstalled, value); }

    public bool Installing { get => _installing; private set { if (Set(ref _installing, value)) { OnPropertyChanged(nameof(DriverTitle)); } } }
    public string DriverStatus { get => _driverStatus; private set => Set(ref _driverStatus, value); }

    string _footerDriver = "";
    public string FooterDriver { get => _footerDriver; private set => Set(ref _footerDriver, value); }

    /// <summary>
    /// Never unsupported in demo mode. Otherwise ComponentInstaller gives a reason string, or null
    /// when the system is supported.
    /// </summary>
    static string? Unsupported => Demo.Enabled ? null : ComponentInstaller.WhyUnsupported(true);

    public bool CanInstallDriver => Unsupported is null;

    public string IdleWarning => DriverInstalled
        ? T("t.idle.notaccepting")
        : Unsupported is not null ? T("t.idle.oldwin") : T("t.idle.nomotor");

    public string DriverTitle => Unsupported is not null ? T("t.motor.title.old")
        : Installing ? T("t.motor.title.installing") : T("t.motor.title.missing");

    /// <summary>
    /// Status text is left alone during an install, because the install progress writes it then. A
    /// failed install's message takes precedence over the unsupported reason and the generic needed
    /// text.
    /// </summary>
    void CheckDriver()
    {
        DriverInstalled = _usbip.IsInstalled;
        if (!Installing)
        {
            DriverStatus = DriverInstalled ? Demo.Or(T("t.motor.ready"))
                : _installError ?? Unsupported ?? T("t.motor.needed");
        }

        FooterDriver = DriverInstalled ? Demo.Or(T("t.motor.footer.ready")) : Unsupported is null ? T("t.motor.footer.missing") : T("t.motor.footer.oldwin");
        OnPropertyChanged(nameof(IdleWarning));
    }

    string? _installError;

    /// <summary>
    /// Progress is created here, so its callbacks post back to this context while the installer
    /// reports. The install runs with CancellationToken.None, so shutdown does not stop it.
    /// </summary>
    async Task InstallDriverAsync()
    {
        Installing = true;
        _installError = null;
        var progress = new Progress<string>(s => DriverStatus = s);
        try
        {
            await ComponentInstaller.InstallTechnicianAsync(progress, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Kept so the driver status shows why the install failed.
            _installError = ex.Message;
            Log.Add(LogKind.Error, T("t.log.motor.failed", "error", ex.Message));
        }
        finally
        {
            Installing = false;
            CheckDriver();
            if (DriverInstalled)
            {
                Log.Add(LogKind.Success, T("t.log.motor.installed", "product", ComponentInstaller.ProductName));
                // Installing the motor completes what people intended already: receiving
                // requests on its own instead of making them find a second switch.
                if (_settings.Accepting && !_client.Accepting)
                {
                    _client.SetAccepting(true);
                }
                OnPropertyChanged(nameof(Accepting));
                OnPropertyChanged(nameof(AutoAccept));
            }
            Refresh();
        }
    }

    // ---- reflect what the client knows ---------------------------------------

    void Refresh()
    {
        // Maps the three link states to text and tone. Any state other than online or connecting
        // counts as offline.
        var link = _client.Link;
        LinkText = link switch { LinkState.Online => T("t.link.online"), LinkState.Connecting => T("t.link.connecting"), _ => T("t.link.offline") };
        LinkTone = link switch { LinkState.Online => "ok", LinkState.Connecting => "warn", _ => "error" };

        OnPropertyChanged(nameof(Username));
        OnPropertyChanged(nameof(ServerText));
        OnPropertyChanged(nameof(Stopped));
        OnPropertyChanged(nameof(StoppedText));
        OnPropertyChanged(nameof(CanReconnect));
        OnPropertyChanged(nameof(RequestAccepted));
        OnPropertyChanged(nameof(DaysLeftText));
        OnPropertyChanged(nameof(ExpiresText));
        // The warning is logged the first time the client asks for a password change and never
        // again in this panel.
        if (_client.MustChangePassword && !_mustChangeSaid)
        {
            _mustChangeSaid = true;
            Log.Add(LogKind.Warning, T("t.account.mustchange"));
        }
        OnPropertyChanged(nameof(ExpiryTone));
        OnPropertyChanged(nameof(ExpiringSoon));
        OnPropertyChanged(nameof(Accepting));
        OnPropertyChanged(nameof(PublicName));
        OnPropertyChanged(nameof(Whatsapp));
        OnPropertyChanged(nameof(ProfileUrl));
        OnPropertyChanged(nameof(ProfileLinkText));
        OnPropertyChanged(nameof(HasProfile));
        // A new version from the client is downloaded once. _updateTried blocks repeats on later
        // Refresh calls.
        if (_client.Update is { } u && u.Version != _updateTried && Installer.Enabled)
        {
            _updateTried = u.Version;
            _ = DownloadUpdateAsync(u);
        }

        var sessions = _client.Sessions;
        // A machine keeps its own panel for the whole session — but a request that came in asking
        // for a second one has to be answered here too.
        _request = _client.Pending;
        SyncTabs(sessions);
        var session = _selectedId is null ? null : sessions.FirstOrDefault(s => s.Id == _selectedId);

        var previous = Mode;
        // Priority order: offline wins, then an open selected session, then a pending request,
        // then idle. A request arriving during a session leaves the mode at Session and shows only
        // the banner.
        Mode = _client.Link != LinkState.Online ? PanelMode.Offline : session is not null ? PanelMode.Session : _request is not null ? PanelMode.Request : PanelMode.Idle;
        if (_request is null)
        {
            Disarm();
        }
        OnPropertyChanged(nameof(ShowRequestBanner));

        // One session just ended: what it cost and how the cloud rated it.
        var ended = _client.LastSummary;
        // The recap and the ended sound fire once per new summary. The sound plays only if the
        // panel was in Session mode before this pass.
        if (ended is not null && !ReferenceEquals(ended, _seenSummary))
        {
            _seenSummary = ended;
            RefreshLastSession();
            if (previous == PanelMode.Session)
            {
                Sounds.Play(Sound.Ended);
            }
        }

        // The update goes in the moment the last session or request ends.
        if (UpdateReady && !Busy && previous is (PanelMode.Request or PanelMode.Session))
        {
            RestartRequested?.Invoke();
        }

        // Offline splits on whether the client stopped, and Request on whether it was already
        // accepted. Idle becomes unavailable when the driver is missing or accepting is off.
        var (title, tone, hint) = Mode switch
        {
            PanelMode.Offline when Stopped => (T("t.st.stopped"), "error", T("t.st.stopped.hint")),
            PanelMode.Offline => (T("t.st.offline"), "error", T("t.st.offline.hint")),
            PanelMode.Request when RequestAccepted => (T("t.st.request"), "info", T("t.st.request.accepted")),
            PanelMode.Request => (T("t.st.request"), "info", T("t.st.request.hint")),
            PanelMode.Session => (T("t.st.busy"), "warn", sessions.Count > 1 ? T("t.st.busy.many", "n", sessions.Count) : T("t.st.busy.hint")),
            _ when !DriverInstalled => (T("t.st.unavailable"), "warn", Unsupported is not null ? T("t.st.oldwin.hint") : T("t.st.nomotor.hint")),
            _ when !Accepting => (T("t.st.unavailable"), "warn", T("t.st.notaccepting.hint")),
            _ => (T("t.st.available"), "ok", T("t.st.available.hint")),
        };
        StateTitle = title; StateTone = tone; StateHint = hint;

        if (_request is not null)
        {
            // The countdown total is taken only once per request id. For example, a deadline 30 s
            // away at first sight gives 30, so 15 s left later reads 50%.
            if (_request.Id != _requestId)
            {
                _requestId = _request.Id;
                _requestTotal = Math.Max(1, (_request.Deadline - DateTimeOffset.Now).TotalSeconds);
            }
            RequestName = string.IsNullOrWhiteSpace(_request.Peer.Name) ? T("t.last.noname") : _request.Peer.Name;
            RequestNote = Dash(_request.Peer.Note);
            RequestClientId = Dash(_request.Peer.Id);
        }

        if (session is not null)
        {
            _sessionStart = session.Started;
            ClientName = string.IsNullOrWhiteSpace(session.Peer.Name) ? T("t.last.noname") : session.Peer.Name;
            ClientNote = (session.Peer.Note ?? "").Trim();
            ClientId = Dash(session.Peer.Id);
        }
        else
        {
            _sessionStart = null;
        }

        // Screen state follows the selected session. With none selected, viewing is disabled and
        // the phase is None.
        CanViewScreen = session?.ScreenAllowed ?? false;
        _screenPhase = session?.Screen ?? ScreenPhase.None;
        _screenControl = session?.ScreenControlAllowed ?? false;
        OnPropertyChanged(nameof(ScreenButtonText));
        OnPropertyChanged(nameof(ScreenButtonTip));

        // A screen window whose session is gone would otherwise stay behind, claiming a screen
        // for a session that is already over.
        foreach (var gone in _screens.Keys.Where(k => sessions.All(x => x.Id != k)).ToList())
        {
            if (_screens.Remove(gone, out var stale))
            {
                stale.CloseSilently();
            }
        }

        // Diagnostics follow the selected session, or the first one when none is selected.
        var viewed = session ?? sessions.FirstOrDefault(); // the diagnostics follow the visible machine
        DiagCloud.Update(_client.Username ?? _session.Username, viewed?.Peer.Name?.Trim() ?? "", viewed?.Peer.Id ?? "", viewed?.Id ?? "", null);

        SyncDevices(session);
        // Tick runs at once so countdowns, the session clock and the meter reflect this pass
        // without waiting for the timer.
        Tick();
        CommandManager.InvalidateRequerySuggested();
    }

    static string Dash(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

    /// <summary>
    /// Rows are shown for devices that are wanted, present, waiting for permission, or reporting
    /// the motor_down issue. Everything else is hidden.
    /// </summary>
    void SyncDevices(SessionView? session)
    {
        var views = (session?.Devices ?? Array.Empty<DeviceView>())
            .Where(v => v.Want || v.Info.Present || v.Info.NeedsPermission || v.Info.Issue == "motor_down")
            .ToList();

        // When the session changes, the rows and sounded errors start over, and _mounted is seeded
        // with the current count, so switching tabs does not play the mount sound.
        if (session?.Id != _devicesFor)
        {
            _devicesFor = session?.Id;
            Devices.Clear();
            _soundedErrors.Clear();
            _mounted = views.Count(v => v.Mounted);
        }

        // Anything gone: it was unplugged, or this device is no longer shared at all.
        for (var i = Devices.Count - 1; i >= 0; i--)
        {
            if (views.All(v => v.Info.BusId != Devices[i].BusId))
            {
                Devices.RemoveAt(i);
            }
        }

        // Aligns row order with the views without recreating rows. Example: views [A, B, C] over
        // rows [C, A] moves A to 0, inserts B at 1, and leaves C at 2.
        for (var i = 0; i < views.Count; i++)
        {
            var v = views[i];
            var at = -1;
            for (var j = 0; j < Devices.Count; j++)
            {
                if (Devices[j].BusId == v.Info.BusId)
                {
                    at = j;
                    break;
                }
            }

            DeviceRow row;
            if (at < 0)
            {
                row = new DeviceRow(v.Info.BusId, Toggle, OpenConsoleFor);
                Devices.Insert(Math.Min(i, Devices.Count), row);
            }
            else
            {
                row = Devices[at];
                var wanted = Math.Min(i, Devices.Count - 1);
                if (at != wanted)
                {
                    Devices.Move(at, wanted);
                }
            }

            // A device waiting for permission counts as present. An absent device shows the
            // empty-port text and Unknown kind whatever its ids say.
            var present = v.Info.Present || v.Info.NeedsPermission;
            var detected = UsbModes.Detect(v.Info.Vid, v.Info.Pid, v.Info.Description);
            row.Description = v.Info.Issue switch
            {
                "empty" => T("t.dev.emptyport"),
                "motor_down" => T("t.dev.motordown"),
                _ => present ? v.Info.Description : T("t.dev.emptyport"),
            };
            // What this thing is — ADB / fastboot / EDL / MTP — so a phone can be told from its bootloader.
            row.Kind = present ? detected.Kind : UsbKind.Unknown;
            row.ModeLine = present ? detected.Name + "  ·  " : "";
            row.VidPid = v.Info.VidPid;
            row.Want = v.Want;
            row.Mounted = v.Mounted;
            row.SupportsConsole = present
                && AdbFastbootConsole.SupportsAdbOrFastboot(detected.Kind);

            // The error text is kept only for the Failed state; any other state clears it.
            row.Error = v.State == MountState.Failed ? v.Error ?? "" : "";
            (row.StateText, row.Tone) = v.State switch
            {
                MountState.Mounted => (T("t.dev.st.mounted"), "ok"),
                MountState.Mounting => (T("t.dev.st.mounting"), "info"),
                MountState.WaitingForDevice => (T("t.dev.st.waiting"), "warn"),
                MountState.Failed => (T("t.dev.st.error"), "error"),
                MountState.Available => (T("t.dev.st.available"), "idle"),
                MountState.Queued => (T("t.dev.st.requested"), "info"),
                MountState.NotShared => (T("t.dev.st.notshared"), "warn"),
                MountState.Denied => (T("t.dev.st.denied"), "error"),
                _ => (T("t.dev.st.empty"), "idle"),
            };

            row.ActionText = T(v.Info.NeedsPermission ? "t.ask" : "t.mount");
            row.StopText = T(v.State == MountState.Queued ? "common.cancel" : "t.unmount");
            // A wanted row can always be stopped. Starting needs a present or permission-pending
            // device and an installed driver.
            row.CanToggle = v.Want || ((v.Info.Present || v.Info.NeedsPermission) && DriverInstalled);
            row.Busy = v.State is MountState.Mounting or MountState.Queued;
        }

        OnPropertyChanged(nameof(HasDevices));
        OnPropertyChanged(nameof(DevicesBadge));

        var mounted = views.Count(v => v.Mounted);

        // A device was plugged in for somebody: a distinct tone for news, not the alert.
        if (session is not null && mounted > _mounted)
        {
            Sounds.Play(Sound.Done);
        }

        // A device that will not mount: the technician has to know, and they may not be staring at
        // this panel. Once per failure, not every couple of seconds for as long as it lasts.
        var newError = false;
        // Entries for devices no longer listed are forgotten. A mounted device or one without an
        // error clears its entry. A Failed device alerts only when its reason is new for that bus
        // id.
        foreach (var gone in _soundedErrors.Keys.Where(k => views.All(v => v.Info.BusId != k)).ToList())
        {
            _soundedErrors.Remove(gone);
        }
        foreach (var v in views)
        {
            if (v.Mounted || v.Error is null)
            {
                _soundedErrors.Remove(v.Info.BusId);
            }
            else if (v.State == MountState.Failed && v.Error is { } reason && (!_soundedErrors.TryGetValue(v.Info.BusId, out var said) || said != reason))
            {
                _soundedErrors[v.Info.BusId] = reason;
                newError = true;
            }
        }
        if (session is null)
        {
            // A machine that reconnects usually gets the same bus ids back: the cue must not
            // survive the session, or its first failing device would never say a word again.
            _soundedErrors.Clear();
        }
        if (newError)
        {
            Sounds.Play(Sound.Alert);
        }
        _mounted = mounted;

        // Both halves pick singular or counted text, for example "3 devices · 1 mounted" in
        // whatever language is active. It is empty without a session.
        DevicesCount = session is null ? "" : (views.Count == 1 ? T("t.devcount.one") : T("t.devcount.many", "n", views.Count)) + " · " + (mounted == 1 ? T("t.mounted.one") : T("t.mounted.many", "n", mounted));
        EmptyText = session is null ? T("t.empty.nosession") : T("t.empty.noshare");

        SyncConsoleState(session, views);
    }

    /// <summary>
    /// Picks the device the console talks to and auto-opens the console for each newly mounted
    /// device that speaks adb or fastboot.
    /// </summary>
    void SyncConsoleState(SessionView? session, IReadOnlyList<DeviceView> views)
    {
        // Collected across every session, not only the selected one, so switching tabs does not
        // forget which mounts already announced themselves.
        var liveMountedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in _client.Sessions)
        {
            foreach (var d in s.Devices.Where(x => x.Mounted))
            {
                liveMountedKeys.Add($"{s.Id}:{d.Info.BusId}:{d.Info.Vid}:{d.Info.Pid}");
            }
        }
        _autoOpenedMounts.RemoveWhere(k => !liveMountedKeys.Contains(k));

        DeviceView? anchor = null;
        ConsoleTool toolTarget = ConsoleTool.Adb;
        if (session is not null)
        {
            // The technician's pick wins when that device is mounted and supported. Otherwise the
            // first supported mounted device becomes the target.
            var anchored = views.FirstOrDefault(x =>
                x.Mounted
                && _consolePicked == session.Id + ":" + x.Info.BusId
                && AdbFastbootConsole.SupportsAdbOrFastboot(UsbModes.Detect(x.Info.Vid, x.Info.Pid, x.Info.Description).Kind));

            foreach (var v in views.Where(x => x.Mounted))
            {
                var detected = UsbModes.Detect(v.Info.Vid, v.Info.Pid, v.Info.Description);
                if (!AdbFastbootConsole.SupportsAdbOrFastboot(detected.Kind))
                {
                    continue;
                }
                var tool = detected.Kind == UsbKind.Fastboot ? ConsoleTool.Fastboot : ConsoleTool.Adb;
                anchor ??= anchored ?? v;
                if (anchor == v)
                {
                    toolTarget = tool;
                }

                // The key includes vid and pid, so a device that re-enumerates on the same port
                // with different ids counts as a new mount and announces itself again.
                var autoKey = $"{session.Id}:{v.Info.BusId}:{v.Info.Vid}:{v.Info.Pid}";
                if (!_autoOpenedMounts.Add(autoKey))
                {
                    continue;
                }

                SetConsoleTool(tool);
                IsConsoleTab = true;
                var devLabel = string.IsNullOrWhiteSpace(v.Info.Description)
                    ? v.Info.VidPid
                    : v.Info.Description;
                AddConsole(LogKind.Success, T(tool == ConsoleTool.Fastboot ? "t.con.ready.fastboot" : "t.con.ready.adb",
                    "device", devLabel, "port", v.Info.BusId));
                FocusConsoleRequested?.Invoke();
            }
        }

        if (anchor is not null)
        {
            // Set again after the loop, because announcing a later device may have switched to
            // that device's tool instead of the target's.
            SetConsoleTool(toolTarget);
            var kind = UsbModes.Detect(anchor.Info.Vid, anchor.Info.Pid, anchor.Info.Description);
            var devName = string.IsNullOrWhiteSpace(anchor.Info.Description)
                ? anchor.Info.VidPid
                : anchor.Info.Description;
            _consoleDeviceBusId = anchor.Info.BusId;
            _consoleDeviceVid = anchor.Info.Vid;
            _consoleDevicePid = anchor.Info.Pid;
            ConsoleDeviceName = devName;
            ConsoleDeviceMeta = kind.Name + "  ·  " + anchor.Info.VidPid + T("t.port") + anchor.Info.BusId;
            ConsoleDeviceKind = kind.Kind;
            ConsoleReady = true;
            ConsoleStatusTone = toolTarget == ConsoleTool.Fastboot ? "info" : "ok";
            ConsoleStatusText = T(toolTarget == ConsoleTool.Fastboot ? "t.con.status.fastboot" : "t.con.status.adb");
        }
        else
        {
            // With no target, the device fields and status are emptied and ConsoleReady turns
            // false. That also disables Unmount and stops device hints from going to console
            // commands.
            _consoleDeviceBusId = "";
            _consoleDeviceVid = "";
            _consoleDevicePid = "";
            ConsoleDeviceName = "";
            ConsoleDeviceMeta = "";
            ConsoleReady = false;
            ConsoleStatusText = "";
        }

        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// A wanted row is unmounted, which also withdraws a queued request. Mounting needs the driver,
    /// and only logs a warning without it.
    /// </summary>
    void Toggle(DeviceRow row)
    {
        if (_selectedId is not { } id)
        {
            return;
        }
        if (row.Want)
        {
            _client.Unmount(id, row.BusId);
            return;
        }
        if (!DriverInstalled)
        {
            Log.Add(LogKind.Warning, T("t.log.motor.first"));
            return;
        }
        _client.Mount(id, row.BusId);
    }

    void Tick()
    {
        // Seconds are rounded up, so 12.3 s left shows "13 s", and never drop below 0. Progress is
        // the remaining share of _requestTotal, clamped to 0–100.
        if (_request is { } r)
        {
            var left = r.Deadline - DateTimeOffset.Now;
            RequestSeconds = $"{Math.Max(0, (int)Math.Ceiling(left.TotalSeconds))} s";
            RequestProgress = Math.Clamp(left.TotalSeconds / _requestTotal * 100, 0, 100);
        }

        // Letting the second click wait too long disarms the block.
        if (_blockArmedAt is { } armed && DateTimeOffset.Now - armed > TimeSpan.FromSeconds(5))
        {
            Disarm();
        }

        // A request past its deadline is dropped right away.
        if (_request is { } stale && DateTimeOffset.Now > stale.Deadline)
        {
            _client.ExpireStaleRequest();
        }

        // Look for an update every five minutes while idle.
        if (Mode == PanelMode.Idle && !UpdateReady && !_downloadingUpdate
            && DateTimeOffset.Now - _lastAutoUpdateCheck > TimeSpan.FromMinutes(5))
        {
            _ = CheckUpdateAutoAsync();
        }

        // The motor is checked every 20 ticks of the clock, not every tick.
        if (++_driverTicks % 20 == 0 && !Installing && DriverInstalled && !_usbip.IsInstalled)
        {
            CheckDriver();
            if (_client.Accepting)
            {
                _client.SetAccepting(false);
            }
            Log.Add(LogKind.Warning, T("t.log.motor.gone", "product", ComponentInstaller.ProductName));
            OnPropertyChanged(nameof(Accepting));
            OnPropertyChanged(nameof(AutoAccept));
            Refresh();
        }

        if (_sessionStart is { } t)
        {
            SessionClock = Desktop.Duration(DateTimeOffset.Now - t);
        }

        // Every fourth tick, about once a second, takes a signal and traffic reading.
        if (++_meterTicks % 4 != 0) // about one reading a second
        {
            return;
        }
        UpdateSignal(_client.Signal);
        if (_client.TrafficOf(_selectedId) is { } meter)
        {
            meter.Sample();
            TrafficHistory = meter.History;
            TrafficRate = TrafficMeter.Rate(meter.PerSecond);
            TrafficTotal = $" · {TrafficMeter.Size(meter.Total)}";
            // More than 512 B/s counts as transferring. Below that, it reads idle if anything is
            // mounted, otherwise nothing mounted.
            TrafficState = meter.PerSecond > 512 ? Text.T("meter.transferring")
                : _mounted > 0 ? Text.T("meter.idle") : Text.T("meter.nothing.mounted");
            TrafficTone = meter.PerSecond > 512 ? "ok" : "idle";
        }
        else if (TrafficHistory.Length > 0)
        {
            TrafficHistory = [];
            TrafficRate = "0 B/s"; TrafficTotal = "";
            TrafficState = Text.T("meter.nothing.mounted");
            TrafficTone = "idle";
        }
    }
}
