/*
 * Runs the technician side of a remote USB session service. It keeps one control connection to a
 * relay server and reconnects with backoff, and it turns the server's messages into local state
 * for several customer sessions at once. Each session opens a local TCP listener that a
 * USB-over-IP engine connects to, and every accepted connection is forwarded to the customer's
 * machine over a data channel: a direct dial, a dial through an assigned data node, or a substream
 * of a shared multiplexed tunnel. A per-session attach loop decides when wanted devices are
 * attached, while device-list updates, unmounts and disconnects change per-device flags under the
 * single lock `_gate`. Screen viewing runs as its own per-session phase machine, and the UI learns
 * of changes through events and snapshot views.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using TorvaLin.Agent;
using TorvaLin.Agent.Customer;
using TorvaLin.Shared;
using TorvaLin.Shared.Net;
using TorvaLin.Shared.Protocol;
using TorvaLin.Shared.Screen;
using TorvaLin.Shared.UsbIp;

namespace TorvaLin.Agent.Technician;

/// <summary>
/// Connection, request and session state is guarded by `_gate`. Most methods take the lock only to
/// read or change that state, and send messages, raise events and start detaches after releasing
/// it.
/// </summary>
public sealed class TechnicianClient
{
    private readonly TechnicianOptions _o;
    /// <summary>
    /// The live control connection, or null while offline. It is published only after a welcome
    /// reply and cleared in RunLoopAsync's finally block.
    /// </summary>
    private ControlConnection? _conn;
    /// <summary>
    /// The endpoint that last answered with a welcome. It is passed back to ConnectAnyAsync on
    /// reconnects and used as the fallback route for data channels.
    /// </summary>
    private ServerEndpoint? _endpoint;
    /// <summary>
    /// Rotating offset into the local port range, so consecutive sessions start probing at
    /// different ports.
    /// </summary>
    private int _portCursor;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange while RunAsync is active, so a second concurrent call
    /// returns at once.
    /// </summary>
    private int _running;
    /// <summary>
    /// The single waiter for an `account_link` reply. A newer AccountLinkAsync call replaces it,
    /// and the dispatch loop takes and clears it.
    /// </summary>
    private TaskCompletionSource<Msg>? _linkReply;
    /// <summary>
    /// Set by ShutdownAsync. From then on, incoming requests are declined on arrival and never
    /// reach `_pending`.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Cancels the latency-probe loop of the previous `nodes` message when a new node list arrives.
    /// </summary>
    private CancellationTokenSource? _probeCts;
    /// <summary>
    /// True when the server announced at least one data node. WarmTunnelAsync then briefly waits
    /// for a node assignment before opening the tunnel.
    /// </summary>
    private bool _hasDataNodes;
    /// <summary>
    /// The number of consecutive screen-channel failures ViewScreenAsync tolerates before it gives
    /// up on the view.
    /// </summary>
    private const int ScreenRetries = 3;

    /// <summary>
    /// A session object counts as live only while the dictionary still maps its id to this exact
    /// instance. A session that was ended and restarted under the same id gets a new object, so
    /// background tasks holding the old one see false and stop. Callers hold `_gate`.
    /// </summary>
    private bool Live(SessionState s) => _sessions.TryGetValue(s.Id, out var current) && ReferenceEquals(current, s);

    /// <summary>
    /// With an id, returns that session or null. With null, returns the oldest session by start
    /// time, which is what the overloads without a session id act on. Callers hold `_gate`.
    /// </summary>
    private SessionState? Pick(string? id) =>
        id != null ? _sessions.GetValueOrDefault(id) : _sessions.Values.OrderBy(x => x.Started).FirstOrDefault();

    private readonly object _gate = new();
    private readonly Dictionary<string, SessionState> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Incoming requests in arrival order. The first entry is the one that Pending, RequestAccepted
    /// and the parameterless Answer act on.
    /// </summary>
    private readonly List<IncomingRequest> _pending = new();
    /// <summary>
    /// Ids of pending requests the technician accepted. They stay in `_pending` until
    /// session_started consumes them or they are cancelled or expire.
    /// </summary>
    private readonly HashSet<string> _accepted = new(StringComparer.Ordinal);
    /// <summary>
    /// Every background detach is chained here with Task.WhenAll, so ShutdownAsync can wait for all
    /// detaches queued so far with a single await.
    /// </summary>
    private Task _lastDetach = Task.CompletedTask;
    /// <summary>
    /// Lowercased vendor ids that enable auto-mount. SetWatched replaces the whole set rather than
    /// mutating it.
    /// </summary>
    private HashSet<string> _watched = new(StringComparer.Ordinal);

    public TechnicianClient(TechnicianOptions options)
    {
        _o = options;
        // Starts from the configured value. The hello sends it, and a welcome carrying its own
        // accepting flag overrides it.
        Accepting = options.Accepting;
    }

    public LinkState Link { get; private set; }
    public string? Username { get; private set; }
    public DateTimeOffset? ExpiresAt { get; private set; }
    public bool Accepting { get; private set; }
    public ServerEndpoint? Endpoint { get { lock (_gate) return _endpoint; } }
    public int? Credits { get; private set; }
    public bool MustChangePassword { get; private set; }
    public string? PublicName { get; private set; }
    public string? Whatsapp { get; private set; }
    public string? ProfileUrl { get; private set; }

    public static string DeviceBusyText => Text.T("t.err.busy");
    /// <summary>
    /// Copies the connection reference under the lock and then snapshots its quality outside it.
    /// While offline, this yields LinkSnapshot.None.
    /// </summary>
    public LinkSnapshot Signal
    {
        get
        {
            ControlConnection? conn;
            lock (_gate) conn = _conn;
            return conn?.Quality.Snapshot() ?? LinkSnapshot.None;
        }
    }

    public UpdateInfo? Update { get; private set; }
    public IncomingRequest? Pending { get { lock (_gate) return _pending.FirstOrDefault(); } }
    /// <summary>
    /// Returns a copy, so callers can enumerate it while the dispatch loop keeps changing
    /// `_pending`.
    /// </summary>
    public IReadOnlyList<IncomingRequest> Requests { get { lock (_gate) return [.. _pending]; } }

    public TrafficMeter? Traffic { get { lock (_gate) return Pick(null)?.Traffic; } }
    public TrafficMeter? TrafficOf(string? sessionId) { lock (_gate) return Pick(sessionId)?.Traffic; }

    public event Action? Changed;
    public event Action<LogKind, string>? Log;
    public event Action<IncomingRequest>? RequestReceived;
    public event Action<string, string>? AccountRejected;
    public event Action<ChatLine>? ChatReceived;
    public event Action<string, int>? Rated;

    public SessionSummary? LastSummary { get; private set; }
    public int? LastRating { get; private set; }

    public bool SendChat(string text) => SendChat(null, text);
    public bool SendChat(string? sessionId, string text)
    {
        // Trims the message and rejects empty text. Longer messages are cut to 500 characters, so
        // a 700-character message sends only its first 500.
        var body = (text ?? "").Trim();
        if (body.Length == 0) return false;
        if (body.Length > 500) body = body[..500];
        SessionState? s;
        ControlConnection? conn;
        lock (_gate)
        {
            conn = _conn;
            s = Pick(sessionId);
        }
        // Returns false when offline or when no session matches. True only means the message was
        // handed to the connection, not that it was delivered.
        if (conn == null || s == null) return false;
        conn.Send(new Msg { Type = "chat", SessionId = s.Id, Text = body });
        return true;
    }

    public bool SendGuide(Guide guide) => SendGuide(null, guide);
    public bool SendGuide(string? sessionId, Guide guide)
    {
        ControlConnection? conn;
        SessionState? s;
        lock (_gate)
        {
            conn = _conn;
            s = Pick(sessionId);
        }
        if (conn == null || s == null) return false;
        // Only the guide id is sent. The technician sees a local log entry and a system chat line
        // tagged with the session, because no echo of this message is handled.
        conn.Send(new Msg { Type = "guide", SessionId = s.Id, Guide = guide.Id });
        Say(LogKind.Info, Text.T("t.log.guide", ["guide", guide.Short]));
        ChatReceived?.Invoke(new ChatLine("system", Text.T("t.chat.guide", ["guide", guide.Short]), DateTimeOffset.Now) { SessionId = s.Id });
        return true;
    }

    public SessionView? Session { get { lock (_gate) { var s = Pick(null); return s != null ? View(s) : null; } } }

    public IReadOnlyList<SessionView> Sessions { get { lock (_gate) return [.. _sessions.Values.OrderBy(s => s.Started).Select(View)]; } }
    /// <summary>
    /// Looks up by exact id only. Unlike Pick, it does not fall back to the oldest session.
    /// </summary>
    public SessionView? SessionById(string? sessionId) { lock (_gate) { var s = _sessions.GetValueOrDefault(sessionId!); return s != null ? View(s) : null; } }

    /// <summary>
    /// A port counts as empty when nothing is plugged in, no permission is pending, and the issue
    /// is absent or exactly "empty".
    /// </summary>
    private static bool IsEmptyPort(DeviceInfo i) => !i.Present && !i.NeedsPermission && i.Issue is null or "empty";

    private static SessionView View(SessionState s)
    {
        // Hides empty ports unless the technician still wants them, then sorts by state: mounted
        // 0, present and wanted 1, present and usable 2, waiting for permission 3, everything else
        // 4, with ties ordered by bus id. For example, a mounted device on 1-4 is listed before a
        // merely present one on 1-1. Device info is cloned, so the view does not share objects
        // with live state.
        var devs = s.Info.Where(i => !IsEmptyPort(i) || s.Devs.GetValueOrDefault(i.BusId)?.Want == true)
            .Select(i => { var d = s.Devs.GetValueOrDefault(i.BusId); return new DeviceView(i.Clone(), d?.Want == true, d?.Local != null, d?.Attaching == true, d?.Error, d?.Requested == true, d?.Denied == true); })
            .OrderBy(v => v.Mounted ? 0 : v.Info.Present && v.Want ? 1 : v.Info.Present && !v.Info.NeedsPermission ? 2 : v.Info.NeedsPermission ? 3 : 4)
            .ThenBy(v => v.Info.BusId, StringComparer.Ordinal).ToList();
        return new SessionView(s.Id, s.Peer, s.Started, s.Port, devs) { ScreenAllowed = s.Screen, ScreenControlAllowed = s.ScreenControl, Screen = s.ScreenPhase };
    }
    private void Emit() => Changed?.Invoke();
    private void Say(LogKind k, string m) => Log?.Invoke(k, m);

    /// <summary>
    /// Raises Changed only on an actual transition, so repeated Disconnected calls during retries
    /// do not spam the UI.
    /// </summary>
    private void SetLink(LinkState s)
    {
        if (Link == s) return;
        Link = s;
        Emit();
    }

    public string? StoppedReason { get; private set; }
    public string? StoppedCode { get; private set; }
    public async Task RunAsync(CancellationToken ct)
    {
        // The exchange returns the previous value, so only the caller that moved the flag from 0
        // to 1 runs the loop. The stop reason and code are cleared for each new run.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try { StoppedReason = StoppedCode = null; await RunLoopAsync(ct).ConfigureAwait(false); }
        finally { Volatile.Write(ref _running, 0); }
    }

    /// <summary>
    /// The reconnect loop. Each pass connects and serves until the link drops, tears down
    /// everything that belonged to that connection, then waits with exponential backoff. Only a
    /// fatal remote error or cancellation leaves the loop.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken ct)
    {
        var delay = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            SetLink(LinkState.Connecting);
            var wasOnline = false;
            try
            {
                wasOnline = await ConnectionLoopAsync(ct).ConfigureAwait(false);
                if (!ct.IsCancellationRequested) Say(LogKind.Warning, Text.T("t.log.lost"));
            }
            catch (RemoteException ex) when (ex.Fatal)
            {
                // On a fatal error, requests and sessions are dropped first. Account errors are
                // reported only through AccountRejected, which fires after the link state is set;
                // other fatal errors are kept in StoppedReason and StoppedCode and logged.
                lock (_gate) ClearRequests();
                EndAllLocal(Text.T("t.log.closed"));
                if (!Codes.IsAccountError(ex.Code))
                {
                    StoppedReason = ex.Message;
                    StoppedCode = ex.Code;
                    Say(LogKind.Error, ex.Message);
                }
                SetLink(LinkState.Disconnected);
                Emit();
                if (Codes.IsAccountError(ex.Code)) AccountRejected?.Invoke(ex.Code, ex.Message);
                break;
            }
            catch (Exception) when (!ct.IsCancellationRequested) { Say(LogKind.Warning, Text.T("t.log.noserver")); }
            catch (OperationCanceledException) { }
            finally
            {
                lock (_gate) _conn = null;
            }

            // Requests and sessions are tied to the connection that announced them, so every pass
            // drops them before waiting, even after a clean end of stream.
            lock (_gate) ClearRequests();
            EndAllLocal(Text.T("t.log.lostsession"));
            SetLink(LinkState.Disconnected);

            // The delay starts at 1 s and doubles after each wait, capped at 30 s: repeated
            // failures wait 1, 2, 4, 8, 16, 30, 30 s. A pass that reached the welcome resets the
            // delay to 1 s before waiting.
            if (wasOnline) delay = TimeSpan.FromSeconds(1);
            await Util.SafeDelay(delay, ct).ConfigureAwait(false);
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 30));
        }
    }

    /// <summary>
    /// Returns true only after a welcome followed by a clean end of stream. Any error reply,
    /// unexpected message or I/O failure is thrown to RunLoopAsync.
    /// </summary>
    private async Task<bool> ConnectionLoopAsync(CancellationToken ct)
    {
        var (stream, endpoint) = await Tls.ConnectAnyAsync(_o.Servers, Endpoint, ct).ConfigureAwait(false);

        // The hello advertises feature names. The two screen features are included only when a
        // screen codec is configured, and sessions later enable screen support only on that same
        // condition.
        await LineIO.WriteAsync(stream, new Msg
        {
            Type = "hello", Version = 1, Role = "tech", Token = _o.Token, Hwid = _o.Hwid,
            Accepting = Accepting, AppVersion = _o.AppVersion, Lang = Text.Code(Text.Current),
            Features = _o.Codec is not null ? ["data_node", "usb_prefetch", "multi_session", "mux_tunnel", "usb_turbo", "screen", "screen_control"] : ["data_node", "usb_prefetch", "multi_session", "mux_tunnel", "usb_turbo"]
        }, ct).ConfigureAwait(false);

        var conn = new ControlConnection(stream, endpoint.ToString());
        // Closing the connection on cancellation is what makes the pending ReceiveAsync return,
        // since it takes no token.
        using var stopRead = ct.Register(conn.Close);

        // A null receive means the server closed the stream before replying.
        var welcome = await conn.ReceiveAsync().ConfigureAwait(false) ?? throw new IOException("el servidor cerró la conexión");

        if (welcome.Type == "error")
        {
            // A version error records update information, with the flag set to true, before the
            // exception is thrown. `Fatal` on the reply decides whether RunLoopAsync stops or
            // retries.
            if (welcome.Code == "version") Update = UpdateInfo.From(welcome, _o.AppVersion, true);
            conn.Close();
            throw new RemoteException(welcome.Code ?? "server_error", welcome.Message ?? "error", welcome.Fatal ?? false);
        }
        if (welcome.Type != "welcome")
        {
            conn.Close();
            throw new InvalidDataException("respuesta inesperada del servidor");
        }

        // The connection is published only after a valid welcome, so senders elsewhere never write
        // on a half-open link.
        lock (_gate)
        {
            _conn = conn;
            _endpoint = endpoint;
        }
        conn.MeasureLatency();
        Username = welcome.Username;
        ExpiresAt = welcome.ExpiresAt;
        Credits = welcome.Credits;
        MustChangePassword = welcome.MustChangePassword ?? false;
        PublicName = welcome.Name;
        Whatsapp = welcome.Whatsapp;
        ProfileUrl = welcome.ProfileUrl;
        Update = UpdateInfo.From(welcome, _o.AppVersion, false);
        // If the server reports its own accepting state, that state replaces the local one.
        if (welcome.Accepting is bool remote) Accepting = remote;
        SetLink(LinkState.Online);
        Say(LogKind.Success, Text.T("t.log.connected", ["node", endpoint, "user", Username]));

        try
        {
            // Messages are handled one at a time on this loop, so handlers see them in server
            // order. Unknown types fall through the switch and are ignored, and a null receive
            // ends the loop normally.
            while (true)
            {
                var m = await conn.ReceiveAsync().ConfigureAwait(false);
                if (m is null) break;
                switch (m.Type)
                {
                    case "request": OnRequest(m); break;
                    case "request_cancelled": OnRequestCancelled(m); break;
                    case "session_started": OnSessionStarted(m); break;
                    case "nodes": OnNodes(conn, endpoint, m.Nodes!); break;
                    // Rotates the session's data node while it runs. A previous node failure is
                    // cleared, NodeReady is completed for WarmTunnelAsync, and for tunnel sessions
                    // a move of the warm tunnel to the new node starts outside the lock.
                    case "session_node":
                    {
                        SessionState? warm = null;
                        lock (_gate)
                        {
                            if (m.SessionId is not null && _sessions.TryGetValue(m.SessionId, out var ss) && m.Node is not null)
                            {
                                ss.Node = m.Node;        // rotación para las conexiones nuevas
                                ss.NodeFailed = false;   // un fallo anterior no se aplica al nodo nuevo
                                ss.NodeReady.TrySetResult();
                                if (ss.Mux) warm = ss;
                            }
                        }
                        if (m.Node is not null) Diag.Note($"Sesión: datos por {m.Node.Name}");
                        if (warm is not null) _ = UpgradeTunnelAsync(warm, m.Node!);
                        break;
                    }
                    case "devices":   OnDevices(m); break;
                    case "device_answer": OnDeviceAnswer(m); break;
                    case "screen_answer": OnScreenAnswer(m); break;
                    case "screen_stop":   OnScreenStop(m); break;
                    case "session_ended" when m.SessionId is not null: EndLocal(m.SessionId, m.Reason ?? Text.T("t.log.sessionover")); break;
                    // The waiting AccountLinkAsync call is handed this reply, and the slot is
                    // cleared so a later duplicate reply finds no waiter.
                    case "account_link":
                        TaskCompletionSource<Msg>? waiter;
                        lock (_gate) { waiter = _linkReply; _linkReply = null; }
                        waiter?.TrySetResult(m);
                        break;
                    case "notice" when !string.IsNullOrWhiteSpace(m.Message): Say(LogKind.Warning, m.Message); break;
                    case "chat": OnChat(m); break;
                    // Only ratings of 1 to 5 are accepted. LastRating changes only when the rating
                    // matches the session of the latest summary, but the event fires for any
                    // session.
                    case "rated" when m.Stars is >= 1 and <= 5:
                        if (LastSummary?.SessionId == m.SessionId) LastRating = m.Stars;
                        Say(LogKind.Success, Text.T("t.log.rated", ["n", m.Stars]));
                        Rated?.Invoke(m.SessionId ?? "", m.Stars!.Value); Emit(); break;
                    // An error mid-stream is thrown. The catch below closes the connection and
                    // rethrows, so RunLoopAsync sees the error and treats it as fatal or
                    // retryable.
                    case "error": throw new RemoteException(m.Code ?? "server_error", m.Message ?? "error", m.Fatal ?? false);
                }
            }
        }
        catch { conn.Close(); throw; }

        return true;
    }

    /// <summary>
    /// Only asks the server to log out. Any disconnect that follows comes through the normal
    /// receive loop.
    /// </summary>
    public void Logout()
    {
        ControlConnection? conn;
        lock (_gate) conn = _conn;
        conn?.Send(new Msg { Type = "logout" });
    }

    /// <summary>
    /// Waits up to 10 s for the reply. If the token is cancelled, the delay task finishes first and
    /// the call reports "no answer" rather than throwing. It returns the URL with an empty error
    /// only when the reply code is "ok" and a URL is present.
    /// </summary>
    public async Task<(string? Url, string Error)> AccountLinkAsync(CancellationToken ct = default)
    {
        var tcs = new TaskCompletionSource<Msg>(TaskCreationOptions.RunContinuationsAsynchronously);
        ControlConnection? c;
        lock (_gate) { c = _conn; _linkReply = tcs; }
        if (c is null) return (null, Text.T("t.profile.nolink"));
        c.Send(new Msg { Type = "account_link" });
        if (await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(10), ct)).ConfigureAwait(false) != tcs.Task)
            return (null, Text.T("t.profile.noanswer"));
        var reply = await tcs.Task.ConfigureAwait(false);
        return reply.Code == "ok" && reply.Url is { } u ? (u, "") : (null, reply.Message ?? Text.T("t.profile.noanswer"));
    }

    /// <summary>
    /// A missing peer id is derived from the request id, and the deadline defaults to 45 s when the
    /// server gives none. While shutting down, the request is declined right away and is neither
    /// shown nor logged.
    /// </summary>
    private void OnRequest(Msg m)
    {
        var peer = m.Peer ?? new PeerInfo();
        if (peer.Id.Length == 0) peer.Id = PeerInfo.ClientIdFrom(m.RequestId);
        var request = new IncomingRequest(m.RequestId ?? "", peer, DateTimeOffset.Now.AddSeconds(m.TimeoutSeconds ?? 45));
        ControlConnection? conn;
        bool closing;
        lock (_gate)
        {
            closing = _closing;
            conn = _conn;
            if (!closing) _pending.Add(request);
        }
        if (closing)
        {
            conn?.Send(new Msg { Type = "answer", RequestId = request.Id, Accept = false });
            return;
        }
        Say(LogKind.Info, Text.T("t.log.request", ["who", Describe(request.Peer)]));
        Emit();
        RequestReceived?.Invoke(request);
    }

    /// <summary>
    /// Resolves the session with Pick, so a message without a session id goes to the oldest
    /// session. Rate-limit notices become system lines, empty texts are dropped, and every role
    /// other than "tech" is shown as the customer.
    /// </summary>
    private void OnChat(Msg m)
    {
        ChatLine? line = null;
        lock (_gate)
        {
            var s = Pick(m.SessionId);
            if (s != null)
            {
                var when = (m.At ?? DateTimeOffset.UtcNow).ToLocalTime();
                if (m.Code == "rate_limited")
                    line = new ChatLine("system", m.Message ?? Text.T("t.wait"), when) { SessionId = s.Id };
                else if (!string.IsNullOrWhiteSpace(m.Text))
                    line = new ChatLine(m.Role == "tech" ? "tech" : "customer", m.Text, when) { SessionId = s.Id };
            }
        }
        if (line != null) ChatReceived?.Invoke(line);
    }

    /// <summary>
    /// Returns without logging when the id is not pending, so a cancel that arrives after the
    /// request was answered, expired or consumed stays silent.
    /// </summary>
    private void OnRequestCancelled(Msg m)
    {
        lock (_gate)
        {
            if (_pending.RemoveAll(r => r.Id == m.RequestId) == 0) return;
            _accepted.Remove(m.RequestId ?? "");
        }
        Say(LogKind.Warning, m.Reason == "timeout" ? Text.T("t.log.request.expired") : Text.T("t.log.request.cancelled"));
        Emit();
    }

    /// <summary>
    /// Builds "Name · Id (Note)", leaving out the name or the note when blank. With neither, the
    /// result is just the id.
    /// </summary>
    public static string Describe(PeerInfo p)
    {
        var label = string.IsNullOrWhiteSpace(p.Name) ? p.Id : $"{p.Name} · {p.Id}";
        return string.IsNullOrWhiteSpace(p.Note) ? label : $"{label} ({p.Note})";
    }

    public void SetLanguage(Lang lang)
    {
        ControlConnection? conn;
        lock (_gate) conn = _conn;
        conn?.Send(new Msg { Type = "set_lang", Lang = Text.Code(lang) });
    }

    /// <summary>
    /// The local flag changes even while offline, so the next hello carries it. Online, the server
    /// is told immediately.
    /// </summary>
    public void SetAccepting(bool accepting)
    {
        Accepting = accepting;
        ControlConnection? conn;
        lock (_gate) conn = _conn;
        conn?.Send(new Msg { Type = "set_accepting", Accepting = accepting });
        Say(LogKind.Info, Text.T(accepting ? "t.log.accepting.on" : "t.log.accepting.off"));
        Emit();
    }

    /// <summary>
    /// Drops requests whose deadline passed at least 5 s ago. With the default 45 s timeout, a
    /// request goes once this runs 50 s or more after it arrived. A single log line covers any
    /// number of removals.
    /// </summary>
    public void ExpireStaleRequest()
    {
        var n = 0;
        lock (_gate)
        {
            var stale = _pending.Where(r => DateTimeOffset.Now - r.Deadline >= TimeSpan.FromSeconds(5)).ToList();
            foreach (var r in stale) { _pending.Remove(r); _accepted.Remove(r.Id); }
            n = stale.Count;
        }
        if (n == 0) return;
        Say(LogKind.Warning, Text.T("t.log.request.expired"));
        Emit();
    }

    private void ClearRequests()
    {
        _pending.Clear();
        _accepted.Clear();
    }

    public bool RequestAccepted
    {
        get { lock (_gate) return _pending.FirstOrDefault() is { } r && _accepted.Contains(r.Id); }
    }

    public bool IsAccepted(string requestId)
    {
        lock (_gate) return _accepted.Contains(requestId);
    }

    /// <summary>
    /// Acts on the oldest pending request only. With nothing pending it does nothing.
    /// </summary>
    public void Answer(bool accept, bool block = false)
    {
        string? id;
        lock (_gate) id = _pending.FirstOrDefault()?.Id;
        if (id != null) Answer(id, accept, block);
    }

    /// <summary>
    /// Unknown requests and requests already accepted are ignored, so a second accept sends
    /// nothing. A decline removes the request at once; an accept keeps it pending until
    /// session_started matches it.
    /// </summary>
    public void Answer(string requestId, bool accept, bool block = false)
    {
        IncomingRequest? r;
        ControlConnection? conn;
        lock (_gate)
        {
            r = _pending.FirstOrDefault(x => x.Id == requestId);
            conn = _conn;
            if (r is null || _accepted.Contains(r.Id)) return;
            if (!accept) _pending.Remove(r);
            else _accepted.Add(r.Id);
        }
        // Blocking only makes sense with a decline, so an accepted request never carries the block
        // flag.
        block &= !accept;
        // Block is sent only when true and left out otherwise.
        conn?.Send(new Msg { Type = "answer", RequestId = r!.Id, Accept = accept, Block = block ? true : null });
        if (block) Say(LogKind.Warning, Text.T("t.log.blocked", ["who", Describe(r.Peer)]));
        else if (!accept) Say(LogKind.Warning, Text.T("t.log.rejected", ["who", Describe(r.Peer)]));
        Emit();
    }

    /// <summary>
    /// With a null id, ends every session; with an unknown id, ends none. Each ended session is
    /// announced to the server and then torn down locally with the "you ended" reason.
    /// </summary>
    public void EndSession(string? sessionId = null)
    {
        List<string> ids;
        ControlConnection? conn;
        lock (_gate)
        {
            ids = sessionId is null ? [.. _sessions.Keys] : _sessions.ContainsKey(sessionId) ? [sessionId] : [];
            conn = _conn;
        }
        foreach (var id in ids)
        {
            conn?.Send(new Msg { Type = "end_session", SessionId = id });
            EndLocal(id, Text.T("t.log.youended"));
        }
    }

    /// <summary>
    /// The order matters. The closing flag goes first so no new request slips in, then the server
    /// is told to stop offering requests, and then sessions end. `_lastDetach` is read after
    /// EndSession because EndLocal adds detaches to that chain. The wait is capped at 15 s.
    /// </summary>
    public async Task ShutdownAsync()
    {
        ControlConnection? conn;
        Task detach;
        lock (_gate)
        {
            _closing = true;
            conn = _conn;
        }
        conn?.Send(new Msg { Type = "set_accepting", Accepting = false });
        EndSession();
        lock (_gate) detach = _lastDetach;
        await Task.WhenAny(detach, Task.Delay(TimeSpan.FromSeconds(15))).ConfigureAwait(false);
    }

    public bool Mount(string busId) => Mount(null, busId);

    /// <summary>
    /// Refuses unknown or empty ports. Otherwise it bumps the epoch so work from earlier mount or
    /// unmount cycles is ignored, resets retry state, and clears the no-auto and denied flags.
    /// Devices that need permission are requested from the customer instead of being flagged for
    /// immediate attach.
    /// </summary>
    public bool Mount(string? sessionId, string busId)
    {
        SessionState? s;
        string desc;
        bool requested;
        ControlConnection? conn;
        lock (_gate)
        {
            s = Pick(sessionId);
            conn = _conn;
            var info = s?.Find(busId);
            if (s == null || info is null || IsEmptyPort(info)) return false;
            var d = s.Dev(busId);
            d.Epoch++;
            d.Want = true;
            d.Error = null; d.LastTry = DateTimeOffset.MinValue; d.DisconnectGraceUntil = null; d.Failures = 0; d.NoAuto = d.Denied = false;
            requested = d.Requested = info.NeedsPermission;
            desc = info.Description;
        }
        if (requested)
        {
            conn?.Send(new Msg { Type = "device_request", SessionId = s.Id, BusId = busId });
            Say(LogKind.Info, Text.T("t.log.requested", ["device", desc]));
        }
        else Say(LogKind.Info, Text.T("t.log.mounting", ["device", desc, "port", busId]));
        // Wakes the attach loop now instead of after its next timeout.
        s.Poke();
        Emit();
        return true;
    }

    /// <summary>
    /// Applies only to a device with an outstanding permission request. A denial drops the want and
    /// sets Denied for the view; an approval only clears Requested, leaving Want for the attach
    /// loop to act on.
    /// </summary>
    private void OnDeviceAnswer(Msg m)
    {
        bool accept = m.Accept == true;
        string name;
        lock (_gate)
        {
            var s = m.SessionId == null ? null : _sessions.GetValueOrDefault(m.SessionId);
            if (s is null || m.BusId is not { } busId || !s.Devs.TryGetValue(busId, out var d) || !d.Requested) return;
            d.Requested = false;
            if (!accept) { d.Want = false; d.Denied = true; }
            name = s.Find(busId)?.Description ?? busId;
        }
        if (accept) Say(LogKind.Success, Text.T("t.log.allowed", ["device", name]));
        else Say(LogKind.Warning, Text.T("t.log.denied", ["device", name]));
        Emit();
    }

    /// <summary>
    /// Vendor ids are lowercased to match Watches. Each session is rescanned, and only sessions
    /// that gained a wanted device are poked.
    /// </summary>
    public void SetWatched(IEnumerable<string> vids)
    {
        List<SessionState> live;
        lock (_gate)
        {
            _watched = new(vids.Select(v => v.ToLowerInvariant()), StringComparer.Ordinal);
            live = [.. _sessions.Values];
        }
        foreach (var s in live) if (AutoMount(s)) s.Poke();
        Emit();
    }

    /// <summary>
    /// Needs the USB engine installed. Present, watched devices become wanted unless already wanted
    /// or marked NoAuto, and Unmount sets NoAuto, so a manually unmounted device stays down until
    /// OnDevices sees it plugged again. Returns whether any device was added.
    /// </summary>
    private bool AutoMount(SessionState s)
    {
        if (!_o.UsbIp.IsInstalled) return false;
        var names = new List<string>();
        lock (_gate)
        {
            if (!Live(s)) return false;
            foreach (var i in s.Info.Where(i => i.Present && Watches(i)))
            {
                var d = s.Dev(i.BusId);
                if (d.Want || d.NoAuto) continue;
                d.Epoch++;
                d.Want = true;
                d.Error = null; d.LastTry = DateTimeOffset.MinValue; d.DisconnectGraceUntil = null; d.Failures = 0;
                names.Add(i.Description);
            }
        }
        foreach (var n in names) Say(LogKind.Info, Text.T("t.log.watch", ["device", n]));
        return names.Count > 0;
    }

    /// <summary>
    /// Requires both a watched vendor id and a device that UsbModes detects as being in service
    /// mode.
    /// </summary>
    private bool Watches(DeviceInfo i) => _watched.Contains(i.Vid.ToLowerInvariant()) && UsbModes.Detect(i.Vid, i.Pid, i.Description).IsServiceMode;

    public void Unmount(string busId) => Unmount(null, busId);

    /// <summary>
    /// Under the lock, bumps the epoch, drops the want, sets NoAuto, and takes the streams and VHCI
    /// slot out of the device so later code cannot reuse them. The streams are then closed.
    /// </summary>
    public void Unmount(string? sessionId, string busId)
    {
        SessionState? s;
        int epoch;
        int port;
        Stream?[] streams;
        int? vhci;
        lock (_gate)
        {
            s = Pick(sessionId);
            if (s is null || !s.Devs.TryGetValue(busId, out var d)) return;
            d.Epoch = epoch = d.Epoch + 1;
            d.Want = false; d.Error = null; d.Requested = false; d.NoAuto = true; d.DisconnectGraceUntil = null;
            streams = [d.Local, d.Remote];
            d.Local = d.Remote = null;
            vhci = d.Vhci;
            d.Vhci = null;
            // Removes the entry for an empty port so the unmounted slot disappears from the view.
            s.Info.RemoveAll(i => i.BusId == busId && IsEmptyPort(i));
        }
        foreach (var stream in streams) if (stream != null) Pipe.Close(stream);
        port = s.Port;
        // Detaches twice in the background: after 800 ms using the known VHCI slot, then after a
        // further 4 s without it. Each pass runs only if the session is gone or the device is
        // still idle in this same epoch, so a remount in between cancels the rest.
        var task = Task.Run(async () =>
        {
            for (var attempt = 0; attempt < 2; attempt++)
            {
                await Task.Delay(attempt == 0 ? 800 : 4000).ConfigureAwait(false);
                bool idle;
                lock (_gate)
                    idle = !Live(s) || s.Devs.TryGetValue(busId, out var d) && d.Epoch == epoch && !d.Want && d.Local == null && !d.Attaching;
                if (!idle) return;
                await SafeDetach(port, busId, attempt == 0 ? vhci : null).ConfigureAwait(false);
            }
        });
        lock (_gate) _lastDetach = Task.WhenAll(_lastDetach, task);
        Say(LogKind.Info, Text.T("t.log.unmounted", ["port", busId]));
        Emit();
    }

    /// <summary>
    /// Answers conservatively. The slot may be in use if any device in any session holds it, is
    /// attaching, or is mounted with an unknown slot. Callers hold `_gate`.
    /// </summary>
    private bool VhciMayBelongToAnother(int vhci) =>
        _sessions.Values.Any(x => x.Devs.Values.Any(d => d.Vhci == vhci || d.Attaching || d.Local != null && d.Vhci is null));

    /// <summary>
    /// When the slot might be shared, it is dropped and the engine detaches by port and bus id
    /// only. `fresh` skips that check for a slot that the same attach just obtained. Engine errors
    /// are logged as warnings and never thrown.
    /// </summary>
    private async Task SafeDetach(int port, string busId, int? vhci, bool fresh = false)
    {
        if (vhci is { } id && !fresh)
        {
            bool shared;
            lock (_gate) shared = VhciMayBelongToAnother(id);
            if (shared) vhci = null;
        }

        try { await _o.UsbIp.DetachAsync(_o.ListenHost, port, busId, vhci).ConfigureAwait(false); }
        catch (Exception ex) { Say(LogKind.Warning, Text.T("t.log.motor.warn", ["error", ex.Message])); }
    }

    /// <summary>
    /// A session reusing a live id replaces it, and the old one is ended without a reason, so no
    /// end message is logged. Tunnel, prefetch, turbo and screen options come from the server's
    /// feature list, and screen support also requires a local codec.
    /// </summary>
    private void OnSessionStarted(Msg m)
    {
        if (m.SessionId is { } prev) EndLocal(prev, null);
        var listener = Listen(out var port);
        var peer = m.Peer ?? new PeerInfo();
        var s = new SessionState(m.SessionId ?? "", peer, port, listener)
        {
            Node = m.Node,
            Prefetch = m.Features?.Contains("usb_prefetch") == true,
            Mux = m.Features?.Contains("mux_tunnel") == true,
            Turbo = m.Features?.Contains("usb_turbo") == true,
            Screen = _o.Codec is not null && m.Features?.Contains("screen") == true,
            ScreenControl = _o.Codec != null && (m.Features?.Contains("screen") ?? false) && m.Features.Contains("screen_control")
        };
        // With a node already assigned, NodeReady completes at once so WarmTunnelAsync does not
        // wait.
        if (m.Node != null) { s.NodeReady.TrySetResult(); Diag.Note($"Sesión: datos por {m.Node.Name}"); }
        lock (_gate)
        {
            // Finds the request this session came from: first by request id, then the first
            // accepted request, and finally the only pending one if exactly one exists. A matched
            // request is removed, and an empty peer id is filled from it or from the session id.
            var pending = _pending.FirstOrDefault(r => r.Id == m.RequestId) ?? _pending.FirstOrDefault(r => _accepted.Contains(r.Id)) ?? (_pending.Count == 1 ? _pending[0] : null);
            if (peer.Id.Length == 0) peer.Id = pending?.Peer.Id ?? PeerInfo.ClientIdFrom(m.SessionId);
            if (pending is not null) { _pending.Remove(pending); _accepted.Remove(pending.Id); }
            _sessions[s.Id] = s;
        }
        // Not awaited. WarmTunnelAsync catches and logs its own failures.
        if (s.Mux) WarmTunnelAsync(s);
        _ = AcceptLoopAsync(s);
        _ = AttachLoopAsync(s);
        Say(LogKind.Success, Text.T("t.log.session", ["who", Describe(s.Peer)]));
        Emit();
    }

    /// <summary>
    /// Tries up to 200 ports from BasePort+1 to BasePort+200, starting at the cursor. With BasePort
    /// 5000 and cursor 5, the first candidate is 5006 and the cursor moves to 6. Ports already in
    /// use are skipped, and an IOException is thrown when all are taken.
    /// </summary>
    private TcpListener Listen(out int port)
    {
        for (var i = 0; i < 200; i++)
        {
            var candidate = _o.BasePort + 1 + _portCursor++ % 200;
            try
            {
                var l = new TcpListener(IPAddress.Parse(_o.ListenHost), candidate);
                l.Start(16);
                port = candidate;
                return l;
            }
            catch (SocketException) { }
        }
        throw new IOException("No hay puertos locales libres para la sesión.");
    }

    private void EndAllLocal(string reason)
    {
        List<string> ids;
        lock (_gate) ids = [.. _sessions.Keys];
        foreach (var id in ids) EndLocal(id, reason);
    }

    /// <summary>
    /// Removes the session under the lock and takes ownership of its screen token, tunnels, streams
    /// and device slots. A second call for the same id finds nothing and returns. Cleanup, the
    /// summary and the detaches run afterwards without the lock.
    /// </summary>
    private void EndLocal(string sessionId, string? reason)
    {
        SessionState? s;
        var detach = new List<(string BusId, int? Vhci)>();
        var streams = new List<Stream>();
        MuxTunnel? tunnel;
        MuxTunnel[] old;
        bool hadScreen;
        CancellationTokenSource? sct;
        lock (_gate)
        {
            if (!_sessions.Remove(sessionId, out s)) return;
            hadScreen = s.ScreenPhase != ScreenPhase.None; s.ScreenPhase = ScreenPhase.None; sct = s.ScreenCts; s.ScreenCts = null;
            tunnel = s.Tunnel; s.Tunnel = null;
            old = s.OldTunnels.ToArray(); s.OldTunnels.Clear();
            foreach (var (busId, d) in s.Devs)
            {
                // Wanted devices that are not mounted are also detached, to clean up after an
                // attach that was still in progress.
                if (d.Want || d.Local is not null) detach.Add((busId, d.Vhci));
                if (d.Local is not null) streams.Add(d.Local);
                if (d.Remote is not null) streams.Add(d.Remote);
                d.Want = false;
                d.Local = d.Remote = null;
            }
        }

        try { sct?.Cancel(); } catch (ObjectDisposedException) { }
        // Cancelling the session token stops the accept and attach loops, pending dials and the
        // fleeting hint.
        s.Cts.Cancel();
        try { s.Listener.Stop(); } catch { }
        if (hadScreen) ScreenClosed?.Invoke(s.Id, "");
        foreach (var stream in streams) Pipe.Close(stream);
        tunnel?.Dispose();
        foreach (var t in old) t.Dispose();
        // The peer name is stored as null when blank. LastRating is reset so a later rating for
        // this session can fill it.
        LastSummary = new SessionSummary(s.Id, Username ?? "", PublicName,
            string.IsNullOrWhiteSpace(s.Peer.Name) ? null : s.Peer.Name,
            s.Peer.Id, s.Started, DateTimeOffset.Now,
            s.Used.Snapshot(), s.Traffic.In.Value, s.Traffic.Out.Value, reason);
        LastRating = null;

        // Waits 500 ms so the closed streams settle before detaching. The task joins `_lastDetach`
        // so shutdown can wait for it.
        if (detach.Count > 0)
        {
            var task = Task.Run(async () =>
            {
                await Task.Delay(500).ConfigureAwait(false);
                foreach (var (busId, vhci) in detach) await SafeDetach(s.Port, busId, vhci).ConfigureAwait(false);
            });
            lock (_gate) _lastDetach = Task.WhenAll(_lastDetach, task);
        }
        if (reason != null) Say(LogKind.Warning, Text.T("t.log.session.ended", ["reason", reason]));
        Emit();
    }

    /// <summary>
    /// Replaces the session's device list with the customer's latest report and compares it with
    /// the previous one. It logs plugs and unplugs, moves a mount when a device reappears on
    /// another port, drops wants for ports that vanished, and resets permission flags that no
    /// longer apply. All changes happen under the lock; stream closes, logs and detaches run after
    /// it.
    /// </summary>
    private void OnDevices(Msg m)
    {
        var news = m.Devices ?? new List<DeviceInfo>();
        var logs = new List<string>();
        var detachStale = new List<(string BusId, int? Vhci)>();
        var stale = new List<Stream>();
        (string BusId, int Mounts, string Mode, string Vid)? fleeting = null;
        SessionState? s;
        lock (_gate)
        {
            s = m.SessionId == null ? null : _sessions.GetValueOrDefault(m.SessionId);
            if (s is null) return;
            var now = DateTimeOffset.Now;
            var prev = s.Info.ToDictionary(i => i.BusId);
            var resurrected = new List<DeviceInfo>();
            // When every reported entry has the "motor_down" issue, the report is treated as the
            // customer's engine being down. Missing ports are then not taken as unplugged, and
            // wants are kept.
            var unpluggedAll = news.Count > 0 && news.All(x => x.Issue == "motor_down");

            bool WasPresent(string busId) => prev.TryGetValue(busId, out var p) && p.Present;
            foreach (var info in news)
            {
                prev.TryGetValue(info.BusId, out var earlier);
                s.Devs.TryGetValue(info.BusId, out var dev);
                // A port changed when it is present now and was absent, unknown, or held a
                // different vid/pid.
                var changed = info.Present && (earlier is null || !earlier.Present || earlier.Vid != info.Vid || earlier.Pid != info.Pid);

                // Schedules at most one hint per update. It targets a device that vanished or
                // changed identity while its earlier mode counts as fleeting, in a session not yet
                // hinted, and only if the port never reached a mount since it was plugged.
                if (earlier?.Present == true && (!info.Present || earlier.Vid != info.Vid || earlier.Pid != info.Pid) && !s.FleetingHinted && (dev is null || !dev.Reached)
                    && fleeting is null && UsbModes.IsFleeting(UsbModes.Detect(earlier.Vid, earlier.Pid, earlier.Description).Kind))
                { fleeting = (info.BusId, dev?.Mounts ?? 0, UsbModes.Detect(earlier.Vid, earlier.Pid, earlier.Description).Label, earlier.Vid.ToLowerInvariant()); }
                if (info.Present)
                {
                    dev ??= s.Dev(info.BusId);
                    dev.LastVid = info.Vid;
                    dev.LastPid = info.Pid;
                    dev.UnpluggedAt = null;
                }
                if (changed)
                {
                    dev ??= s.Dev(info.BusId);
                    dev.SeenAt = now;
                    dev.DisconnectGraceUntil = null;
                    logs.Add(Text.T("t.log.dev.plugged", ["device", info.Description, "vidpid", info.VidPid, "port", info.BusId]));
                    if (!info.NeedsPermission) resurrected.Add(info);
                    // A replug clears Reached and NoAuto. For a wanted device it also resets
                    // retries, so the attach is tried at once.
                    if (dev != null) { dev.Reached = dev.NoAuto = false; if (dev.Want) { dev.Failures = 0; dev.LastTry = DateTimeOffset.MinValue; dev.Error = null; } }
                }
                else if (!info.Present && earlier?.Present == true)
                {
                    if (dev != null) { dev.UnpluggedAt = now; dev.Error = null; dev.DisconnectGraceUntil = null; }
                    logs.Add(Text.T("t.log.dev.unplugged", ["port", info.BusId]));
                }
            }
            if (!unpluggedAll)
            {
                // Ports that have a device entry but are missing from the list are stamped as
                // unplugged, and logged only if they were present before.
                foreach (var (busId, dev) in s.Devs)
                    if (!news.Any(x => x.BusId == busId)) { if (WasPresent(busId)) logs.Add(Text.T("t.log.dev.unplugged", ["port", busId])); dev.UnpluggedAt ??= now; }
            }

            // A newly plugged device that needs no permission may be a wanted device that left
            // another port less than 3 minutes ago. If the vendor matches that port's last vid, or
            // the device looks like a phone, the old mount is torn down and the want moves here
            // unless NoAuto. For example, a device wanted on 1-2 that left 40 s ago and whose
            // vendor now shows on 1-3 is remounted on 1-3.
            foreach (var moved in resurrected)
            {
                if (s.Devs.TryGetValue(moved.BusId, out var current) && (current.Want || current.Local is not null)) continue;
                var old = s.Devs.FirstOrDefault(kv =>
                    kv.Key != moved.BusId && kv.Value.Want && !kv.Value.Requested &&
                    news.FirstOrDefault(x => x.BusId == kv.Key) is not { Present: true } &&
                    kv.Value.UnpluggedAt is { } gone && now - gone < TimeSpan.FromMinutes(3));
                if (old.Key is null) continue;
                if (!string.Equals(old.Value.LastVid, moved.Vid, StringComparison.OrdinalIgnoreCase) &&
                    !CustomerClient.LooksLikePhone(moved.Vid, moved.Pid, moved.Description)) continue;

                old.Value.Epoch++;
                old.Value.Want = false;
                old.Value.Error = null;
                old.Value.DisconnectGraceUntil = null;
                if (old.Value.Local is { } stream) stale.Add(stream);
                if (old.Value.Remote is { } remote) stale.Add(remote);
                old.Value.Local = old.Value.Remote = null;
                detachStale.Add((old.Key, old.Value.Vhci));
                old.Value.Vhci = null;

                var d = s.Dev(moved.BusId);
                if (!d.Want && !d.NoAuto)
                {
                    d.Epoch++;
                    d.Want = true;
                    d.Failures = 0;
                    d.LastTry = DateTimeOffset.MinValue;
                    d.DisconnectGraceUntil = null;
                    d.Error = null;
                }
            }

            // Wants on ports that disappeared from the list are dropped and their streams and
            // slots released.
            if (!unpluggedAll)
            {
                foreach (var (busId, dev) in s.Devs)
                {
                    if (news.Any(x => x.BusId == busId) || !dev.Want) continue;
                    dev.Want = false;
                    dev.Error = null;
                    if (dev.Local is { } stream) stale.Add(stream);
                    if (dev.Remote is { } remote) stale.Add(remote);
                    dev.Local = dev.Remote = null;
                    detachStale.Add((busId, dev.Vhci));
                    dev.Vhci = null;
                }
            }

            // Permission state survives only while the same vid/pid stays on the port and is
            // present or still needs permission. Otherwise a still-pending request also drops its
            // want, and both flags reset.
            using var rest = s.Devs.Where(kv => kv.Value.Requested || kv.Value.Denied).GetEnumerator();
            while (rest.MoveNext())
            {
                var (busId, dev) = rest.Current;
                var fresh = news.FirstOrDefault(x => x.BusId == busId);
                if (fresh is not null && prev.TryGetValue(busId, out var old) &&
                    old.Vid == fresh.Vid && old.Pid == fresh.Pid && (fresh.Present || fresh.NeedsPermission)) continue;
                if (dev.Requested) dev.Want = false;
                dev.Denied = dev.Requested = false;
            }

            s.Info = news;
        }
        foreach (var stream in stale) Pipe.Close(stream);
        foreach (var line in logs) Say(LogKind.Info, line);
        if (detachStale.Count > 0)
        {
            var port = s.Port;
            _ = Task.Run(async () => { foreach (var (busId, vhci) in detachStale) await SafeDetach(port, busId, vhci).ConfigureAwait(false); });
        }
        // Everything after the lock runs against the new list: the hint, auto-mount for newly
        // present watched devices, and a poke for the attach loop.
        if (fleeting is { } f) _ = HintFleetingAsync(s, f.BusId, f.Mounts, f.Mode, f.Vid);
        AutoMount(s);
        s.Poke();
        Emit();
    }

    /// <summary>
    /// Waits 3 s, cancelled with the session. The hint is skipped if one was already given, if the
    /// port mounted again since the change, or if a fleeting-mode device is present again on the
    /// port. The text differs by whether the vendor is already watched.
    /// </summary>
    private async Task HintFleetingAsync(SessionState s, string busId, int mounts, string mode, string vid)
    {
        try { await Task.Delay(FleetingHintDelay, s.Cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        string text;
        lock (_gate)
        {
            if (!Live(s) || s.FleetingHinted) return;
            if (s.Devs.TryGetValue(busId, out var d) && d.Mounts != mounts) return;
            if (s.Find(busId) is { Present: true } i && UsbModes.IsFleeting(UsbModes.Detect(i.Vid, i.Pid, i.Description).Kind)) return;
            s.FleetingHinted = true;
            text = Text.T(_watched.Contains(vid) ? "t.log.fleeting" : "t.log.fleeting.watch", ["mode", mode]);
        }
        Say(LogKind.Warning, text);
    }

    /// <summary>
    /// Sleeps until Poke or a timeout. The timeout defaults to 1 s and shrinks to the earliest
    /// pending deadline plus 10 ms. For each wanted, idle device, it either gives up on a
    /// long-absent one, waits out a grace or backoff, or marks the device Attaching and starts an
    /// attach outside the lock.
    /// </summary>
    private async Task AttachLoopAsync(SessionState s)
    {
        var ct = s.Cts.Token;
        var wait = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            try { await s.Nudge.WaitAsync(wait, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            var now = DateTimeOffset.Now;
            wait = TimeSpan.FromSeconds(1);
            var attempts = new List<string>();
            var expired = new List<(string BusId, int? Vhci)>();
            var removed = false;
            lock (_gate)
            {
                if (!Live(s)) break;
                foreach (var (busId, d) in s.Devs)
                {
                    if (!d.Want || d.Local != null || d.Attaching) continue;
                    var info = s.Find(busId);
                    if (info is not { Present: true })
                    {
                        // Devices still waiting for customer permission, or never seen unplugged,
                        // never expire here.
                        if (!d.Requested && d.UnpluggedAt is { } gone)
                        {
                            if (now - gone >= _o.EmptyWaitTimeout)
                            {
                                d.Want = false;
                                d.Error = null;
                                d.DisconnectGraceUntil = null;
                                expired.Add((busId, d.Vhci));
                                d.Vhci = null;
                                s.Info.RemoveAll(i => i.BusId == busId && IsEmptyPort(i));
                                removed = true;
                            }
                            else
                            {
                                // With a 60 s EmptyWaitTimeout and a device gone for 55 s, the
                                // next wake is about 5.01 s away.
                                var left = _o.EmptyWaitTimeout - (now - gone) + TimeSpan.FromMilliseconds(10);
                                if (left < wait) wait = left;
                            }
                        }
                        continue;
                    }

                    if (d.DisconnectGraceUntil is { } until && now < until)
                    {
                        var left = until - now + TimeSpan.FromMilliseconds(10);
                        if (left < wait) wait = left;
                        continue;
                    }
                    d.DisconnectGraceUntil = null;

                    var backoff = Backoff(d.Failures);
                    var elapsed = now - d.LastTry;
                    if (elapsed >= backoff)
                    {
                        // Attaching and LastTry are set under the lock, before AttachAsync starts,
                        // so the next pass cannot start a second attempt for the same port.
                        d.Attaching = true;
                        d.LastTry = now;
                        attempts.Add(busId);
                    }
                    else
                    {
                        var left = backoff - elapsed + TimeSpan.FromMilliseconds(10);
                        if (left < wait) wait = left;
                    }
                }
            }
            if (expired.Count > 0)
            {
                var port = s.Port;
                _ = Task.Run(async () => { foreach (var (busId, vhci) in expired) await SafeDetach(port, busId, vhci).ConfigureAwait(false); });
            }
            if (removed) Emit();
            foreach (var busId in attempts) _ = AttachAsync(s, busId);
        }
    }

    /// <summary>
    /// With a RetryInterval of 2 s: 0 failures give no wait, 1 gives 1 s (half the interval, at
    /// least 150 ms), and 2, 3, 4 and 5 failures give 2, 4, 8 and 16 s. The exponent stops at 4,
    /// and the 30 s cap then applies.
    /// </summary>
    private TimeSpan Backoff(int failures) => failures switch
    {
        <= 0 => TimeSpan.Zero,
        1 => TimeSpan.FromMilliseconds(Math.Max(150, _o.RetryInterval.TotalMilliseconds * 0.5)),
        _ => TimeSpan.FromSeconds(Math.Min(30, _o.RetryInterval.TotalSeconds * Math.Pow(2, Math.Min(failures - 2, 4))))
    };

    /// <summary>
    /// Asks the engine to attach through this session's local port; the engine's connection then
    /// arrives in HandleLocalAsync. A returned VHCI slot is stored. A failure is reported only if
    /// the device is still live, present and wanted, and a "not found" error first waits 380 ms.
    /// </summary>
    private async Task AttachAsync(SessionState s, string busId)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            try
            {
                var p = await _o.UsbIp.AttachAsync(_o.ListenHost, s.Port, busId, s.Cts.Token).ConfigureAwait(false);
                lock (_gate) if (p.HasValue) s.Dev(busId).Vhci = p;
                Diag.Note($"Montar [{busId}]: Motor USB listo en {sw.ElapsedMilliseconds} ms");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (ex.Message == Text.T("t.err.notfound")) await Util.SafeDelay(TimeSpan.FromMilliseconds(380), s.Cts.Token).ConfigureAwait(false);

                bool wanted;
                lock (_gate) wanted = Live(s) && s.Find(busId) is { Present: true } && s.Dev(busId).Want;
                if (wanted) { Diag.Note($"Montar [{busId}]: el Motor USB falló a los {sw.ElapsedMilliseconds} ms: {ex.Message}"); SetError(s, busId, ex.Message); }
                else Diag.Note($"Montar [{busId}]: intento descartado tras desconexión o desmontaje a los {sw.ElapsedMilliseconds} ms");
            }
        }
        finally
        {
            // Whatever happened, Attaching clears and LastTry is stamped, which restarts the
            // backoff timing. If the want was withdrawn during the attach, the slot just obtained
            // is detached right away, with `fresh` set so the shared-slot check is skipped.
            int? deadVhci = null;
            lock (_gate)
            {
                var d = s.Dev(busId);
                d.Attaching = false;
                d.LastTry = DateTimeOffset.Now;
                if (!d.Want && d.Vhci is { } v)
                {
                    deadVhci = v;
                    d.Vhci = null;
                }
            }
            if (deadVhci is not null) await SafeDetach(s.Port, busId, deadVhci, true).ConfigureAwait(false);
            s.Poke();
            Emit();
        }
    }

    /// <summary>
    /// Records at most one failure per attempt, since an ErrorAt later than LastTry means this
    /// attempt was already counted. The failure count drives Backoff, and a log line is written
    /// only when the message text changes.
    /// </summary>
    private void SetError(SessionState s, string busId, string message)
    {
        bool changed;
        lock (_gate)
        {
            if (!Live(s) || s.Find(busId) is not { Present: true }) return;
            var d = s.Dev(busId);
            if (!d.Want) return;
            if (d.ErrorAt > d.LastTry) return;
            d.ErrorAt = DateTimeOffset.Now;
            changed = d.Error != message;
            d.Error = message;
            d.Failures++;
        }
        if (changed) Say(LogKind.Error, $"[{busId}] {message}");
        Emit();
    }

    /// <summary>
    /// Any accept failure, including cancellation at session end or the listener being stopped,
    /// ends the loop. Each connection is handled without being awaited.
    /// </summary>
    private async Task AcceptLoopAsync(SessionState s)
    {
        while (!s.Cts.IsCancellationRequested)
        {
            Socket socket;
            try { socket = await s.Listener.AcceptSocketAsync(s.Cts.Token).ConfigureAwait(false); }
            catch { break; }
            socket.NoDelay = true;
            _ = HandleLocalAsync(s, new NetworkStream(socket, true));
        }
    }

    /// <summary>
    /// Serves one engine connection. It reads the first op header within 30 s and, for an import,
    /// the bus id; refuses imports that are not allowed; opens a data channel and forwards the
    /// exact bytes read. A non-import is then spliced raw. An import waits for the customer's
    /// reply, relays it, and forwards traffic until either side closes.
    /// </summary>
    private async Task HandleLocalAsync(SessionState s, Stream local)
    {
        Stream? remote = null;
        // Once true, closing the streams belongs to the splice or to the mounted cleanup below,
        // not to the outer finally.
        var handedOff = false;
        var busId = "";
        OpHeader h = default;

        // Replies to the import with the request's own version and the given status.
        async Task Refuse(uint status) =>
            await local.WriteAsync(new OpHeader(h.Version, UsbIpProto.OpRepImport, status).ToBytes()).ConfigureAwait(false);

        try
        {
            try
            {
                byte[] head;
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    h = await OpHeader.ReadAsync(local, cts.Token).ConfigureAwait(false);
                    head = h.ToBytes();
                    if (h.Code == UsbIpProto.OpReqImport)
                    {
                        var (id, raw) = await UsbIpProto.ReadBusIdAsync(local, cts.Token).ConfigureAwait(false);
                        busId = id;
                        // The raw bus id bytes are appended, so the remote side receives exactly
                        // what the engine sent.
                        head = [.. head, .. raw];
                    }
                }

                var import = h.Code == UsbIpProto.OpReqImport;
                if (import && !CanImport(s, busId, out var refuse))
                {
                    await Refuse(refuse).ConfigureAwait(false);
                    return;
                }

                var sw = Stopwatch.StartNew();
                try { remote = await OpenDataStreamAsync(s).ConfigureAwait(false); }
                catch (Exception)
                {
                    // If the channel cannot open, the import is refused with NA when the device is
                    // present and NODEV otherwise. An error is recorded only if the device is
                    // still wanted.
                    if (import)
                    {
                        bool report;
                        uint status;
                        lock (_gate)
                        {
                            var present = Live(s) && s.Find(busId) is { Present: true };
                            report = present && s.Devs.TryGetValue(busId, out var d) && d.Want;
                            status = present ? UsbIpProto.StNa : UsbIpProto.StNoDev;
                        }
                        if (report) SetError(s, busId, Text.T("t.err.channel"));
                        await Refuse(status).ConfigureAwait(false);
                    }
                    return;
                }

                await remote.WriteAsync(head).ConfigureAwait(false);
                await remote.FlushAsync().ConfigureAwait(false);
                // Tunnel sessions meter traffic in the MuxTunnel built with these meters, so
                // metering each stream as well would count the same bytes twice.
                var outbound = s.Mux ? null : s.Traffic.Out;
                var inbound = s.Mux ? null : s.Traffic.In;

                if (!import)
                {
                    handedOff = true;
                    await Pipe.SpliceAsync(local, remote, outbound, inbound, null, null).ConfigureAwait(false);
                    return;
                }

                var channelMs = sw.ElapsedMilliseconds;
                OpHeader reply;
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                    reply = await OpHeader.ReadAsync(remote, cts.Token).ConfigureAwait(false);
                Diag.Note($"Montar [{busId}]: canal en {channelMs} ms, respuesta de la PC del cliente ({reply.Status}) a los {sw.ElapsedMilliseconds} ms");

                Dictionary<ulong, UsbIpPrefetch.Entry>? prefetch = null;
                var turbo = false;
                byte[]? device = null;
                // With prefetch, the remote follows an OK reply with the device block of UdevSize
                // bytes, a 4-byte big-endian length, and a blob of prefetched replies. A length
                // outside 0 to 65536 aborts the connection. Decoding also reports whether turbo
                // applies.
                if (reply.Status == UsbIpProto.StOk && s.Prefetch)
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    device = await Pipe.ReadExactAsync(remote, UsbIpProto.UdevSize, cts.Token).ConfigureAwait(false);
                    var length = BinaryPrimitives.ReadInt32BigEndian(await Pipe.ReadExactAsync(remote, 4, cts.Token).ConfigureAwait(false));
                    if (length < 0 || length > 65536) throw new InvalidDataException("presentación del dispositivo no válida");
                    var blob = length == 0 ? Array.Empty<byte>() : await Pipe.ReadExactAsync(remote, length, cts.Token).ConfigureAwait(false);
                    prefetch = UsbIpPrefetch.Decode(blob, ref turbo);
                    Diag.Note($"Montar [{busId}]: presentación adelantada con {prefetch.Count} lecturas ({length} B{(s.Turbo & turbo ? ", turbo" : "")}) a los {sw.ElapsedMilliseconds} ms");
                }

                // The engine receives the reply and then the device block in the order the import
                // reply expects.
                await local.WriteAsync(reply.ToBytes()).ConfigureAwait(false);
                if (device != null) await local.WriteAsync(device).ConfigureAwait(false);

                // The failure is silent when the device is no longer live, wanted and present, or
                // when a NODEV arrives during the disconnect grace. NODEV first waits 380 ms.
                if (reply.Status != UsbIpProto.StOk)
                {
                    if (reply.Status == UsbIpProto.StNoDev) await Util.SafeDelay(TimeSpan.FromMilliseconds(380), s.Cts.Token).ConfigureAwait(false);
                    bool quiet;
                    lock (_gate)
                    {
                        var d = s.Devs.GetValueOrDefault(busId);
                        var inGrace = d?.DisconnectGraceUntil is { } until && DateTimeOffset.Now < until;
                        quiet = !(Live(s) && d != null && d.Want && s.Find(busId) is { Present: true }) || reply.Status == UsbIpProto.StNoDev && inGrace;
                    }
                    if (!quiet)
                    {
                        SetError(s, busId, reply.Status switch
                        {
                            UsbIpProto.StDevBusy => DeviceBusyText,
                            UsbIpProto.StNoDev => Text.T("t.err.notfound"),
                            UsbIpProto.StDevErr => Text.T("t.err.reply", ["status", Text.T("t.usbip.deverr")]),
                            _ => Text.T("t.err.reply", ["status", Text.T("t.usbip.other", ["n", reply.Status])])
                        });
                    }
                    return;
                }

                // Fails when the want was withdrawn meanwhile or another connection already holds
                // the mount. The outer finally then closes both streams.
                if (!SetMounted(s, busId, local, remote)) return;
                handedOff = true;

                string name;
                DateTimeOffset? seenAt;
                int? vhci;
                int concurrent;
                lock (_gate)
                {
                    var info = s.Find(busId);
                    name = info?.Description ?? busId;
                    if (info is not null) s.Used.Add(busId, info.Vid, info.Pid, info.Description);
                    var dev = s.Dev(busId);
                    seenAt = dev.SeenAt;
                    vhci = dev.Vhci;
                    // Counts mounted devices across all sessions for the provisioning step.
                    concurrent = _sessions.Values.Sum(sess => sess.Devs.Values.Count(x => x.Local != null));
                }

                try
                {
                    // A provisioning step that runs only on Windows and only with that specific
                    // engine type.
                    if (OperatingSystem.IsWindows() && _o.UsbIp is UsbipWin2) TechUsbPnp.StartProvisionAfterAttach(busId, vhci, concurrent);
                    Say(LogKind.Success, seenAt is { } at ? Text.T("t.log.mounted.time", ["device", name, "port", busId, "secs", Secs(DateTimeOffset.Now - at)]) : Text.T("t.log.mounted", ["device", name, "port", busId]));
                    Emit();

                    var stopwatch = Stopwatch.StartNew();
                    var answeredHere = 0;
                    UsbIpTrace trace;
                    // The forwarder is used only when at least one prefetched entry has status 0;
                    // it answers those reads locally and counts them. Otherwise the streams are
                    // spliced plainly.
                    if (prefetch != null && prefetch.Values.Any(e => e.Status == 0))
                    {
                        // Reads the byte at index 309 of the device block when the block holds at
                        // least 310 bytes, and uses 0 otherwise.
                        var turboFlags = device != null && device.Length >= 310 ? device[309] : (byte)0;
                        trace = new UsbIpTrace(0);
                        await UsbIpForwarder.RunAsync(local, remote, prefetch, outbound, inbound, trace,
                            () => Interlocked.Increment(ref answeredHere), s.Turbo & turbo, turboFlags).ConfigureAwait(false);
                    }
                    else
                    {
                        // When the device block was not read here, it travels through the splice,
                        // so the trace skips that many bytes of replies.
                        trace = new UsbIpTrace(device == null ? UsbIpProto.UdevSize : 0);
                        await Pipe.SpliceAsync(local, remote, outbound, inbound, trace.Commands.Feed, trace.Replies.Feed).ConfigureAwait(false);
                    }

                    if (Diag.Enabled)
                    {
                        var (summary, extra) = trace.Report();
                        string spot;
                        lock (_gate) { var x = s.Find(busId); spot = x is null ? "" : $" {x.VidPid}"; }
                        var rtt = Signal.LatencyMs is { } r ? $" · tu latencia con el nodo: {r} ms (lo demás de cada ida y vuelta es el tramo del cliente)" : "";
                        var tail = answeredHere > 0 ? $" · {answeredHere} lecturas contestadas aquí (presentación adelantada)" : "";
                        Diag.Note($"Montaje [{busId}]{spot} duró {Secs(stopwatch.Elapsed)} s: {summary}{tail}{rtt}");
                        foreach (var l in extra) Diag.Note($"   {l}");
                    }
                }
                finally
                {
                    Pipe.Close(local);
                    Pipe.Close(remote);

                    // Only the connection that still owns the mount, in a live session, reports
                    // the loss. After 900 ms it detaches the slot if the port is still unplugged
                    // in the same epoch and not remounted or attaching.
                    if (ClearMounted(s, busId, local, out var deadVhci, out var deadEpoch))
                    {
                        DateTimeOffset? mountedAt;
                        lock (_gate) mountedAt = s.Dev(busId).MountedAt;
                        Say(LogKind.Warning, mountedAt is { } g ? Text.T("t.log.dev.gone.time", ["device", name, "port", busId, "secs", Secs(DateTimeOffset.Now - g)]) : Text.T("t.log.dev.gone", ["device", name, "port", busId]));
                        var port = s.Port;
                        _ = Task.Run(async () =>
                        {
                            await Util.SafeDelay(TimeSpan.FromMilliseconds(900), s.Cts.Token).ConfigureAwait(false);
                            bool gone;
                            lock (_gate)
                                gone = Live(s) && s.Devs.TryGetValue(busId, out var d) && d.Epoch == deadEpoch && d.Local == null && !d.Attaching && s.Find(busId) is not { Present: true };
                            if (gone) await SafeDetach(port, busId, deadVhci).ConfigureAwait(false);
                        });
                        s.Poke();
                        Emit();
                    }
                }
            }
            catch (Exception) { }
        }
        finally
        {
            if (!handedOff)
            {
                Pipe.Close(local);
                if (remote != null) Pipe.Close(remote);
            }
        }
    }

    /// <summary>
    /// Formats with one decimal using the invariant culture: 1.234 s gives "1.2", and negative
    /// spans give "0.0".
    /// </summary>
    private static string Secs(TimeSpan t) => Math.Max(0, t.TotalSeconds).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    private bool CanImport(SessionState s, string busId, out uint refuseStatus)
    {
        lock (_gate)
        {
            // An absent device is refused as NODEV; a present but unwanted one as NA.
            if (!Live(s) || s.Find(busId) is not { Present: true }) { refuseStatus = UsbIpProto.StNoDev; return false; }
            if (!s.Devs.TryGetValue(busId, out var d) || !d.Want) { refuseStatus = UsbIpProto.StNa; return false; }
            refuseStatus = UsbIpProto.StOk;
            return true;
        }
    }

    /// <summary>
    /// Takes the mount only if the device is still wanted and not already mounted. It resets
    /// failures and the unplug and grace stamps, sets Reached, and counts the mount.
    /// </summary>
    private bool SetMounted(SessionState s, string busId, Stream local, Stream remote)
    {
        lock (_gate)
        {
            if (!Live(s)) return false;
            var d = s.Dev(busId);
            if (!d.Want || d.Local is not null) return false;
            d.Local = local;
            d.Remote = remote;
            d.Error = null;
            d.Failures = 0;
            d.Reached = true;
            d.Mounts++;
            d.MountedAt = DateTimeOffset.Now;
            d.UnpluggedAt = null;
            d.DisconnectGraceUntil = null;
            return true;
        }
    }

    private bool ClearMounted(SessionState s, string busId, Stream local, out int? deadVhci, out int deadEpoch)
    {
        deadVhci = null;
        deadEpoch = 0;

        bool live;
        lock (_gate)
        {
            // The reference check keeps a stale connection from clearing a newer mount on the same
            // port.
            if (!s.Devs.TryGetValue(busId, out var d) || !ReferenceEquals(d.Local, local)) return false;

            var now = DateTimeOffset.Now;
            d.Local = d.Remote = null;
            deadVhci = d.Vhci;
            deadEpoch = d.Epoch;
            d.Vhci = null;
            d.UnpluggedAt ??= now;
            // A still-wanted device gets a 400 ms grace. During it, the attach loop waits and
            // NODEV replies stay silent.
            if (d.Want) d.DisconnectGraceUntil = now + DisconnectGrace;
            live = Live(s);
        }
        return live;
    }

    /// <summary>
    /// Replaces the previous probe loop. The main server is added as "NODO-01", latencies are
    /// reported every 10 minutes, and any error retries after 1 minute. The loop ends when the
    /// connection closes or a newer node list arrives.
    /// </summary>
    private void OnNodes(ControlConnection conn, ServerEndpoint main, List<DataNode> nodes)
    {
        var cts = new CancellationTokenSource();
        lock (_gate) { _hasDataNodes = nodes?.Count > 0; _probeCts?.Cancel(); _probeCts = cts; }

        var all = (nodes ?? []).Append(new DataNode { Name = "NODO-01", Host = main.Host, Port = main.Port }).ToList();
        _ = Task.Run(async () =>
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, conn.Closed);
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    var ping = await NodeProbe.MeasureAsync(all, stop.Token).ConfigureAwait(false);
                    if (ping.Count > 0) conn.Send(new Msg { Type = "node_pings", Pings = ping });
                    Diag.Note($"Latencia a los servidores: {string.Join(", ", ping.OrderBy(p => p.Value).Select(p => $"{p.Key} {p.Value} ms"))}");
                    await Task.Delay(TimeSpan.FromMinutes(10), stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { return; }
                catch { await Util.SafeDelay(TimeSpan.FromMinutes(1), stop.Token).ConfigureAwait(false); }
            }
        });
    }

    /// <summary>
    /// A tunnel in a live session that still carries streams drains instead of closing. It stays in
    /// OldTunnels until its Closed event, so EndLocal can still dispose it. Any other tunnel is
    /// disposed at once.
    /// </summary>
    private void RetirePreviousTunnel(SessionState s, MuxTunnel? prev)
    {
        if (prev is null) return;
        bool draining;
        lock (_gate)
        {
            draining = Live(s) && prev.ActiveStreams > 0 && !prev.IsClosed;
            if (draining && !s.OldTunnels.Contains(prev))
            {
                s.OldTunnels.Add(prev);
                prev.Closed += () => { lock (_gate) s.OldTunnels.Remove(prev); };
            }
        }
        if (draining) prev.RetireWhenIdle();
        else prev.Dispose();
    }

    /// <summary>
    /// If no node is assigned yet but the server has data nodes, waits up to 900 ms for
    /// session_node so the tunnel opens on the node rather than the main server. Failures are only
    /// noted, and the tunnel opens on demand later.
    /// </summary>
    private async Task WarmTunnelAsync(SessionState s)
    {
        try
        {
            bool rotating;
            lock (_gate) rotating = s.Node is null && _hasDataNodes;
            if (rotating)
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(s.Cts.Token);
                cts.CancelAfter(900);
                try { await s.NodeReady.Task.WaitAsync(cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            if (s.Cts.IsCancellationRequested) return;
            await GetTunnelAsync(s).ConfigureAwait(false);
        }
        catch (Exception ex) when (!s.Cts.IsCancellationRequested)
        {
            Diag.Note($"Túnel caliente ({s.Id[..Math.Min(8, s.Id.Length)]}): no se pudo preabrir ({ex.Message})");
        }
    }

    /// <summary>
    /// Serialized with GetTunnelAsync through TunnelGate. It skips dead sessions, failed nodes,
    /// superseded assignments, and tunnels already healthy on this node. After dialing it checks
    /// again, because the session may have ended or another tunnel may have taken over.
    /// </summary>
    private async Task UpgradeTunnelAsync(SessionState s, DataNode node)
    {
        try { await s.TunnelGate.WaitAsync(s.Cts.Token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
        try
        {
            lock (_gate)
            {
                if (!Live(s) || s.NodeFailed || s.Node?.Name != node.Name) return;
                var current = s.Tunnel;
                if (current is { IsClosed: false, IsDraining: false }
                    && s.TunnelNode == node.Name) return;
            }

            var (stream, name) = await DialDataAsync(s, "mux").ConfigureAwait(false);
            var fresh = new MuxTunnel(stream, null, s.Traffic.Out, s.Traffic.In);
            MuxTunnel? prev;
            lock (_gate)
            {
                if (!Live(s) || s.Cts.IsCancellationRequested)
                {
                    fresh.Dispose();
                    return;
                }
                var current = s.Tunnel;
                if (current is { IsClosed: false, IsDraining: false }
                    && s.TunnelNode == name)
                {
                    fresh.Dispose();
                    return;
                }
                prev = s.Tunnel;
                s.Tunnel = fresh;
                s.TunnelNode = name;
            }
            RetirePreviousTunnel(s, prev);
            Diag.Note($"Túnel caliente actualizado a {name}");
        }
        catch (Exception ex) when (!s.Cts.IsCancellationRequested)
        {
            Diag.Note($"Túnel caliente: no se pudo cambiar a {node.Name} ({ex.Message})");
        }
        finally
        {
            s.TunnelGate.Release();
        }
    }

    /// <summary>
    /// TunnelGate lets concurrent callers share one dial. They receive the current tunnel while it
    /// is neither closed nor draining, and otherwise one new tunnel replaces it.
    /// </summary>
    private async Task<MuxTunnel> GetTunnelAsync(SessionState s)
    {
        await s.TunnelGate.WaitAsync(s.Cts.Token).ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                if (!Live(s)) throw new IOException("Sesión terminada.");
                var current = s.Tunnel;
                if (current is not null && !current.IsClosed && !current.IsDraining) return current;
            }
            var (stream, name) = await DialDataAsync(s, "mux").ConfigureAwait(false);
            var fresh = new MuxTunnel(stream, null, s.Traffic.Out, s.Traffic.In);
            MuxTunnel? prev;
            lock (_gate)
            {
                if (!Live(s) || s.Cts.IsCancellationRequested)
                {
                    fresh.Dispose();
                    throw new IOException("Sesión terminada.");
                }
                prev = s.Tunnel;
                s.Tunnel = fresh;
                s.TunnelNode = name;
            }
            RetirePreviousTunnel(s, prev);
            Diag.Note($"Túnel caliente abierto por {name}");
            return fresh;
        }
        finally
        {
            s.TunnelGate.Release();
        }
    }

    /// <summary>
    /// Without tunnel support, every connection dials its own channel. With it, a substream is
    /// opened; if the first try fails, that tunnel is dropped and retired and a fresh one is tried
    /// once more.
    /// </summary>
    private async Task<Stream> OpenDataStreamAsync(SessionState s)
    {
        if (!s.Mux) return (await DialDataAsync(s, null).ConfigureAwait(false)).Stream;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var tunnel = await GetTunnelAsync(s).ConfigureAwait(false);
            try { return await tunnel.OpenStreamAsync(s.Cts.Token).ConfigureAwait(false); }
            catch when (attempt == 0 && !s.Cts.IsCancellationRequested)
            {
                lock (_gate) if (ReferenceEquals(s.Tunnel, tunnel)) s.Tunnel = null;
                RetirePreviousTunnel(s, tunnel);
            }
        }
        throw new IOException("No se pudo abrir subcanal en el túnel.");
    }

    /// <summary>
    /// Tries the assigned node with a 5 s limit unless it already failed, then falls back to the
    /// main endpoint with a 30 s limit. A node failure sets NodeFailed, so later dials go straight
    /// to the main server until session_node clears it. Returns the stream and the route name,
    /// "NODO-01" for the main server.
    /// </summary>
    private async Task<(Stream Stream, string Via)> DialDataAsync(SessionState s, string? mode)
    {
        DataNode? node;
        lock (_gate) node = s.NodeFailed ? null : s.Node;
        if (node is not null)
        {
            Stream? viaNode = null;
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(s.Cts.Token);
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                viaNode = await Tls.ConnectAsync(node.ToEndpoint(), cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!s.Cts.IsCancellationRequested)
            {
                lock (_gate) s.NodeFailed = true;

                Diag.Note($"{node.Name} no responde ({ex.Message}); los canales van por el principal");
            }
            if (viaNode is not null)
            {
                try { return (await HelloDataAsync(viaNode, s, mode).ConfigureAwait(false), node.Name); }
                catch (Exception ex) when (!s.Cts.IsCancellationRequested)
                {
                    lock (_gate) s.NodeFailed = true;
                    Diag.Note($"{node.Name} no pudo abrir el canal ({ex.Message}); los siguientes van por el principal");
                    // A plain channel (null mode) rethrows a node hello failure instead of
                    // retrying on the main server; tunnel dials fall through to it.
                    if (mode is null) throw;
                }
            }
        }
        var ep = Endpoint ?? throw new IOException("sin conexión con el servidor");
        using var cts2 = CancellationTokenSource.CreateLinkedTokenSource(s.Cts.Token);
        cts2.CancelAfter(TimeSpan.FromSeconds(30));
        var stream = await Tls.ConnectAsync(ep, cts2.Token).ConfigureAwait(false);
        return (await HelloDataAsync(stream, s, mode).ConfigureAwait(false), "NODO-01");
    }

    public event Action<string, Func<IFrameSink, Screen.ScreenViewer>>? ScreenOpening;
    public event Action<string, string>? ScreenClosed;

    /// <summary>
    /// Works only for a screen-capable session with no screen phase active. It moves to Asking with
    /// a token linked to the session and asks for control or view depending on the negotiated
    /// feature; the ask expires on its own.
    /// </summary>
    public bool RequestScreen(string sessionId)
    {
        SessionState? s; string mode; ControlConnection? conn; CancellationTokenSource cts;
        lock (_gate)
        {
            s = _sessions.GetValueOrDefault(sessionId); conn = _conn;
            if (s is null || conn is null || !s.Screen || s.ScreenPhase != ScreenPhase.None) return false;
            s.ScreenPhase = ScreenPhase.Asking;
            s.ScreenCts = cts = CancellationTokenSource.CreateLinkedTokenSource(s.Cts.Token);
            mode = s.ScreenControl ? "control" : "view";
        }
        conn.Send(new Msg { Type = "screen_request", SessionId = s.Id, Mode = mode });
        Say(LogKind.Info, Text.T("t.log.screen.asked", ["who", Describe(s.Peer)]));
        Emit();
        _ = ExpireScreenAskAsync(s, cts);
        return true;
    }
    /// <summary>
    /// After ScreenAskTimeout (75 s unless changed), the ask is dropped if it is still pending
    /// under the same token. It is reported as denied. An answer or a stop cancels the token and
    /// ends this task early.
    /// </summary>
    private async Task ExpireScreenAskAsync(SessionState s, CancellationTokenSource cts)
    {
        try { await Task.Delay(ScreenAskTimeout, cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        lock (_gate)
        {
            if (!Live(s) || !ReferenceEquals(s.ScreenCts, cts) || s.ScreenPhase != ScreenPhase.Asking) return;
            s.ScreenPhase = ScreenPhase.None;
            s.ScreenCts = null;
        }
        cts.Dispose();
        Say(LogKind.Warning, Text.T("t.screen.denied"));
        ScreenClosed?.Invoke(s.Id, "t.screen.denied");
        Emit();
    }

    public void StopScreen(string sessionId, bool controlOnly = false)
    {
        // With controlOnly set, the call returns without any effect.
        if (controlOnly) return;
        SessionState? s; ControlConnection? conn; CancellationTokenSource? cts;
        lock (_gate)
        {
            s = _sessions.GetValueOrDefault(sessionId); conn = _conn;
            if (s is null || s.ScreenPhase == ScreenPhase.None) return;
            s.ScreenPhase = ScreenPhase.None;
            cts = s.ScreenCts; s.ScreenCts = null;
        }
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }
        conn?.Send(new Msg { Type = "screen_stop", SessionId = s.Id, Mode = "view" });
        Say(LogKind.Info, Text.T("t.log.screen.off", ["who", Describe(s.Peer)]));
        ScreenClosed?.Invoke(s.Id, "");
        Emit();
    }
    /// <summary>
    /// Ignores invalid modes and answers for sessions that are not asking. Cancelling the ask token
    /// stops the expiry timer. On acceptance, the phase becomes Opening with a fresh token and the
    /// viewer starts.
    /// </summary>
    private void OnScreenAnswer(Msg m)
    {
        if (!ScreenModes.IsValid(m.Mode)) return;
        SessionState? s; CancellationTokenSource? cts; bool accepted = m.Accept == true;
        lock (_gate)
        {
            s = m.SessionId == null ? null : _sessions.GetValueOrDefault(m.SessionId);
            if (s is null || !s.Screen || s.ScreenPhase != ScreenPhase.Asking || s.ScreenCts is null) return;
            cts = s.ScreenCts;
            if (accepted)
            {
                s.ScreenPhase = ScreenPhase.Opening;
                s.ScreenCts = CancellationTokenSource.CreateLinkedTokenSource(s.Cts.Token);
            }
            else { s.ScreenPhase = ScreenPhase.None; s.ScreenCts = null; }
        }
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        if (accepted)
        {
            CancellationTokenSource? viewCts;
            lock (_gate) viewCts = s.ScreenCts;
            _ = ViewScreenAsync(s, viewCts!);
        }
        else { Say(LogKind.Warning, Text.T("t.screen.denied")); ScreenClosed?.Invoke(s.Id, "t.screen.denied"); }
        Emit();
    }
    /// <summary>
    /// A stop from the customer side ends any phase, cancels its token, and reports the end as the
    /// customer's.
    /// </summary>
    private void OnScreenStop(Msg m)
    {
        SessionState? s; CancellationTokenSource? cts;
        lock (_gate)
        {
            s = m.SessionId == null ? null : _sessions.GetValueOrDefault(m.SessionId);
            if (s is null || s.ScreenPhase == ScreenPhase.None) return;
            s.ScreenPhase = ScreenPhase.None;
            cts = s.ScreenCts; s.ScreenCts = null;
        }
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }
        Say(LogKind.Warning, Text.T("t.screen.ended.customer"));
        ScreenClosed?.Invoke(s.Id, "t.screen.ended.customer");
        Emit();
    }
    /// <summary>
    /// Asks the UI, through ScreenOpening, to build a viewer around its frame sink, waiting up to
    /// 15 s. It then dials channels and runs the viewer until cancelled, ended by the peer, or out
    /// of retries. If its token is still current at the end, it resets the phase, tells the server
    /// and reports the reason.
    /// </summary>
    private async Task ViewScreenAsync(SessionState s, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        Screen.ScreenViewer? viewer = null;
        string reason = "t.screen.lost";
        try
        {
            var codec = _o.Codec;
            var ready = new TaskCompletionSource<Screen.ScreenViewer>(TaskCreationOptions.RunContinuationsAsynchronously);
            var opening = ScreenOpening;
            if (opening is null) return;
            opening(s.Id, sink =>
            {
                var v = new Screen.ScreenViewer(codec!, sink, NewTransferLink(s));
                ready.TrySetResult(v);
                return v;
            });
            viewer = await ready.Task.WaitAsync(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
            var failures = 0; var since = Stopwatch.StartNew(); var said = false;
            while (!ct.IsCancellationRequested)
            {
                Stream? channel = null;
                try
                {
                    channel = await DialScreenAsync(s, ct).ConfigureAwait(false);
                    lock (_gate)
                    {
                        // A token that is no longer current means this viewer was stopped or
                        // replaced, so it exits without touching the phase.
                        if (!Live(s) || !ReferenceEquals(s.ScreenCts, cts)) return;
                        s.ScreenPhase = ScreenPhase.Viewing;
                    }
                    if (!said)
                    {
                        said = true;
                        Say(LogKind.Success, Text.T("t.log.screen.on", ["who", Describe(s.Peer)]));
                        Diag.Note("Pantalla: inicio");
                    }
                    Emit();
                    await viewer.RunAsync(channel, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    Diag.Note("Pantalla: canal caído (" + ex.GetType().Name + ")");
                }
                finally { if (channel is not null) Pipe.Close(channel); }
                if (ct.IsCancellationRequested) return;
                if (viewer.EndedByPeer)
                {
                    reason = "t.screen.ended.customer";
                    break;
                }
                // un fallo tras haber visto imagen durante un rato no cuenta como fallo del dial
                if (viewer.GotPicture && since.Elapsed > ScreenRetryWindow) failures = 0;
                // A new failure streak restarts the window. With ScreenRetries at 3, failures wait
                // 1, 2 and 3 s, and the fourth within 20 s of the streak's start ends the view. A
                // drop after more than 20 s of picture starts a fresh streak.
                if (failures == 0) since.Restart();
                if (++failures > ScreenRetries || since.Elapsed > ScreenRetryWindow) break;
                viewer.NotifyLost();
                await Task.Delay(TimeSpan.FromSeconds(failures), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            Diag.Note("Pantalla: no se pudo abrir (" + ex.GetType().Name + ")");
        }
        finally
        {
            if (viewer is not null) Diag.Note("Pantalla: fin · " + viewer.Summary());
        }
        ControlConnection? conn;
        lock (_gate)
        {
            if (!Live(s) || !ReferenceEquals(s.ScreenCts, cts)) return;
            s.ScreenPhase = ScreenPhase.None;
            s.ScreenCts = null;
            conn = _conn;
        }
        conn?.Send(new Msg { Type = "screen_stop", SessionId = s.Id, Mode = "view" });
        Say(LogKind.Warning, Text.T(reason));
        ScreenClosed?.Invoke(s.Id, reason);
        Emit();
    }

    /// <summary>
    /// Returns null when file transfer is not configured. Clipboard copies are saved to a receive
    /// folder for this peer, and only successful transfers with at least one file are logged, as a
    /// title plus a count of additional items.
    /// </summary>
    private TransferLink? NewTransferLink(SessionState s)
    {
        var xf = _o.TransferFiles; if (xf is null) return null;
        var folder = Screen.ScreenShare.ReceiveFolder(s.Peer.Name, s.Peer.Id, _o.DownloadsFolder);
        var link = new TransferLink(TransferSide.Technician, xf, _o.Clipboard, p => p.Purpose == TransferPurpose.ClipboardCopy ? folder : null, null, null);
        var who = Describe(s.Peer);
        link.Finished += r =>
        {
            if (!r.Ok || r.FilesOk == 0) return;
            var label = r.Info.TopLevelCount > 1 ? Text.T("t.screen.xfer.more", ["name", r.Info.Title, "count", r.Info.TopLevelCount - 1]) : r.Info.Title;
            Say(LogKind.Success, Text.T(r.Info.Outgoing ? "t.log.screen.file.sent" : "t.log.screen.file.received", ["name", label, "size", TransferNames.Size(r.Bytes, Text.Current), "who", who]));
        };
        return link;
    }

    /// <summary>
    /// Node first with 5 s, then the main endpoint with 30 s. Unlike DialDataAsync, a node failure
    /// here does not set NodeFailed.
    /// </summary>
    private async Task<Stream> DialScreenAsync(SessionState s, CancellationToken ct)
    {
        DataNode? node;
        lock (_gate) node = s.NodeFailed ? null : s.Node;
        if (node is not null)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                var viaNode = await Tls.ConnectAsync(node.ToEndpoint(), cts.Token).ConfigureAwait(false);
                return await HelloDataAsync(viaNode, s, "screen", ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Diag.Note($"Pantalla: {node.Name} no abrió el canal ({ex.GetType().Name}); se intenta por el principal");
            }
        }
        var ep = Endpoint ?? throw new IOException("sin conexión con el servidor");
        using var cts2 = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts2.CancelAfter(TimeSpan.FromSeconds(30));
        var stream = await Tls.ConnectAsync(ep, cts2.Token).ConfigureAwait(false);
        return await HelloDataAsync(stream, s, "screen", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the data-channel hello with session id and mode and expects "ok" within 30 s. The wait
    /// is cancelled by either the session or the caller. On any failure the stream is disposed
    /// before rethrowing.
    /// </summary>
    private async Task<Stream> HelloDataAsync(Stream stream, SessionState s, string? mode, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(s.Cts.Token, ct);
        cts.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            await LineIO.WriteAsync(stream, new Msg
            {
                Type = "hello", Version = 1, Role = "tech-data",
                Token = _o.Token, Hwid = _o.Hwid, SessionId = s.Id, Lang = Text.Code(Text.Current), Mode = mode
            }, cts.Token).ConfigureAwait(false);
            await LineIO.ExpectAsync(stream, "ok", cts.Token).ConfigureAwait(false);
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }

    /// <summary>
    /// Timing constants: the fleeting hint delay, the post-disconnect grace, the screen ask
    /// timeout, and the screen retry window.
    /// </summary>
    private static readonly TimeSpan FleetingHintDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan DisconnectGrace = TimeSpan.FromMilliseconds(400);
    public static TimeSpan ScreenAskTimeout { get; set; } = TimeSpan.FromSeconds(75);
    private static readonly TimeSpan ScreenRetryWindow = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Per-port state within a session. Want is the technician's intent, Requested and Denied track
    /// customer permission, and NoAuto blocks auto-mount after a manual unmount. Epoch is bumped by
    /// each mount decision so background work can tell it was superseded, and Local, Remote and
    /// Vhci are held only while mounted.
    /// </summary>
    private sealed class Dev
    {
        public bool Want;
        public bool Attaching;
        public bool Requested;
        public bool Denied;
        public bool NoAuto;
        public bool Reached;
        public int Mounts;
        public DateTimeOffset? SeenAt;
        public DateTimeOffset? MountedAt;
        public DateTimeOffset? UnpluggedAt;
        public DateTimeOffset? DisconnectGraceUntil;
        public Stream? Local;
        public Stream? Remote;
        public int? Vhci;
        public string? Error;
        public int Failures;
        public int Epoch;
        public string LastVid = "";
        public string LastPid = "";
        public DateTimeOffset LastTry = DateTimeOffset.MinValue;
        public DateTimeOffset ErrorAt = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// One session's state. Every field is read and written under the client's `_gate`, except the
    /// members that synchronize themselves: Cts, Nudge, TunnelGate and NodeReady.
    /// </summary>
    private sealed class SessionState
    {
        public bool FleetingHinted;
        public DataNode? Node;
        public bool NodeFailed;
        public bool Prefetch;
        public bool Mux;
        public bool Turbo;
        public MuxTunnel? Tunnel;
        public string? TunnelNode;
        public bool Screen;
        public bool ScreenControl;
        public ScreenPhase ScreenPhase;
        public CancellationTokenSource? ScreenCts;

        public SessionState(string id, PeerInfo peer, int port, TcpListener listener)
        {
            Id = id;
            Peer = peer;
            Port = port;
            Listener = listener;
            Started = DateTimeOffset.Now;
            Cts = new CancellationTokenSource();
            // A maximum count of 1 makes many Pokes collapse into a single wake of the attach
            // loop.
            Nudge = new SemaphoreSlim(0, 1);
            Info = new List<DeviceInfo>();
            Devs = new Dictionary<string, TechnicianClient.Dev>();
            Traffic = new TrafficMeter();
            Used = new UsedDevices();
            OldTunnels = new List<MuxTunnel>();
            TunnelGate = new SemaphoreSlim(1, 1);
            // Completed once a data node is known. Continuations run asynchronously so they never
            // run inside the lock of the code that completes it.
            NodeReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public string Id { get; }
        public PeerInfo Peer { get; }
        public int Port { get; }
        public TcpListener Listener { get; }
        public DateTimeOffset Started { get; }
        public CancellationTokenSource Cts { get; }
        public SemaphoreSlim Nudge { get; }
        public List<DeviceInfo> Info { get; set; }
        public Dictionary<string, TechnicianClient.Dev> Devs { get; }
        public TrafficMeter Traffic { get; }
        public UsedDevices Used { get; }
        public List<MuxTunnel> OldTunnels { get; }
        public SemaphoreSlim TunnelGate { get; }
        public TaskCompletionSource NodeReady { get; }

        /// <summary>
        /// Creates the device entry on first use, so callers can set flags for any bus id.
        /// </summary>
        public TechnicianClient.Dev Dev(string busId)
        {
            if (!Devs.TryGetValue(busId, out var d)) Devs[busId] = d = new TechnicianClient.Dev();
            return d;
        }

        public DeviceInfo? Find(string busId) => Info.FirstOrDefault(i => i.BusId == busId);

        public void Poke()
        {
            // The count check and the catch together tolerate races between concurrent Pokes when
            // the semaphore is already signalled.
            try { if (Nudge.CurrentCount == 0) Nudge.Release(); }
            catch (SemaphoreFullException) { }
        }
    }
}
