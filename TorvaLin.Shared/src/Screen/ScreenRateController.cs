using System.Collections.Generic;
using System.Linq;

namespace TorvaLin.Shared.Screen;

/// <summary>
/// Ancho de banda disponible de una sesión. Se miden la velocidad con
/// que el otro extremo va confirmando y el tiempo que va tardando cada
/// trama; de ahí salen la velocidad de envío, la calidad y el tope de
/// refresco.
/// </summary>
public sealed class ScreenRateController
{
    private static readonly int[] Qualities = { 60, 70, 80, 88 };

    /// <summary>Tramas en tránsito antes de ahogar el receptor.</summary>
    public const int MaxInFlight = 8;
    /// <summary>Tramas en tránsito admitidas siempre, sea cual sea su tamaño.</summary>
    public const int MaxFullInFlight = 2;
    public const double SmallFlightSeconds = 0.25;
    public const int MinBps = 150_000;
    /// <summary>Tope del ancho de banda fuera del modo USB.</summary>
    public const int NormalCapBps = 3_000_000;
    public const int EcoCapBps = 400_000;
    public const int ViewFps = 10, ControlFps = 20, EcoFps = 3;

    private const int StepUpBpsPerSecond = 64_000;
    private const int RttWindowMs = 30_000;
    private const int MinFrameBytes = 4096;

    private readonly object _gate = new();
    private readonly Queue<(uint Seq, long SentAt, int Bytes, bool Full)> _flight = new();
    private readonly Queue<(long At, int Bytes)> _acked = new();
    private readonly LinkedList<(long At, long Ms)> _rtt = new();

    private double _bps = 1_500_000;
    private double _tokens = 400_000;
    private long _ackedBytes;
    private long _flightBytes;
    private long _lastRefill = long.MinValue, _lastSent = long.MinValue,
        _lastDecrease = long.MinValue, _lastIncrease = long.MinValue,
        _lastQualityChange = long.MinValue;
    private int _flightFull;
    private bool _blocked;

    // Lo realmente enviado en el último segundo.
    private readonly Queue<(long At, int Bytes)> _recent = new();
    private long _recentBytes;
    private int _quality = 2; // 80
    private double _avgFrameBytes;
    private bool _usb, _control;

    public int Quality { get { lock (_gate) return Qualities[_quality]; } }
    public double Scale => 1;
    public int InFlight { get { lock (_gate) return _flight.Count; } }
    public int BudgetBps { get { lock (_gate) return (int)_bps; } }
    public int MaxFps { get { lock (_gate) return FpsLocked(); } }

    public int FrameBudgetBytes { get { lock (_gate) return FrameBudgetLocked(); } }

    /// <summary>
    /// The per-frame budget is one eighth of the tokens, bounded between 4096 bytes and one
    /// sixteenth of the rate.
    /// </summary>
    private int FrameBudgetLocked() => (int)System.Math.Clamp(_tokens / 8, MinFrameBytes, System.Math.Max(MinFrameBytes, _bps / 16));

    /// <summary>Acepta envío al cumplirse el periodo de fotogramas.</summary>
    public bool CanSend(long nowMs)
    {
        lock (_gate)
        {
            RefillLocked(nowMs);
            if (_tokens <= 0) return false;
            if (!FlightHasRoomLocked())
            {
                // Se espera a que alguna se confirme.
                _blocked = true;
                return false;
            }
            // Aunque haya bytes de sobra para dos tramas, se respeta el
            // periodo de fotogramas.
            return _lastSent == long.MinValue || nowMs - _lastSent >= 1000 / FpsLocked();
        }
    }

    private bool FlightHasRoomLocked()
    {
        // Two frames are always allowed in flight. More are allowed only if none is full and the
        // flight holds less than a quarter second of data.
        if (_flight.Count < MaxFullInFlight) return true;
        return _flight.Count < MaxInFlight
            && _flightFull == 0 && _flightBytes * 8 < _bps * SmallFlightSeconds;
    }

