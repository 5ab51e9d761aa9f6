using TorvaLin.Shared.Net;

namespace TorvaLin.Agent;

/// <summary>Medidor del tráfico del programa: contadores (<see cref="ByteCounter"/>) + una muestra por segundo.
/// La red llama a <see cref="Sample"/> cada segundo y la interfaz le pide las velocidades y la gráfica.</summary>
public sealed class TrafficMeter
{
    /// <summary>Bytes que entraron.</summary>
    public ByteCounter In  { get; } = new();
    /// <summary>Bytes que salieron.</summary>
    public ByteCounter Out { get; } = new();
    public double InPerSecond  { get; private set; }
    public double OutPerSecond { get; private set; }
    public double PerSecond    => InPerSecond + OutPerSecond;
    public long Total => In.Value + Out.Value;

    public const int HistoryLength = 40;
    private readonly object _gate = new();
    private readonly Queue<double> _history = new();
    private long _lastIn, _lastOut;
    private DateTime _lastAt = DateTime.UtcNow;

    /// <summary>La gráfica de tráfico (bytes por segundo): una copia de las últimas muestras, en orden
    /// viejo a nuevo; la última es la más reciente.</summary>
    public double[] History
    {
        // Copied under the lock so the interface never enumerates the queue while Sample changes
        // it.
        get { lock (_gate) { var q = _history; var a = new double[q.Count]; int i = 0; foreach (var v in q) a[i++] = v; return a; } }
    }

    /// <summary>La muestra de velocidad: el ritmo de lo contado desde la muestra anterior, dividido por
    /// el tiempo que de verdad ha pasado (el temporizador no siempre llega cada segundo justo).</summary>
    public void Sample()
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            // El segmento mínimo (0,2 s) acota el pico que da un tic más pronto a lo sumo a 5 veces
            // lo real.
            var seconds = Math.Max(0.2, (now - _lastAt).TotalSeconds);
            var inNow = In.Value;
            var outNow = Out.Value;
            // Clamped at zero so a counter that drops, such as after a reset, never shows a
            // negative rate.
            InPerSecond = Math.Max(0, (inNow - _lastIn) / seconds);
            OutPerSecond = Math.Max(0, (outNow - _lastOut) / seconds);
            (_lastIn, _lastOut, _lastAt) = (inNow, outNow, now);

            // The queue is capped at HistoryLength samples (40 s at one per second), oldest
            // dropped first.
            _history.Enqueue(InPerSecond + OutPerSecond);
            while (_history.Count > HistoryLength) _history.Dequeue();
        }
    }

    /// <summary>"9,8 MB/s", "512 KB/s", "230 B/s".</summary>
    public static string Rate(double bytesPerSecond) =>
        bytesPerSecond >= 1024 * 1024 ? $"{bytesPerSecond / (1024 * 1024):0.0} MB/s"
        : bytesPerSecond >= 1024 ? $"{bytesPerSecond / 1024:0} KB/s"
        : $"{bytesPerSecond:0} B/s";

    /// <summary>Bytes en un tamaño corto: "1,4 GB", "320 MB", "12 KB", "230 B".</summary>
    public static string Size(long bytes) =>
        bytes >= 1024L * 1024 * 1024 ? $"{bytes / (1024d * 1024 * 1024):0.0} GB"
        : bytes >= 1024L * 1024 ? $"{bytes / (1024d * 1024):0} MB"
        : bytes >= 1024 ? $"{bytes / 1024d:0} KB"
        : $"{bytes} B";
}
