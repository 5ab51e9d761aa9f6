using System.Diagnostics;
using TorvaLin.Shared;
using TorvaLin.Shared.Screen;

namespace TorvaLin.Agent.Technician.Screen;

// La vista del técnico sobre la pantalla de un puesto: recibe la geometría y
// los cuadros, los pinta, confirma cada cuadro aplicado y manda al puesto el
// ratón, el teclado, el texto y las acciones a través de una cola de salida.
public sealed class ScreenViewer : IDisposable
{
    private const byte MsgGeometry = 1, MsgFrame = 2, MsgKeep = 3, MsgState = 4, MsgMaintenanceState = 17;
    private const byte MsgAck = 129, ReqKeyFrame = 130, ReqViewport = 131, ReqMouse = 132, ReqKey = 133, ReqText = 134, ReqReleaseKeys = 135, ReqKeep = 136, ReqAction = 137, ReqMaintenance = 148;
    private const byte FlagAgent = 1, FlagPortSend = 2, FlagMaintenance = 16;
    private const byte CodeEnded = 5;
    private const byte MonitorAll = 255;
    private const int TextMaxChars = 64;

    private readonly IImageCodec _codec;
    private readonly IFrameSink _sink;

    // Canal opcional de transferencia con el puesto: recibe lo que llega por
    // él y despierta al escritor cuando tiene algo que mandar.
    private readonly TransferLink? _transfer;
    public const byte StateLost = 254;   // generado aquí: el canal se ha caído
    public TransferLink? Transfer => _transfer;
    public byte PeerFlags { get; private set; }   // lo que el puesto anuncia en su saludo (cero: nada)

    public event Action<ScreenHello>? Geometry;
    public event Action<byte>? State;
    public event Action<int, int>? Stats;              // kilobits por segundo, fotogramas por segundo

    public bool EndedByPeer { get; private set; }
    public bool GotPicture { get; private set; }
    public void NotifyLost() => State?.Invoke(StateLost);

    private ScreenOutQueue? _out;
    private ScreenSet? _viewport;
    private bool _disposed;             // Dispose ya pasada: no se puede volver a conectar

    private long _totalBytes, _totalFrames;
    private int _lastW, _lastH;

    public ScreenViewer(IImageCodec codec, IFrameSink sink, TransferLink? transfer = null)
    {
        _codec = codec;
        _sink = sink;
        _transfer = transfer;
        if (transfer is not null)
            transfer.Ready += WakeWriter;
    }

    // El transporte tiene algo que mandar: se despierta al escritor de la
    // conexión en curso, si la hay.
    private void WakeWriter()
    {
        ScreenOutQueue? q;
        lock (_gate) q = _out;
        q?.Wake();
    }

    private void Enqueue(byte type, byte[] payload)
    {
        ScreenOutQueue? q;
        lock (_gate) q = _out;
        q?.Add(type, payload);
    }

    // Las teclas y los textos pasan primero por el transporte, que puede
    // quedárselos para mandarlos en orden con lo suyo; si no, van a la cola.
    private void EnqueueKeyboard(byte type, byte[] payload)
    {
        var port = _transfer;
        // If the transfer link takes the keystroke to keep ordering, it is not queued here as
        // well.
        if (port is null || !port.InOrder(new TransferFrame(type, payload))) Enqueue(type, payload);
    }

    // Lo que el puesto anuncia decide si se permiten las acciones y el modo
    // de mantenimiento; al transporte se le pasa tal cual.
    internal void ApplyHelloFlags(byte flags)
    {
        PeerFlags = flags;
        // Actions need both the agent and port-send flags, and maintenance needs both the agent
        // and maintenance flags. Flags of 0 disable both.
        ActionsAllowed = (flags & FlagAgent) != 0 && (flags & FlagPortSend) != 0;
        MaintenanceAllowed = (flags & FlagAgent) != 0 && (flags & FlagMaintenance) != 0;
        _transfer?.SetPeerCapabilities(flags);
    }

