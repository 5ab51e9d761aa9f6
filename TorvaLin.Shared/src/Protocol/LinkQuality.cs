namespace TorvaLin.Shared.Protocol;

/// <summary>
/// Calidad de enlace con latido continuo. Cada <see cref="Proto.ProbeInterval"/> se
/// manda un mensaje con marca de tiempo y la otra parte contesta inmediato: de
/// la vuelta sale la latencia, el jitter y la perdida. Pasivo mirando los
/// mensajes normales: en una red de mala muerte se queda callado siglos, y ahi
/// es donde esto importa mas.
/// </summary>
public sealed class LinkQuality
{
    /// <summary>Tamaño de la ventana de probes.</summary>
    private const int Window = 10;

    /// <summary>Tiempo sin eco antes de dar un probe por perdido.</summary>
    private const long LostAfterMs = 5000;

    /// <summary>Tiempo sin NINGÚN eco antes de dar el enlace por muerto: 4 probes.</summary>
    private const long DeadAfterMs = 8000;

    /// <summary>Sin ningun eco en este tiempo desde el primer probe, el enlace no es usable.</summary>
    private const long FirstReplyMs = 6000;

    private readonly object _gate = new();
    private readonly List<(long Ts, long? Rtt)> _probes = new();
    /// <summary>
    /// TickCount64 milliseconds; -1 means no echo has ever arrived.
    /// </summary>
    private long _lastReply = -1;   // última vez que llegó cualquier eco
    private long _firstSent = -1;

    /// <summary>
    /// Monotonic milliseconds since boot: not affected by clock changes, and valid only within this
    /// process.
    /// </summary>
    public static long Now => Environment.TickCount64;

    public void Sent(long ts)
    {
        lock (_gate)
        {
            if (_firstSent < 0) _firstSent = ts;
            _probes.Add((ts, null));
            // Keeps the last 10 probes; a late pong for a dropped probe no longer matches and is
            // ignored.
            if (_probes.Count > Window) _probes.RemoveAt(0);
        }
    }

    public void Received(long ts, long now)
    {
        lock (_gate)
        {
            // Only a pending probe can be filled, so a duplicate pong is not counted twice.
            var i = _probes.FindIndex(p => p.Ts == ts && p.Rtt == null);
            if (i < 0) return;
            // Clamped at 0 so a negative difference never yields a negative RTT.
            _probes[i] = (ts, Math.Max(0, now - ts));
            _lastReply = now;
        }
    }

    public LinkSnapshot Snapshot() => Snapshot(Now);

    /// <summary>
    /// Foto de la calidad AHORA, ya redactada para enseñar: el texto y su tono
    /// los decide el servicio y todas las interfaces los usan tal cual. Midiendo
    /// pero todavía sin ninguna respuesta el estado es neutro ("midiendo…"); en
    /// cuanto hay respuestas se repinta cuanto antes.
    /// </summary>
    public LinkSnapshot Snapshot(long now)
    {
        lock (_gate)
        {
            // Midiendo mucho rato sin contestar nada: el enlace no es usable, no
            // "midiendo…" eterno (que no resuelve nada y no avisa de nada).
            if (_firstSent < 0) return LinkSnapshot.None;
            if (_lastReply < 0)
            {
                // No reply ever: "measuring" for the first 6 s after the first probe, then the
                // no-data state.
                return now - _firstSent >= FirstReplyMs
                    ? LinkSnapshot.None
                    : LinkSnapshot.None with { Text = Shared.Text.T("link.measuring") };
            }

            var rtts = _probes.Where(p => p.Rtt != null).Select(p => p.Rtt!.Value).ToList();
            // Pending probes count as lost only after 5 s, so the one just sent does not inflate
            // loss. Example: 8 answered, 2 lost gives 20%.
            var lost = _probes.Count(p => p.Rtt == null && now - p.Ts > LostAfterMs);
            var loss = rtts.Count + lost == 0 ? 0
                : (int)Math.Round(100.0 * lost / (rtts.Count + lost));

            // More than 8 s with no echo, or no answered probe left in the window, means no signal
            // even if older replies existed.
            if (now - _lastReply > DeadAfterMs || rtts.Count == 0)
            {
                return new LinkSnapshot(null, 0, loss, 0,
                    Shared.Text.T("link.nosignal"), "error");
            }

            // Mediana + jitter de lo ultimo que se midio
            var last = rtts.TakeLast(5).OrderBy(x => x).ToList();
            // Median of the last up to 5 RTTs, e.g. 40,42,45,90,300 gives 45, so one spike does
            // not move it.
            var median = (int)last[last.Count / 2];
            var jitter = rtts.Count < 2 ? 0
                : (int)Math.Round(rtts.Zip(rtts.Skip(1), (a, b) => Math.Abs(a - b)).Average());

            // Each penalty lowers the level once but never below 1; e.g. 60 ms with 10% loss and
            // 70 ms jitter gives 4-1-1 = 2.
            var level = median < 80 ? 4 : median < 150 ? 3 : median < 300 ? 2 : 1;
            if (level > 1 && loss >= 10) level--;
            if (level > 1 && jitter > 60) level--;

            var (text, tone) = level switch
            {
                4 => (Shared.Text.T("link.excellent"), "ok"),
                3 => (Shared.Text.T("link.good"), "ok"),
                2 => (Shared.Text.T("link.fair"), "warn"),
                _ => (Shared.Text.T("link.weak"), "error"),
            };
            return new LinkSnapshot(median, jitter, loss, level, text, tone);
        }
    }
}
