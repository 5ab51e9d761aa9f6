/*
 * Ships the app's diagnostic log lines to a cloud endpoint in batches, tagged with who is running
 * and on which machine. Start sets up shared state under Gate and launches one background worker,
 * and Diag feeds each new line to OnDiagLine, which queues it and sets a send deadline. The worker
 * sleeps on a one-slot semaphore until that deadline or a Poke, then posts up to BatchSize lines
 * plus the current metadata. On a failed post it puts the lines back at the front of the queue and
 * backs off. FlushAsync waits for the queue to drain, and StopAsync detaches the sink and ends the
 * worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaLin.Shared;

public static partial class DiagCloud
{
    /// <summary>
    /// Upper bound on queued lines; when it is reached, OnDiagLine drops the oldest lines to make
    /// room for new ones.
    /// </summary>
    private const int MaxQueueSize = 2000;
    /// <summary>
    /// Most lines per POST; a queue this long also makes the worker send at once instead of waiting
    /// for the deadline.
    /// </summary>
    private const int BatchSize = 180;
    private const int MaxLineChars = 700;
    private static readonly object Gate = new();
    private static readonly Queue<DiagLineDto> Pending = new();
    private static CancellationTokenSource? _cts;
    private static Task? _worker;
    /// <summary>
    /// Holds at most one permit, so any number of Pokes between two worker waits wake the worker
    /// only once.
    /// </summary>
    private static SemaphoreSlim _signal = new(0, 1);
    private static HttpClient? _http;
    private static bool _ownsHttp;
    private static string _endpoint = "";
    private static string _streamId = "";
    private static string _role = "customer";
    private static string _techUsername = "";
    private static string _clientName = "";
    private static string _clientId = "";
    private static string _sessionId = "";
    private static string _machine = "";
    private static string _engine = "";
    private static string _osVersion = Environment.OSVersion.VersionString;
    private static string _appVersion = BuildInfo.Version;
    /// <summary>
    /// Set when technician, client, session or engine changed since the last post, so a batch is
    /// sent even with no lines queued.
    /// </summary>
    private static bool _metaDirty;
    /// <summary>
    /// Completed whenever the queue has been fully sent, a send fails or the uploader stops;
    /// FlushAsync callers await it.
    /// </summary>
    private static TaskCompletionSource _flushDone = NewDoneTcs();
    private static bool _flushRequested;
    /// <summary>
    /// Earliest time the worker should send; DateTime.MaxValue means nothing is scheduled.
    /// </summary>
    private static DateTime _nextSendAtUtc = DateTime.MaxValue;
    /// <summary>
    /// Set to 1 by the first Start so the process-exit handler is added only once, however many
    /// times Start runs.
    /// </summary>
    private static int _exitHooked;

    /// <summary>
    /// Splits a log file line into its time of day, its bracketed tag and the rest of the text.
    /// </summary>
    [GeneratedRegex("^(\\d{2}:\\d{2}:\\d{2}\\.\\d{3})\\s+\\[([^\\]]+)\\]\\s+(.*)$")]
    private static partial Regex LogLineRe();

    /// <summary>
    /// Continuations run asynchronously so that completing the flush under Gate does not run
    /// FlushAsync callers inline while the lock is held.
    /// </summary>
    private static TaskCompletionSource NewDoneTcs() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Stops any earlier run, rebuilds all state under Gate, optionally queues the unsent end of
    /// today's log, and starts a fresh worker; calling it again restarts the uploader from scratch.
    /// </summary>
    public static void Start(
        string role,
        string? prefix = null,
        string? machine = null,
        string? engine = null,
        string? techUsername = null,
        string? clientName = null,
        string? baseUrl = null,
        HttpClient? httpClient = null)
    {
        // Blocks until the previous worker ends, so the new worker never shares the queue or
        // HttpClient with an old one.
        StopAsync().GetAwaiter().GetResult();

        var url = ResolveBaseUrl(baseUrl);
        if (string.IsNullOrWhiteSpace(url))
            return;

        CancellationTokenSource cts;
        lock (Gate)
        {
            Pending.Clear();
            // A new semaphore replaces the old one, so a permit left over from the previous run
            // cannot wake the new worker early.
            _signal = new SemaphoreSlim(0, 1);
            _cts = cts = new CancellationTokenSource();
            _flushDone = NewDoneTcs();
            // A GUID in "N" format is 32 hex digits; the first 24 of them become this run's stream
            // id.
            _streamId = Guid.NewGuid().ToString("N")[..24];
            // Any role other than "tech" (compared without case) is sent as "customer".
            _role = string.Equals(role, "tech", StringComparison.OrdinalIgnoreCase)
                ? "tech"
                : "customer";
            _machine = TrimTo(machine ?? Environment.MachineName, 80);
            _engine = TrimTo(engine ?? "", 40);
            _techUsername = NormalizeValidUser(techUsername);
            _clientName = TrimTo(clientName ?? "", 60);
            _clientId = "";
            _sessionId = "";
            _appVersion = BuildInfo.Version;
            _osVersion = TrimTo(Environment.OSVersion.VersionString, 80);
            _endpoint = url.TrimEnd('/') + "/api/publico/diagnostico";
            // Only a valid technician name counts as metadata worth sending before any line is
            // logged.
            _metaDirty = _techUsername.Length > 0;
            _flushRequested = false;
            _nextSendAtUtc = DateTime.MaxValue;

            if (httpClient is not null)
            {
                _http = httpClient;
                _ownsHttp = false;
            }
            else
            {
                // A client made here is owned and disposed by StopAsync; a client passed in by the
                // caller is never disposed here.
                _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                _http.DefaultRequestHeaders.UserAgent.ParseAdd($"TorvaLin/{BuildInfo.Version}");
                _ownsHttp = true;
            }

            if (!string.IsNullOrWhiteSpace(prefix))
            {
                EnqueueUnsentTailOfTodayUnlocked(prefix);
            }

            // The first send happens about one second after start, whether there are carried-over
            // log lines or only metadata.
            if (Pending.Count > 0 || _metaDirty)
                ScheduleSoonUnlocked(TimeSpan.FromSeconds(1));
        }

        if (Interlocked.Exchange(ref _exitHooked, 1) == 0)
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                // On process exit, waits up to 1.2 s for the queue to be sent before the process
                // ends.
                try { FlushAsync(TimeSpan.FromMilliseconds(1200)).GetAwaiter().GetResult(); }
                catch { /* se pierde lo último si no alcanza el tiempo */ }
            };
        }

        // The sink is attached only after the state is ready, so OnDiagLine never sees a
        // half-initialised uploader.
        Diag.SetCloudSink(OnDiagLine);
        _worker = Task.Run(() => WorkerLoopAsync(cts.Token));
    }

    /// <summary>
    /// Ajusta técnico, cliente, sesión y motor. Un técnico vacío o inválido se ignora
    /// y se mantiene el valor guardado.
    /// </summary>
    public static void Update(
        string? techUsername = null,
        string? clientName = null,
        string? clientId = null,
        string? sessionId = null,
        string? engine = null)
    {
        // Changes to technician, session or engine get a 900 ms send and a wake-up. A change to
        // client name or id alone gets a 4 s deadline, and the worker is still woken so it can
        // shorten its idle wait.
        var poke = false;
        lock (Gate)
        {
            // Ignored when the uploader is not started or is stopping.
            if (_cts is null || _cts.IsCancellationRequested) return;

            if (techUsername is not null)
            {
                var n = NormalizeValidUser(techUsername);
                if (n.Length > 0 && !string.Equals(n, _techUsername, StringComparison.Ordinal))
                {
                    _techUsername = n;
                    _metaDirty = true;
                    poke = true;
                }
            }

            if (clientName is not null)
            {
                var cn = TrimTo(clientName, 60);
                if (!string.Equals(cn, _clientName, StringComparison.Ordinal))
                {
                    _clientName = cn;
                    _metaDirty = true;
                }
            }

            if (clientId is not null)
            {
                var id = TrimTo(clientId, 32);
                if (!string.Equals(id, _clientId, StringComparison.Ordinal))
                {
                    _clientId = id;
                    _metaDirty = true;
                }
            }

            if (sessionId is not null)
            {
                var sid = TrimTo(sessionId, 64);
                if (!string.Equals(sid, _sessionId, StringComparison.Ordinal))
                {
                    _sessionId = sid;
                    _metaDirty = true;
                    poke = true;
                }
            }

            if (engine is not null)
            {
                var eng = TrimTo(engine, 40);
                if (!string.Equals(eng, _engine, StringComparison.Ordinal))
                {
                    _engine = eng;
                    _metaDirty = true;
                    poke = true;
                }
            }

            if (poke)
                ScheduleSoonUnlocked(TimeSpan.FromMilliseconds(900));
            else if (_metaDirty)
            {
                ScheduleSoonUnlocked(TimeSpan.FromSeconds(4));
                poke = true;
            }
        }

        if (poke)
            Poke();
    }

    /// <summary>Espera, como mucho el tiempo indicado, a que lo pendiente se envíe a la nube.</summary>
    public static async Task FlushAsync(TimeSpan timeout)
    {
        // Nothing is waited for when the uploader is stopped or there is neither a line nor
        // metadata to send.
        Task waitTask;
        lock (Gate)
        {
            if (_cts is null || _worker is null) return;
            if (Pending.Count == 0 && !_metaDirty) return;

            _flushRequested = true;
            // Concurrent flush calls share the same pending completion; a new one is made only
            // after the previous flush finished.
            if (_flushDone.Task.IsCompleted)
                _flushDone = NewDoneTcs();
            _nextSendAtUtc = DateTime.UtcNow;
            waitTask = _flushDone.Task;
        }

        Poke();
        // A timeout or fault here is swallowed, so a slow network makes FlushAsync return after
        // the given timeout instead of throwing.
        try { await waitTask.WaitAsync(timeout).ConfigureAwait(false); }
        catch { /* seguimos igual */ }
    }

    public static async Task StopAsync()
    {
        // Detached first so no new lines arrive while the state is being torn down.
        Diag.SetCloudSink(null);

        CancellationTokenSource? cts;
        HttpClient? http;
        bool ownsHttp;
        Task? worker;
        lock (Gate)
        {
            cts = _cts;
            worker = _worker;
            http = _http;
            ownsHttp = _ownsHttp;
            _cts = null;
            _worker = null;
            _http = null;
            _ownsHttp = false;
            Pending.Clear();
            _metaDirty = false;
            // Releases any FlushAsync caller still waiting, since the cleared queue will never be
            // sent.
            _flushDone.TrySetResult();
        }

        if (cts is not null)
        {
            // Cancelled outside the lock; the Poke wakes a worker that may be waiting on the
            // semaphore.
            try { cts.Cancel(); } catch { }
            Poke();
        }

        if (worker is not null)
        {
            // Waits at most 2 s for the worker; the HttpClient is disposed afterwards even if the
            // worker is still running.
            try { await worker.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch { /* cortado al cerrar */ }
        }

        cts?.Dispose();
        if (ownsHttp)
            http?.Dispose();
    }

    /// <summary>
    /// Called for each new log line. Errors, warnings and "diag" lines that match
    /// LooksImportantDiag are priority lines. CR and LF become spaces so each entry stays on one
    /// line, and text over MaxLineChars is cut and ends with "…".
    /// </summary>
    private static void OnDiagLine(DateTimeOffset when, string kind, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        var priority = string.Equals(kind, "Error", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "Warning", StringComparison.OrdinalIgnoreCase)
            || (string.Equals(kind, "diag", StringComparison.OrdinalIgnoreCase) && LooksImportantDiag(text));

        var clean = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (clean.Length > MaxLineChars)
            clean = clean[..MaxLineChars] + "…";

        var shouldPoke = false;
        lock (Gate)
        {
            if (_cts is null || _cts.IsCancellationRequested) return;

            // When the queue is full, the oldest lines are dropped so the newest are kept.
            while (Pending.Count >= MaxQueueSize)
                Pending.Dequeue();

            Pending.Enqueue(new DiagLineDto(
                when.LocalDateTime.ToString("HH:mm:ss.fff"),
                TrimTo(kind, 16),
                clean,
                _sessionId.Length > 0 ? _sessionId : null));

            ScheduleSoonUnlocked(priority || Pending.Count >= BatchSize
                ? TimeSpan.FromMilliseconds(900)
                : TimeSpan.FromSeconds(4));

            // The worker is woken for priority lines, for a full batch, or for the first line
            // after an empty queue, because it may be in its 30 s idle wait.
            if (priority || Pending.Count >= BatchSize || Pending.Count == 1)
                shouldPoke = true;
        }

        if (shouldPoke)
            Poke();
    }

    /// <summary>
    /// Only brings the deadline forward. For example, with a send due in 4 s, a priority line moves
    /// it to 0.9 s, but a later ordinary line cannot push it back to 4 s.
    /// </summary>
    private static void ScheduleSoonUnlocked(TimeSpan delay)
    {
        var due = DateTime.UtcNow + delay;
        if (due < _nextSendAtUtc)
            _nextSendAtUtc = due;
    }

    /// <summary>
    /// Adds the single permit only when it is free; a race with another Poke raises on Release and
    /// is ignored.
    /// </summary>
    private static void Poke()
    {
        try
        {
            var signal = _signal;
            if (signal.CurrentCount == 0)
                signal.Release();
        }
        catch
        {
            // OK — el hilo sigue en su tiempo de espera.
        }
    }

    /// <summary>
    /// Each pass decides under Gate whether to send now or how long to sleep, then posts one batch
    /// outside the lock and updates the schedule from the result.
    /// </summary>
    private static async Task WorkerLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // With nothing queued and no metadata to send, the worker sleeps 30 s unless poked.
            int waitMs = 30_000;
            var shouldSend = false;

            lock (Gate)
            {
                if (_flushRequested || Pending.Count >= BatchSize)
                {
                    shouldSend = Pending.Count > 0 || _metaDirty;
                    waitMs = 0;
                }
                else if (Pending.Count > 0 || _metaDirty)
                {
                    var remaining = _nextSendAtUtc - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero)
                    {
                        shouldSend = true;
                        waitMs = 0;
                    }
                    else
                    {
                        // The wait is kept between 50 ms and 15 s. For example, 3.2 s left gives
                        // 3200 ms, and 20 ms left gives 50 ms, then the deadline is checked again.
                        waitMs = (int)Math.Clamp(remaining.TotalMilliseconds, 50, 15_000);
                    }
                }
            }

            if (!shouldSend)
            {
                try { await _signal.WaitAsync(waitMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                continue;
            }

            List<DiagLineDto>? takenLines = null;
            var sentMeta = false;
            DiagBatchDto? payload;
            HttpClient? http;
            string? endpoint;

            lock (Gate)
            {
                http = _http;
                endpoint = _endpoint;
                if (http is null || string.IsNullOrEmpty(endpoint))
                    payload = null;
                else
                {
                    takenLines = new List<DiagLineDto>(Math.Min(BatchSize, Pending.Count));
                    while (takenLines.Count < BatchSize && Pending.Count > 0)
                        takenLines.Add(Pending.Dequeue());

                    payload = new DiagBatchDto(
                        _streamId,
                        _role,
                        _techUsername.Length > 0 ? _techUsername : null,
                        _clientName.Length > 0 ? _clientName : null,
                        _clientId.Length > 0 ? _clientId : null,
                        _sessionId.Length > 0 ? _sessionId : null,
                        _machine,
                        _appVersion,
                        _osVersion,
                        _engine.Length > 0 ? _engine : null,
                        takenLines);

                    sentMeta = _metaDirty;
                    _metaDirty = false;
                }
            }

            // Without an HttpClient or endpoint, the worker loop ends.
            if (payload is null) return;

            var success = false;
            try
            {
                using var response = await http!.PostAsJsonAsync(endpoint!, payload, ct).ConfigureAwait(false);
                // A 4xx answer other than 429 counts as delivered, so the batch is dropped instead
                // of being sent again and again.
                success = response.IsSuccessStatusCode ||
                          ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500 &&
                           (int)response.StatusCode != 429);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                // Sin red / nube caída: se reencola y reintentamos en un rato.
            }

            lock (Gate)
            {
                // On failure the taken lines go back in front of lines queued meanwhile, and the
                // metadata is marked dirty again. Lines past MaxQueueSize are dropped from the
                // newer ones. For example, 180 taken lines and 1900 newer ones keep all 180 and
                // the first 1820 newer ones.
                if (!success && ((takenLines?.Count ?? 0) > 0 || sentMeta))
                {
                    if (sentMeta) _metaDirty = true;
                    if (takenLines is not null && takenLines.Count > 0)
                    {
                        var carryOver = Pending.ToArray();
                        Pending.Clear();
                        foreach (var line in takenLines)
                        {
                            if (Pending.Count < MaxQueueSize)
                                Pending.Enqueue(line);
                        }
                        foreach (var line in carryOver)
                        {
                            if (Pending.Count < MaxQueueSize)
                                Pending.Enqueue(line);
                        }
                    }

                    // After a failure, the next send is scheduled 12 s later, and flush waiters
                    // are released instead of waiting through the retries.
                    _nextSendAtUtc = DateTime.UtcNow.AddSeconds(12);
                    _flushRequested = false;
                    _flushDone.TrySetResult();
                }
                else if (Pending.Count > 0 || _metaDirty)
                {
                    // More remains after a good send, so the next batch follows after 250 ms.
                    _nextSendAtUtc = DateTime.UtcNow.AddMilliseconds(250);
                }
                else
                {
                    _nextSendAtUtc = DateTime.MaxValue;
                    _flushRequested = false;
                    _flushDone.TrySetResult();
                }
            }

            if (!success)
            {
                // An extra 10 s pause after any failure; cancelling the token during it ends the
                // worker.
                try { await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }

            takenLines = null;
        }
    }

    /// <summary>
    /// Queues, once per day and prefix, the end of today's log file as "prev" lines, then writes a
    /// marker file so later starts on the same day skip it. Any error is swallowed and queues
    /// nothing more.
    /// </summary>
    private static void EnqueueUnsentTailOfTodayUnlocked(string prefix)
    {
        try
        {
            var day = DateOnly.FromDateTime(DateTime.Now);
            var okMarker = Path.Combine(Diag.Dir, $".nube-{prefix}-{day:yyyy-MM-dd}.ok");
            DeleteOldMarkers(prefix);
            if (File.Exists(okMarker)) return;

            var logPath = Path.Combine(Diag.Dir, $"{prefix}-{day:yyyy-MM-dd}.log");
            if (!File.Exists(logPath)) return;

            string[] lines;
            // Opened with ReadWrite sharing because the logger may still be writing to the same
            // file.
            using (var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                var tail = new Queue<string>();
                while (reader.ReadLine() is { } line)
                {
                    // Only about the last MaxQueueSize lines of the file are kept in memory.
                    if (tail.Count > MaxQueueSize) tail.Dequeue();
                    tail.Enqueue(line);
                }

                lines = tail.ToArray();
            }

            var total = lines.Length;
            if (total > 0)
            {
                // Looks in the last 30 lines for a "==== " header with the current version, taken
                // as the start of this run, and stops before it. For example, with 2001 lines and
                // the header at index 1995, reading stops at 1995.
                for (var i = total - 1; i >= Math.Max(0, total - 30); i--)
                {
                    if (lines[i].Contains("==== ", StringComparison.Ordinal)
                        && lines[i].Contains(BuildInfo.Version, StringComparison.Ordinal))
                    {
                        total = i;
                        break;
                    }
                }
            }

            var from = Math.Max(0, total - 160);
            for (var i = from; i < total; i++)
            {
                var raw = lines[i];
                if (raw.Trim().Length == 0) continue;

                var m = LogLineRe().Match(raw.Trim());
                if (m.Success)
                {
                    // A parsed line keeps its time and joins the tag and text; a line that does
                    // not parse is sent with an empty time.
                    Pending.Enqueue(new DiagLineDto(
                        m.Groups[1].Value,
                        "prev",
                        TrimTo($"[{m.Groups[2].Value}] {m.Groups[3].Value}", MaxLineChars)));
                }
                else
                {
                    Pending.Enqueue(new DiagLineDto("", "prev", TrimTo(raw.Trim(), MaxLineChars)));
                }
            }

            Directory.CreateDirectory(Diag.Dir);
            File.WriteAllText(okMarker, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch
        {
            // Si no se lee el log previo, la app sigue igual.
        }
    }

    /// <summary>
    /// Deletes this prefix's marker files written more than 14 days ago, so the log folder does not
    /// fill with them; errors are ignored.
    /// </summary>
    private static void DeleteOldMarkers(string prefix)
    {
        try
        {
            if (!Directory.Exists(Diag.Dir)) return;

            foreach (var marker in Directory.GetFiles(Diag.Dir, ".nube-" + prefix + "-*.ok"))
            {
                if (File.GetLastWriteTimeUtc(marker) < DateTime.UtcNow.AddDays(-14))
                    File.Delete(marker);
            }
        }
        catch { }
    }

    private static string ResolveBaseUrl(string? explicitBaseUrl)
    {
        if (!string.IsNullOrWhiteSpace(explicitBaseUrl))
            return explicitBaseUrl.Trim();

        return "https://support-hub.example";
    }

    /// <summary>
    /// Returns the normalised name when Usernames.Validate returns null for it, otherwise an empty
    /// string, which Start and Update treat as no technician.
    /// </summary>
    private static string NormalizeValidUser(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var u = Usernames.Normalize(raw);
        return Usernames.Validate(u) is null ? u : "";
    }

    private static bool LooksImportantDiag(string text) =>
        text.Contains("fall", StringComparison.OrdinalIgnoreCase)
        || text.Contains("fail", StringComparison.OrdinalIgnoreCase)
        || text.Contains("error", StringComparison.OrdinalIgnoreCase)
        || text.Contains("No se pudo", StringComparison.OrdinalIgnoreCase)
        || text.Contains("evteza:", StringComparison.OrdinalIgnoreCase)
        || text.Contains("Montaje [", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null or empty text becomes an empty string; longer text is cut to max characters.
    /// </summary>
    private static string TrimTo(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length <= max ? s : s[..max];
    }
}