    // Solo para las pruebas: una cola de salida sin canal de red.
    internal ScreenOutQueue AttachQueueForTests()
    {
        var q = new ScreenOutQueue(_transfer);
        lock (_gate) _out = q;
        return q;
    }

    public void RequestKey() => Enqueue(ReqKeyFrame, []);

    public void SetViewport(int monitor, int maxW, int maxH, bool paused)
    {
        // Out-of-range monitors become MonitorAll, and sizes are clamped to 0..65535. For example,
        // monitor -1 is sent as 255, and maxW 70000 is sent as 65535.
        var v = new ScreenSet(monitor is >= 0 and <= 254 ? (byte)monitor : MonitorAll, (ushort)Math.Clamp(maxW, 0, ushort.MaxValue), (ushort)Math.Clamp(maxH, 0, ushort.MaxValue), paused);
        // The copy kept for reconnection carries the last monitor named; -1 keeps the one stored.
        lock (_gate) _viewport = v.Monitor == MonitorAll && _viewport is { } kept ? v with { Monitor = kept.Monitor } : v;
        Enqueue(ReqViewport, v.ToBytes());
    }

    public void SendMouse(in MouseInput m) => Enqueue(ReqMouse, ScreenWire.ToBytes(m));
    public void SendKey(in KeyInput k) => EnqueueKeyboard(ReqKey, ScreenWire.ToBytes(k));
    public void SendText(string s)
    {
        foreach (var part in SplitText(s)) EnqueueKeyboard(ReqText, ScreenWire.TextToBytes(part));
    }

    // Los textos viajan en trozos de como mucho 64 caracteres; un pegado más
    // largo se parte aquí.
    internal static IEnumerable<string> SplitText(string s)
    {
        if (string.IsNullOrEmpty(s)) yield break;
        int at = 0;
        while (at < s.Length)
        {
            // Each chunk is at most TextMaxChars (64) chars. A chunk can only be shorter when it
            // is the last one or when the surrogate rule below trims it.
            int n = Math.Min(TextMaxChars, s.Length - at);
            // No se parte por medio de una pareja suplementaria: el carácter
            // entero pasa al trozo siguiente.
            if (at + n < s.Length && char.IsHighSurrogate(s[at + n - 1])) n--;
            yield return s[at..(at + n)];
            at += n;
        }
    }
    public void ReleaseAll() => EnqueueKeyboard(ReqReleaseKeys, []);

    // Lo que el puesto ha anunciado que permite: acciones y modo de
    // mantenimiento. Todo a cero mientras no haya saludo.
    public bool ActionsAllowed { get; private set; }
    public bool MaintenanceAllowed { get; private set; }
    public bool MaintenanceOn { get; private set; }
    public event Action<byte>? MaintenanceState;

    public bool SendMaintenance(bool on)
    {
        // Refused without sending anything when the peer did not announce maintenance support.
        // MaintenanceOn is set locally before the peer confirms.
        if (!MaintenanceAllowed) return false;
        MaintenanceOn = on;
        Enqueue(ReqMaintenance, ScreenWire.MaintenanceToBytes(on));
        return true;
    }

    public bool SendAction(byte action)
    {
        // Refused without sending anything unless the peer announced both required flags.
        if (!ActionsAllowed) return false;
        Enqueue(ReqAction, ScreenWire.ActionToBytes(action));
        return true;
    }

    // La espera máxima sin que llegue nada por el canal antes de darlo por caído.
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(20);

    // Cada cuánto se manda un aviso de que se sigue si no hay nada más que mandar.
    private static readonly TimeSpan KeepEvery = TimeSpan.FromSeconds(5);