    // Cuenta todos los bytes como esenciales.
    public void OnSent(uint seq, int bytes, long nowMs)
        => OnSent(seq, bytes, nowMs, bytes);

    /// <summary>Registra lo efectivamente puesto en el envío. Solo el
    /// coste esencial, sin animación ni refinado, decide la calidad.</summary>
    public void OnSent(uint seq, int bytes, long nowMs, int essentialBytes)
    {
        lock (_gate)
        {
            RefillLocked(nowMs);
            // A frame using at least 70% of the frame budget counts as full; full frames block
            // extra in-flight slots.
            bool full = bytes >= 0.7 * FrameBudgetLocked();
            _tokens -= bytes * 8;
            _flight.Enqueue((seq, nowMs, bytes, full));
            _flightBytes += bytes;
            if (full) _flightFull++;
            _lastSent = nowMs;
            _recent.Enqueue((nowMs, bytes));
            _recentBytes += bytes;
            TrimRecentLocked(nowMs);
            // Essential bytes are clamped to the sent total, so a bad argument cannot skew the
            // quality average.
            AdaptQualityLocked(System.Math.Clamp(essentialBytes, 0, bytes), nowMs);
        }
    }

    /// <summary>
    /// Procesa la confirmación de una trama: mide el retardo y el ritmo
    /// recibido y ajusta el ancho de banda.
    /// </summary>
    public void OnAck(ScreenAck a, long nowMs)
    {
        lock (_gate)
        {
            // Confirmación de una trama que no está en vuelo: se ignora.
            long sentTime = -1;
            // An ack for an unknown sequence is ignored. Otherwise the loop would drain the whole
            // flight queue.
            if (!_flight.Any(f => f.Seq == a.Seq)) return;
            int sentBytes = 0;
            bool wasFull = false;
            // Acks are cumulative: earlier frames still in flight are dequeued and their bytes are
            // credited to this ack.
            while (_flight.Count > 0)
            {
                var done = _flight.Dequeue();
                _flightBytes -= done.Bytes;
                if (done.Full) _flightFull--;
                sentBytes += done.Bytes;
                if (done.Seq == a.Seq) { sentTime = done.SentAt; wasFull = done.Full; break; }
            }

            _acked.Enqueue((nowMs, sentBytes));
            _ackedBytes += sentBytes;
            // The window keeps about three seconds but always at least two entries, so a rate can
            // still be measured.
            while (_acked.Count > 2 && nowMs - _acked.Peek().At > 3000)
                _ackedBytes -= _acked.Dequeue().Bytes;

            long interval = nowMs - _acked.Peek().At;
            double receivedRate = interval > 0
                ? (_ackedBytes - _acked.Peek().Bytes) * 8000.0 / interval : 0;
            bool urgentStall = _blocked && wasFull && !(interval < 1000);
            _blocked = false;

            // The viewer's decode time is subtracted so slow painting is not read as network
            // delay.
            long rtt = System.Math.Max(0, nowMs - sentTime - a.DecodeMs);
            while (_rtt.First is { } first && nowMs - first.Value.At > RttWindowMs) _rtt.RemoveFirst();
            while (_rtt.Last is { } last && last.Value.Ms >= rtt) _rtt.RemoveLast();
            _rtt.AddLast((nowMs, rtt));
            long unloaded = _rtt.First!.Value.Ms;
            long queue = rtt - unloaded;
            int capBps = _usb ? EcoCapBps : NormalCapBps;

            // Queueing delay above both 150 ms and the base RTT is read as congestion.
            if (queue > System.Math.Max(150, unloaded))
            {
                // La cola crece: se reduce el ritmo, como mucho una vez
                // por ciclo.
                if (_lastDecrease == long.MinValue || nowMs - _lastDecrease >= System.Math.Max(500, 2 * unloaded))
                {
                    _bps *= 0.7; // beta 0,7
                    _lastDecrease = nowMs;
                }
                _lastIncrease = nowMs;
            }
            else if (urgentStall && receivedRate < 0.7 * _bps)
            {
                // El envío quedó bloqueado por tramas grandes y lo
                // recibido va por debajo del presupuesto.
                if (_lastDecrease == long.MinValue || nowMs - _lastDecrease >= System.Math.Max(500, 2 * unloaded))
                {
                    // The rate drops toward 1.2 times the measured receive rate, but never below
                    // 70% of the current rate in one step.
                    _bps = System.Math.Max(receivedRate * 1.2, _bps * 0.7);
                    _lastDecrease = nowMs;
                }
                _lastIncrease = nowMs;
            }
            else
            {
                // Solo crece si lo último enviado ocupa de verdad el
                // ancho de banda actual.
                TrimRecentLocked(nowMs);
                long elapsed = _lastIncrease == long.MinValue
                    ? 0 : System.Math.Min(1000, nowMs - _lastIncrease);
                // While quality can still rise, a lower load of 40% is enough to grow the rate,
                // which lets quality climb.
                double loadFraction = _quality < Qualities.Length - 1 ? 0.4 : 0.7;
                if (_recentBytes * 8 >= loadFraction * _bps)
                    _bps += (_bps >= 1_000_000
                        ? System.Math.Max(64_000, 0.2 * _bps) : StepUpBpsPerSecond) * elapsed / 1000;
                _lastIncrease = nowMs;
            }

            _bps = System.Math.Clamp(_bps, MinBps, capBps);
        }
    }

