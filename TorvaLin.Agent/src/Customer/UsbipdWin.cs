using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using TorvaLin.Shared;

namespace TorvaLin.Agent.Customer;

/// <summary>
/// Host that delegates to usbipd-win, supervised by TorvaLin.
///
/// Everything gets undone at the end of the session: each policy is removed
/// and each binding made during the session is undone.
///
/// The journal at %AppData%\Pandonymus\TorvaLin\motor-usb.json records what was
/// granted, so a later crash can be undone on the next start.
///
/// While the session lasts, the installed usbipd-win engine can be swapped
/// for TorvaLin's own Motor (FastEngine). With no Motor bundled, the Agent
/// keeps the installed engine.
/// </summary>
public sealed partial class UsbipdWin : IUsbIpHost
{
    private sealed class State
    {
        [JsonPropertyName("Devices")] public List<StateDevice> Devices { get; set; } = new();
    }

    private sealed class StateDevice
    {
        [JsonPropertyName("BusId")] public string? BusId { get; set; }
        [JsonPropertyName("ClientIPAddress")] public string? ClientIPAddress { get; set; }
        [JsonPropertyName("Description")] public string? Description { get; set; }
        [JsonPropertyName("InstanceId")] public string? InstanceId { get; set; }
        [JsonPropertyName("IsForced")] public bool IsForced { get; set; }
        [JsonPropertyName("PersistedGuid")] public string? PersistedGuid { get; set; }
    }

    private const string FirewallRule = "TorvaLin-bloqueo-temporal-usbipd";

    // Bindings that existed before the session started; these are never undone.
    private HashSet<string>? _boundBefore;
    private bool _firewall;

    private readonly string _journal;
    private readonly object _gate = new();
    private readonly Dictionary<string /*busid*/, string /*guid*/> _policies = new();
    private readonly Dictionary<string /*guid*/, string /*busid*/> _binds = new();
    private readonly string? _exe;
    private readonly Func<string, Task> _reconnect;

    private Task<bool>? _recovery;
    private Journal? _pending;

    private readonly IEngineSwitch? _engine;
    private bool _engineOn;
    private bool _usePolicy = true;
    private bool _firewallCleaned;

    public UsbipdWin(string? journal = null, string? exePath = null,
        Func<string, Task>? reconnect = null, IEngineSwitch? engine = null)
    {
        // An explicit exe path means a test rig: never mix it with the real
        // bundled Motor. Everywhere else the Motor is the default motor.
        _engine = engine ?? (exePath is null ? FastEngine.FromBundle(() => ExePath) : null);
        _journal = journal ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Dralavik", "TorvaLin", "motor-usb.json");
        _exe = exePath;
        _reconnect = reconnect ?? (id => Task.Run(() => UsbPort.Reconnect(id)));
    }

    public string Address => "127.0.0.1:3240";
    public string? ExePath => _exe ?? Util.FindExecutable(
        "usbipd.exe",
        Util.ProgramFiles("usbipd-win", "usbipd.exe"));

    [GeneratedRegex("[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}")]
    private static partial Regex GuidRe();