    public async Task RunAsync(Stream channel, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Each run gets its own queue. Anything queued while disconnected was dropped, because
        // Enqueue finds no queue then.
        var port = new ScreenOutQueue(_transfer);
        ScreenSet? keep;
        lock (_gate)
        {
            _out = port;
            keep = _viewport;
        }
        EndedByPeer = false;
        // Actions and maintenance stay disabled until this connection's geometry arrives with its
        // flags.
        ApplyHelloFlags(0);
        GotPicture = false;
        // The stored viewport is queued first, so the peer receives it before any other request on
        // this connection.
        if (keep is { } v) port.Add(ReqViewport, v.ToBytes());   // la vista se conserva entre conexiones

        // El escritor y el lector corren a la vez y no se esperan el uno al otro.
        using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var writer = WriteLoopAsync(channel, port, probe.Token);
        _watched.Start();
        object? failed = null;
        try { await ReadLoopAsync(channel, probe.Token).ConfigureAwait(false); }
        catch (Exception ex) { failed = ex; }
        _watched.Stop();
        // The queue is cleared only if it is still this run's queue, so a newer run's queue is not
        // detached.
        lock (_gate) if (ReferenceEquals(_out, port)) _out = null;
        // Cancelling stops the writer, which runs independently and would otherwise keep sending
        // keep-alives.
        probe.Cancel();

        // Una conexión nueva no hereda lo que anunció la anterior.
        try { await writer.ConfigureAwait(false); } catch { }
        PeerFlags = 0;
        ActionsAllowed = false;
        MaintenanceAllowed = false;
        MaintenanceOn = false;
        _transfer?.Reset();

        if (failed is not null)
        {
            if (failed is Exception ex) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            else throw (Exception)failed;
        }
    }