    public void SetUsbActive(bool active)
    {
        lock (_gate)
        {
            _usb = active;
            if (active)
            {
                // No heredar el margen acumulado fuera del modo USB.
                _bps = System.Math.Min(_bps, EcoCapBps);
                // Tokens are capped at half a second of the new rate, so the first USB-mode frames
                // cannot burst.
                _tokens = System.Math.Min(_tokens, _bps / 2);
            }
        }
    }

    // Con control remoto activo se sube la frecuencia de fotogramas.
    public void SetControl(bool control) { lock (_gate) _control = control; }

    private int FpsLocked() => _usb ? EcoFps : _control ? ControlFps : ViewFps;

    private void RefillLocked(long nowMs)
    {
        // Tokens refill at the current rate and are capped at one second's worth. A clock going
        // backwards is ignored.
        if (_lastRefill != long.MinValue && nowMs > _lastRefill)
            _tokens = System.Math.Min(_tokens + _bps * (nowMs - _lastRefill) / 1000, _bps);
        if (_lastRefill == long.MinValue || nowMs > _lastRefill) _lastRefill = nowMs;
    }

    private void TrimRecentLocked(long nowMs)
    {
        while (_recent.Count > 0 && nowMs - _recent.Peek().At > 1000)
            _recentBytes -= _recent.Dequeue().Bytes;
    }

    private void AdaptQualityLocked(int bytes, long nowMs)
    {
        _avgFrameBytes = _avgFrameBytes <= 0 ? bytes : 0.7 * _avgFrameBytes + 0.3 * bytes;
        // even is the per-frame share of the rate: 1500000 bps at 10 fps gives 18750 bytes per
        // frame.
        double even = _bps / 8 / FpsLocked();
        double use = _avgFrameBytes / even;
        // Quality changes at most once every 500 ms. The gap between 0.45 and 0.9 acts as
        // hysteresis against oscillation.
        if (_lastQualityChange == long.MinValue || nowMs - _lastQualityChange >= 500)
        {
            if (use >= 0.9 && _quality > 0)
            {
                _quality--;
                _lastQualityChange = nowMs;
            }
            else if (use <= 0.45 && _quality < Qualities.Length - 1)
            {
                _quality++;
                _lastQualityChange = nowMs;
            }
        }
    }
}
