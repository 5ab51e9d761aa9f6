namespace TorvaLin.Agent;

/// <summary>Chat-message line in the session panel; lines from "system" are agent notices.</summary>
public sealed record ChatLine(string From, string Text, DateTimeOffset At)
{
    public const string System = "system";

    public string? SessionId { get; init; }

    /// <summary>
    /// Ordinal comparison against "system"; a sender named "System" is not treated as a notice.
    /// </summary>
    public bool IsSystem => From == System;
}

/// <summary>
/// What came through the device. Description + human mode word — the
/// raw VID:PID is never shown; the technician cares what
/// they "attached", not usbip's model of the bus.
/// </summary>
public sealed record UsedDevice(string Description, string Mode);

/// <summary>
/// Everything recorded for one session: who took part, when it ran,
/// which devices came through, the relay byte counters and why it ended.
/// </summary>
/// <param name="SessionId">Session identifier; the ticket code is derived from it.</param>
/// <param name="Technician">Login username.</param>
/// <param name="TechnicianName">Display name.</param>
/// <param name="Started">When the session started.</param>
/// <param name="Ended">When the session was torn down.</param>
/// <param name="Devices">Distinct devices that came through during the session.</param>
/// <param name="BytesIn">Relay bytes, client to host.</param>
/// <param name="BytesOut">Relay bytes, host to client.</param>
/// <param name="EndReason">Machine-readable cause ("customer", "error").</param>
public sealed record SessionSummary(
    string SessionId,
    string Technician,
    string TechnicianName,
    string CustomerName,
    string ClientId,
    DateTimeOffset Started,
    DateTimeOffset Ended,
    IReadOnlyList<UsedDevice> Devices,
    long BytesIn,
    long BytesOut,
    string EndReason)
{
    public TimeSpan Duration => Ended - Started;
    /// <summary>
    /// Total relay traffic in both directions; two longs, so a single session's counters fit
    /// without overflow concerns at realistic sizes.
    /// </summary>
    public long Bytes => BytesIn + BytesOut;

    /// <summary>
    /// The code printed on the ticket: session id uppercased and grouped
    /// — "lztwabc7xq" stamped as "PS-LZTW-ABC7". For ids shorter than 8
    /// it degrades to plain "PS-xxx" — never a throw at ticket-print time.
    /// </summary>
    public string Folio => SessionId.Length < 8
        ? "PS-" + SessionId.ToUpperInvariant()
        : "PS-" + SessionId[..4].ToUpperInvariant() + "-" + SessionId.Substring(4, 4).ToUpperInvariant();
}

/// <summary>Devices seen during this agent's run, in first-seen order, capped.</summary>
public sealed class UsedDevices
{
    private readonly object _gate = new();
    private readonly List<UsedDevice> _list = [];
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    public void Add(string busId, string vid, string pid, string description)
    {
        var mode = TorvaLin.Shared.UsbModes.Detect(vid, pid, description);
        lock (_gate)
            if (_seen.Add($"{busId}|{vid}:{pid}") && _list.Count < 20)
                _list.Add(new UsedDevice(string.IsNullOrWhiteSpace(description) ? mode.Name : description.Trim(), mode.Label));
    }

    public IReadOnlyList<UsedDevice> Snapshot()
    {
        // Returns a copy taken under the lock, so callers can enumerate it while Add keeps running
        // on other threads.
        lock (_gate) return [.. _list];
    }
}

/// <summary>Result of a connectivity probe.</summary>
/// <param name="Node">Node that answered; null when none did.</param>
/// <param name="LatencyMs">Measured latency in milliseconds.</param>
/// <param name="Error">Why the probe failed; null when it did not.</param>
/// <param name="Update">Newest agent release, when known.</param>
public sealed record ProbeResult(string? Node, int? LatencyMs, string? Error, UpdateInfo? Update)
{
    /// <summary>
    /// Reachability rests on Node alone; LatencyMs and Error are not consulted.
    /// </summary>
    public bool Reached => Node != null;
}