    private static async Task WriteLoopAsync(Stream channel, ScreenOutQueue queue, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var next = await queue.TakeAsync(KeepEvery, ct).ConfigureAwait(false);   // un silencio más largo manda un aviso de que se sigue
                // A wait that ends with nothing to send produces a keep-alive, so the peer sees
                // traffic at least every 5 s.
                var item = next ?? (ReqKeep, Array.Empty<byte>());
                await ScreenWire.WriteAsync(channel, item.Item1, item.Item2, ct).ConfigureAwait(false);
            }
        }
        catch { }   // la conexión se ha cerrado
    }

    private readonly object _gate = new();
    private readonly Stopwatch _watched = new();

    private async Task ReadLoopAsync(Stream channel, CancellationToken ct)
    {
        var decoder = new ScreenDecoder(_codec);
        bool waitingPicture = false;
        bool needKey = false;
        bool requestSent = false;
        long bytes = 0;
        int frames = 0;
        var watch = Stopwatch.StartNew();

        while (true)
        {
            // Sin nada recibido durante IdleTimeout el canal se da por caído.
            ValueTuple<byte, byte[]>? next;
            while (true)
            {
                // Each read gets a fresh IdleTimeout, so any received message, keep-alives
                // included, resets the 20 s limit.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                idle.CancelAfter(IdleTimeout);
                try { next = await ScreenWire.ReadAsync(channel, idle.Token).ConfigureAwait(false); break; }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new IOException("el canal de pantalla dejó de responder"); }
            }
            // A null read ends the loop normally, without an error.
            if (next is null) break;
            var (type, payload) = next.Value;
            bool isTransfer = ScreenWire.IsTransfer(type);
            if (isTransfer) _transfer?.OnFrame(type, payload);
            else { bytes += ScreenWire.HeaderSize + payload.Length; _totalBytes += ScreenWire.HeaderSize + payload.Length; }

            // Transfer frames are switched on 0, which matches no case, so only the transfer link
            // sees them.
            switch (isTransfer ? (byte)0 : type)
            {
                case MsgGeometry:
                    if (!ScreenHello.TryParse(payload, out var h)) throw new InvalidDataException("geometría de pantalla no válida");
                    decoder.Configure(h.EncW, h.EncH);
                    _sink.Reset(h.EncW, h.EncH);
                    waitingPicture = true;
                    needKey = true; requestSent = false;   // lo que llegue antes de la primera imagen entera no se pinta
                    (_lastW, _lastH) = (h.EncW, h.EncH);
                    ApplyHelloFlags(h.Flags);
                    Diag.Note($"Pantalla: {h.SrcW}×{h.SrcH} (se recibe a {h.EncW}×{h.EncH}), monitor {h.Monitor + 1} de {h.Monitors}");
                    Geometry?.Invoke(h);
                    break;

                case MsgFrame:
                    // Frames are ignored until geometry has arrived on this connection, because
                    // the decoder and sink are not configured before then.
                    if (!waitingPicture) break;                       // huérfano de una conexión anterior: descartar y no confirmar
                    // Un cuadro que no se entiende o no se puede aplicar pide una imagen entera, una sola vez,
                    // y hasta que llegue no se pinta nada más.
                    if (!ScreenFrame.TryParse(payload, out var f))
                    {
                        // A key frame is requested only once per gap. Later bad frames just keep
                        // needKey set until a key frame applies.
                        if (!requestSent) RequestKey();
                        requestSent = needKey = true;
                    }
                    else if (needKey && !f.IsKey)
                    {
                        if (!requestSent) RequestKey();
                        requestSent = true;
                    }
                    else
                    {
                        var applied = Stopwatch.StartNew();
                        try { decoder.Apply(f, _sink); requestSent = needKey = false; }
                        catch (Exception ex) when (ex is not OperationCanceledException and not ObjectDisposedException)
                        {
                            if (!requestSent) RequestKey();
                            requestSent = needKey = true;
                            break;
                        }
                        GotPicture = true;
                        frames++;
                        _totalFrames++;
                        // The ack echoes Seq and CapMs and adds the apply time in ms, capped at
                        // 65535.
                        Enqueue(MsgAck, new ScreenAck(f.Seq, f.CapMs, (ushort)Math.Min(ushort.MaxValue, applied.ElapsedMilliseconds)).ToBytes());
                    }
                    break;

                case MsgState:
                    if (ScreenState.TryParse(payload, out var st))
                    {
                        if (st.Code == CodeEnded) EndedByPeer = true;
                        State?.Invoke(st.Code);
                        // An ended state stops reading after listeners are told. EndedByPeer is
                        // set before the event fires, so handlers can see it.
                        if (st.Code == CodeEnded) return;
                    }
                    break;

                case MsgMaintenanceState:
                    // MaintenanceOn follows what the peer reports, which may differ from what
                    // SendMaintenance last set.
                    if (ScreenWire.TryParseMaintenanceState(payload, out var m)) { MaintenanceOn = m != 0; MaintenanceState?.Invoke(m); }
                    break;

                case MsgKeep:
                    break;          // solo para que el canal no se dé por caído por silencio
            }

            // Stats are checked only when a message arrives, so a silent channel produces no stats
            // events.
            if (watch.ElapsedMilliseconds >= 1000)
            {
                double secs = watch.Elapsed.TotalSeconds;
                // Rates are averaged over the real elapsed time, not exactly one second. For
                // example, 250000 bytes in 1.25 s gives 1600 kbps.
                Stats?.Invoke((int)Math.Round(bytes * 8 / 1000.0 / secs), (int)Math.Round(frames / secs));
                bytes = 0; frames = 0;
                watch.Restart();
            }
        }
    }

    public string Summary()
    {
        // Floored at 1 ms to avoid dividing by zero before any run.
        double secs = Math.Max(0.001, _watched.Elapsed.TotalSeconds);
        return $"{secs:0} s · {_lastW}×{_lastH} · {(_totalBytes * 8 / 1000.0) / secs:0} kbps · {_totalFrames / secs:0.0} fps de media";
    }

    public void Dispose()
    {
        _disposed = true;
        // Detaching the queue makes later sends no-ops. Items still queued are never written.
        lock (_gate) _out = null;   // lo que quede por mandar se pierde
        if (_transfer is not null) { _transfer.Ready -= WakeWriter; _transfer.Dispose(); }
    }
}