    [GeneratedRegex(@"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase)]
    private static partial Regex VidPidRe();

    private Task<ProcessRunner.Result> Run(params string[] args) =>
        ProcessRunner.RunAsync(ExePath ?? "usbipd.exe", args, TimeSpan.FromSeconds(60));

    public async Task<HostStatus> CheckAsync()
    {
        if (!OperatingSystem.IsWindows() || ExePath is null) return HostStatus.NotInstalled;

        // A rule left behind by a crashed session is removed once, unless
        // this session put it there.
        if (!_firewallCleaned)
        {
            _firewallCleaned = true;
            bool mine;
            lock (_gate) { mine = _firewall; }
            if (!mine)
            {
                await ProcessRunner
                    .RunAsync("netsh.exe", ["advfirewall", "firewall", "delete", "rule", $"name={FirewallRule}"],
                        TimeSpan.FromSeconds(20))
                    .ConfigureAwait(false);
            }
        }

        if (await ReachableAsync().ConfigureAwait(false)) return HostStatus.Ready;

        await ProcessRunner.RunAsync("sc.exe", ["start", "usbipd"], TimeSpan.FromSeconds(20))
            .ConfigureAwait(false);

        // After starting the service, it is polled up to 10 × 500 ms, which is about 5 s plus up
        // to 2 s per connect attempt.
        for (var i = 0; i < 10; i++)
        {
            if (await ReachableAsync().ConfigureAwait(false)) return HostStatus.Ready;
            await Task.Delay(500).ConfigureAwait(false);
        }

        return HostStatus.NotRunning;
    }

    private async Task<bool> ReachableAsync()
    {
        try
        {
            using var c = new System.Net.Sockets.TcpClient();
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // Only whether a TCP connect succeeds on the usbipd port is checked. Any failure,
            // including the 2 s timeout, counts as unreachable.
            await c.ConnectAsync("127.0.0.1", 3240, cancel.Token).ConfigureAwait(false);
            return true;
        }
        catch { return false; }
    }

    private async Task<State> StateAsync()
    {
        var r = await Run("state").ConfigureAwait(false);
        if (!r.Ok) throw new InvalidOperationException("El Motor USB no respondió: " + r.Output);

        // Anything printed before the JSON object is skipped. Output with no '{' is parsed as it
        // stands and throws if it is not JSON.
        var i = r.Output.IndexOf('{');
        var json = i < 0 ? r.Output : r.Output[i..];
        // A literal "null" document yields an empty state rather than null.
        return JsonSerializer.Deserialize<State>(json) ?? new State();
    }

    public async Task<List<LocalUsbDevice>> ListAsync()
    {
        // The leftovers of an interrupted session are undone before reading the
        // state.
        var recovered = await RecoverAsync().ConfigureAwait(false);

        var st = await StateAsync().ConfigureAwait(false);

        // _boundBefore is taken only after recovery succeeds, so leftovers from a crash are not
        // mistaken for someone else's bindings. ??= keeps a snapshot that BeginSessionAsync
        // already set.
        if (recovered)
        {
            lock (_gate)
            {
                _boundBefore ??= BoundByOthers(st);
            }
        }

        var result = new List<LocalUsbDevice>();
        foreach (var d in st.Devices)
        {
            if (string.IsNullOrEmpty(d.BusId)) continue;

            var m = VidPidRe().Match(d.InstanceId ?? "");

            result.Add(new LocalUsbDevice(
                d.BusId,
                m.Success ? m.Groups[1].Value.ToLowerInvariant() : "",
                m.Success ? m.Groups[2].Value.ToLowerInvariant() : "",
                string.IsNullOrWhiteSpace(d.Description) ? Text.T("a.devicefallback") : d.Description,
                d.PersistedGuid is not null,
                !string.IsNullOrEmpty(d.ClientIPAddress),
                d.IsForced));
        }

        return result;
    }

    /// <summary>
    /// Invoked under the lock. Bindings that exist but were not made by this
    /// host.
    /// </summary>
    private HashSet<string> BoundByOthers(State st) =>
        st.Devices
            .Where(d => d.PersistedGuid is { } g && !_binds.ContainsKey(g))
            .Select(d => d.PersistedGuid!)
            .ToHashSet();

    public async Task BeginSessionAsync(bool fastEngine = true)
    {
        // A previous crash could have left things bound. That gets undone here
        // before _boundBefore is taken.
        try
        {
            if (await RecoverAsync().ConfigureAwait(false))
            {
                var st = await StateAsync().ConfigureAwait(false);
                // This snapshot replaces any earlier one. If recovery or state fails, the previous
                // _boundBefore stays in place.
                lock (_gate) { _boundBefore = BoundByOthers(st); }
            }
        }
        catch { /* keep what was there */ }

        // A leftover rule from a previous crash would otherwise persist.
        try
        {
            await ProcessRunner
                .RunAsync("netsh.exe", ["advfirewall", "firewall", "delete", "rule", $"name={FirewallRule}"],
                    TimeSpan.FromSeconds(20))
                .ConfigureAwait(false);

            var r = await ProcessRunner
                .RunAsync("netsh.exe", ["advfirewall", "firewall", "add", "rule", $"name={FirewallRule}",
                        "dir=in", "action=block", "protocol=TCP", "localport=3240"],
                    TimeSpan.FromSeconds(20))
                .ConfigureAwait(false);

            // _firewall is true only when this host added the rule. CheckAsync and EndSessionAsync
            // use it to decide whether the rule is theirs to keep or delete.
            lock (_gate) { _firewall = r.Ok; }
        }
        catch (Exception) { lock (_gate) { _firewall = false; } }

        // The Motor only goes live after the firewall and the snapshot. When
        // the operator toggled the Motor off, the installed engine runs for
        // this session.
        if (_engine is not null && fastEngine)
        {
            var on = await _engine.StartAsync().ConfigureAwait(false);
            lock (_gate) { _engineOn = on; }
        }
        else if (_engine is not null)
            Diag.Note("Motor USB sin reinicio: apagado desde el panel; se usa el instalado");
    }

    public async Task ShareAsync(string busId)
    {
        bool usePolicy;
        lock (_gate)
        {
            if (_policies.ContainsKey(busId)) return;
            usePolicy = _usePolicy;
        }
        if (!usePolicy) return;
        var r = await Run("policy", "add", "--effect", "Allow", "--operation", "AutoBind", "--busid", busId)
            .ConfigureAwait(false);

        var m = GuidRe().Match(r.Output);
        lock (_gate)
        {
            // A GUID in the output marks the policy command as supported. A failed add still
            // records the bus ID with an empty GUID, so the device is not retried. That empty
            // entry is never removed or written to the journal.
            if (m.Success) _policies[busId] = r.Ok ? m.Value : "";
            else _usePolicy = false;
        }
        SaveJournal();
    }

    public async Task UnshareAsync(string busId)
    {
        string? policy;
        List<string> ours;
        lock (_gate)
        {
            _policies.Remove(busId, out policy);
            ours = _binds.Where(b => b.Value == busId).Select(b => b.Key).ToList();
        }
        if (!string.IsNullOrEmpty(policy))
            await Run("policy", "remove", "--guid", policy).ConfigureAwait(false);

        HashSet<string> before;
        lock (_gate) { before = _boundBefore ?? []; }

        try
        {
            var st = await StateAsync().ConfigureAwait(false);

            // This undoes bindings on this bus ID that did not exist before the session, plus any
            // this host recorded. The union removes duplicates, so each GUID is unbound at most
            // once.
            foreach (var guid in st.Devices
                .Where(d => d.BusId == busId && d.PersistedGuid is { } g && !before.Contains(g))
                .Select(d => d.PersistedGuid!)
                .Union(ours)
                .ToList())
            {
                await UnbindAsync(st, guid).ConfigureAwait(false);
            }
        }
        catch { }

        // The recorded bindings are dropped even if the unbind above threw. The state query covers
        // later sessions only through _boundBefore.
        lock (_gate) { foreach (var g in ours) _binds.Remove(g); }
        SaveJournal();
    }

    public async Task<bool> CaptureAsync(string busId, string vid, string pid)
    {
        var st = await StateAsync().ConfigureAwait(false);

        var me = Find(st, busId, vid, pid);
        if (me is null) return false;

        // A device that is already forced or attached to a client needs no bind, so it reports
        // success as it is.
        if (me.IsForced) return true;
        if (!string.IsNullOrEmpty(me.ClientIPAddress)) return true;

        lock (_gate)
        {
            if (me.PersistedGuid is { } g1 && _boundBefore?.Contains(g1) == true)
                return true;
        }

        var attach = await Run("bind", "--busid", busId, "--force").ConfigureAwait(false);

        st = await StateAsync().ConfigureAwait(false);
        // The device is matched by InstanceId rather than bus ID, because a forced bind can
        // recreate it under a new bus ID.
        var bound = st.Devices.FirstOrDefault(x => x.InstanceId == me.InstanceId);

        if (bound?.PersistedGuid is { } g2)
        {
            lock (_gate)
            {
                // A binding that existed before the session is never recorded. Otherwise
                // UnshareAsync or a crash recovery would undo a binding this host did not make.
                if (_boundBefore?.Contains(g2) != true) _binds[g2] = busId;
            }
            // The journal is written before the outcome is checked. A bind that went through but
            // reported failure is still undone after a crash.
            SaveJournal();
        }

        // Success needs both a good exit code and the device reporting as forced in the fresh
        // state. Either one alone is not enough.
        if (!attach.Ok || bound is not { IsForced: true }) return false;

        if (NeedsRestart(attach.Output) && bound.InstanceId is { } id)
            await RestartAsync(id, busId).ConfigureAwait(false);

        return true;
    }

    private static bool NeedsRestart(string output) =>
        output.Contains("reboot", StringComparison.OrdinalIgnoreCase);

    private static StateDevice? Find(State st, string busId, string vid, string pid) =>
        st.Devices.FirstOrDefault(d =>
        {
            if (d.BusId != busId) return false;
            var m = VidPidRe().Match(d.InstanceId ?? "");
            return m.Success
                && m.Groups[1].Value.Equals(vid, StringComparison.OrdinalIgnoreCase)
                && m.Groups[2].Value.Equals(pid, StringComparison.OrdinalIgnoreCase);
        });

    private async Task RestartAsync(string instanceId, string? busId)
    {
        // If the reconnect fails, the wait is skipped, because the device will not come back on
        // its own.
        try { await _reconnect(instanceId).ConfigureAwait(false); }
        catch { return; }

        if (busId is null) return;

        // The service takes a moment to recreate the device as a bus ID.
        for (var i = 0; i < 20; i++)
        {
            await Task.Delay(250).ConfigureAwait(false);
            try
            {
                var st = await StateAsync().ConfigureAwait(false);
                if (st.Devices.Any(x => x.BusId == busId)) break;
            }
            catch { break; }
        }
    }

    private async Task UnbindAsync(State st, string guid)
    {
        var dev = st.Devices.FirstOrDefault(x => x.PersistedGuid == guid);
        if (dev is null) return;

        var r = await Run("unbind", "--guid", guid).ConfigureAwait(false);
        // A restart is needed only for a forced device whose unbind output asks for a reboot. The
        // null bus ID skips waiting for the device to reappear.
        if (dev.IsForced && NeedsRestart(r.Output) && !string.IsNullOrEmpty(dev.BusId))
            if (dev.InstanceId is { } id)
                await RestartAsync(id, null).ConfigureAwait(false);
    }

    private void SaveJournal()
    {
        Journal snapshot;
        lock (_gate)
        {
            snapshot = new Journal
            {
                Policies = _policies.Values.Where(g => g.Length > 0).ToList(),
                Binds = new Dictionary<string, string>(_binds),
            };

            // Entries of a journal still being recovered are kept, so a crash
            // during recovery does not lose them.
            if (_pending is { } p)
            {
                // The pending journal entries are merged in, so the file never shrinks below what
                // still has to be recovered.
                snapshot.Policies = snapshot.Policies.Union(p.Policies).ToList();
                foreach (var (g, b) in p.Binds) snapshot.Binds.TryAdd(g, b);
            }
        }

        try
        {
            // With nothing left to undo, the file is deleted instead of written. RecoverCoreAsync
            // then treats a missing file as nothing to recover.
            if (snapshot.Policies.Count == 0 && snapshot.Binds.Count == 0)
            {
                File.Delete(_journal);
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_journal)!);
            File.WriteAllText(_journal, JsonSerializer.Serialize(snapshot));
        }
        catch { /* if the journal cannot be written, the session still continues */ }
    }

    /// <summary>
    /// Undoes an aborted session. Concurrent callers share the recovery in
    /// progress; a failed one is retried on the next call.
    /// </summary>
    private async Task<bool> RecoverAsync()
    {
        bool ok;

        Task<bool> t;
        lock (_gate)
        {
            // Concurrent callers await the same task, so the journal is replayed once. A completed
            // task stays cached, so later calls return at once without rereading the file.
            t = _recovery ??= RecoverCoreAsync();
        }

        ok = await t.ConfigureAwait(false);

        lock (_gate)
        {
            if (ok)
            {
                // From here on the journal and the state agree. Leaving them in
                // place would apply them twice.
                _pending = null;
                return ok;
            }

            // A failed recovery is cleared so the next call retries it. The reference check avoids
            // clearing a newer attempt that another caller already started.
            if (ReferenceEquals(_recovery, t)) _recovery = null;
        }

        return ok;
    }

    private async Task<bool> RecoverCoreAsync()
    {
        try
        {
            if (!File.Exists(_journal)) return true;

            Journal? j = null;
            try
            {
                // An unreadable or corrupt journal is skipped and deleted below, so it cannot
                // block every later start.
                j = JsonSerializer.Deserialize<Journal>(File.ReadAllText(_journal));
            }
            catch { }

            if (j is not null)
            {
                // so a SaveJournal from another thread keeps these entries
                // until the recovery is done
                lock (_gate) { _pending = j; }

                foreach (var guid in j.Policies)
                    await Run("policy", "remove", "--guid", guid).ConfigureAwait(false);

                var st = await StateAsync().ConfigureAwait(false);
                foreach (var guid in j.Binds.Keys)
                    await UnbindAsync(st, guid).ConfigureAwait(false);
            }

            // The file is deleted only after every policy removal and unbind ran. An exception in
            // StateAsync keeps it for a retry.
            File.Delete(_journal);
            return true;
        }
        catch { return false; }
    }

    public async Task EnsureBoundAsync(LocalUsbDevice device)
    {
        bool usePolicy;
        lock (_gate) { usePolicy = _usePolicy; }
        // With the policy, the device is bound as soon as it is attached.
        if (usePolicy || device.Bound) return;

        var r = await Run("bind", "--busid", device.BusId).ConfigureAwait(false);
        if (!r.Ok) throw new InvalidOperationException(r.Output);
    }

    /// <summary>
    /// Stops the adb processes running on this machine. Returns how many
    /// were stopped.
    /// </summary>
    public async Task<int> StopLocalAdbAsync()
    {
        var stopped = 0;
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("adb"))
        {
            try
            {
                p.Kill(entireProcessTree: true);
                await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                stopped++;
                // Only a kill followed by an exit within 2 s counts as stopped. A timeout or error
                // skips the counter.
                continue;
            }
            catch { /* already exited, or could not be stopped */ }
            finally
            {
                p.Dispose();
            }
        }
        return stopped;
    }

    public async Task EndSessionAsync()
    {
        List<string> guids;
        IEngineSwitch? engine;
        HashSet<string> before;
        bool fw;
        lock (_gate)
        {
            guids = _policies.Values.Where(g => g.Length > 0).ToList();
            _policies.Clear();
            // A null _boundBefore means no snapshot was taken, so every binding in the state gets
            // undone.
            before = _boundBefore ?? [];
            fw = _firewall;
            // _firewall is cleared under the lock, so a concurrent CheckAsync would treat the rule
            // as a leftover.
            _firewall = false;
        }

        foreach (var guid in guids)
            await Run("policy", "remove", "--guid", guid).ConfigureAwait(false);

        var undone = false;
        try
        {
            var st = await StateAsync().ConfigureAwait(false);
            foreach (var d in st.Devices.ToList())
            {
                if (d.PersistedGuid is { } g && !before.Contains(g))
                    await UnbindAsync(st, g).ConfigureAwait(false);
            }
            undone = true;
        }
        catch { /* the record below is what lets the next session finish the job */ }

        // _binds is cleared only when the state pass finished. Otherwise the journal keeps those
        // GUIDs so the next RecoverAsync can unbind them.
        if (undone) lock (_gate) { _binds.Clear(); }
        SaveJournal();

        if (fw)
        {
            await ProcessRunner
                .RunAsync("netsh.exe", ["advfirewall", "firewall", "delete", "rule", $"name={FirewallRule}"],
                    TimeSpan.FromSeconds(20))
                .ConfigureAwait(false);
        }

        // Last, once the devices have been returned to the service's control.
        engine = TakeEngine();
        if (engine is not null) await engine.StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// A mount failed inside the Motor: it is stopped and the installed
    /// engine serves the rest of the session.
    /// </summary>
    public async Task EngineTroubleAsync(uint status)
    {
        var engine = TakeEngine();
        if (engine is null) return;
        Diag.Note($"Motor USB sin reinicio: un montaje falló dentro del motor (estado {status}); el resto de la sesión, el instalado");
        await engine.StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the running Motor, so it is stopped only once. Null when none
    /// is running.
    /// </summary>
    private IEngineSwitch? TakeEngine()
    {
        lock (_gate)
        {
            // _engineOn is cleared under the lock, so EndSessionAsync and EngineTroubleAsync never
            // both stop the engine.
            if (_engine is null || !_engineOn) return null;
            _engineOn = false;
            return _engine;
        }
    }

    private sealed class Journal
    {
        [JsonPropertyName("policies")] public List<string> Policies { get; set; } = new();
        [JsonPropertyName("binds")] public Dictionary<string, string> Binds { get; set; } = new();
    }
}
