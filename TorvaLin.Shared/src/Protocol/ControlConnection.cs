using System.Net.Sockets;
using System.Threading.Channels;

namespace TorvaLin.Shared.Protocol;

/// <summary>
/// Conexion de control persistente: mensajes sueltos, escritura serializada en
/// background, keepalive <c>ping</c>/<c>pong</c>, y medicion de enlace. Del que
/// sea; los dos extremos la usan igual.
/// </summary>
public sealed class ControlConnection : IDisposable
{
    /// <summary>
    /// Owned by this connection: Close disposes it, which also unblocks a pending read or write.
    /// </summary>
    private readonly Stream _stream;
    private readonly LineReader _reader;
    /// <summary>
    /// Bounded at 512 so a peer that stops reading cannot grow memory without limit; producers
    /// never wait on it because Enqueue uses TryWrite and closes instead.
    /// </summary>
    private readonly Channel<Outgoing> _out = Channel.CreateBounded<Outgoing>(
        new BoundedChannelOptions(512) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Continuations run asynchronously so code awaiting Completion never runs inline inside Close
    /// while the caller still holds its own state.
    /// </summary>
    private readonly TaskCompletionSource _closedTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// 0 open, 1 closed; flipped once by Interlocked.Exchange so Close runs its steps a single time
    /// from any thread.
    /// </summary>
    private int _closed;
    /// <summary>
    /// Set to 1 once active probes start; while set, the 20 s keepalive is skipped because probes
    /// every 2 s already keep the link alive.
    /// </summary>
    private int _measuring;

    public ControlConnection(Stream stream, string remote)
    {
        _stream = stream;
        _reader = new LineReader(stream);
        Remote = remote;
        Closed = _cts.Token;
        // Both loops start in the constructor, so the connection is live and writing as soon as it
        // is built.
        _ = Task.Run(WriteLoopAsync);
        _ = Task.Run(PingLoopAsync);
    }

    public string Remote { get; }
    /// <summary>Idioma de la conexión: lo negocia la pasarela en el hello y
    /// todo lo que el servidor envía por aquí va en él.</summary>
    public Lang Lang { get; set; }
    public CancellationToken Closed { get; }

    /// <summary>
    /// Arranca la medicion activa de calidad (probes cada 2 s, visible en la union
    /// del cliente). El intervalo se puede bajar para las pruebas.
    /// </summary>
    public void MeasureLatency(TimeSpan? every = null)
    {
        // Only the first call starts a probe loop; later calls return without changing the
        // interval.
        if (Interlocked.Exchange(ref _measuring, 1) != 0) return;
        var interval = every ?? Proto.ProbeInterval;
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    Probe();
                    // Cancelling _cts on Close ends this loop through OperationCanceledException.
                    await Task.Delay(interval, _cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private void Probe()
    {
        // The timestamp goes out in the ping and comes back in the pong; Received matches on it
        // exactly, so it must be the same value passed to Sent.
        var ts = LinkQuality.Now;
        Quality.Sent(ts);
        Send(new Msg { Type = "ping", Ts = ts });
    }

    /// <summary>Medicion propia de esta conexion.</summary>
    public LinkQuality Quality { get; } = new();

    /// <summary>
    /// Encola un mensaje. No bloquea: si la cola se llena (el par dejó de
    /// consumir), la conexión se da por muerta. Nunca devuelve <c>true</c> sobre
    /// una conexión cerrada.
    /// </summary>
    public bool Send(Msg m) => Enqueue(new Outgoing(m, false));

    /// <summary>
    /// Envía un mensaje final y cierra. A diferencia de <see cref="Send"/>, no
    /// usa el cierre rápido: el WriteLoop drena la cola antes de cerrar, para que
    /// mensajes como <c>blocked</c> lleguen al receptor antes del socket.
    /// </summary>
    public void SendAndClose(Msg m)
    {
        // If the final message could not be queued there is no write loop to close the link, so
        // close it here.
        if (!Enqueue(new Outgoing(m, true))) Close();
    }

    /// <summary>Se completa cuando la conexión se cerró (cualquier motivo).</summary>
    public Task Completion => _closedTcs.Task;

    /// <summary>
    /// Si el par cierra sin terminar (bootloader, apagado), no lo sabremos hasta
    /// que un <c>ReceiveAsync</c> o un envío fallen. En un flujo que solo recibe,
    /// el emisor se quedaría mirando una barra inmóvil. Esto lo detecta el RX.
    /// </summary>
    public async Task WhenClosedAsync(TimeSpan timeout)
    {
        // Whichever finishes first, the connection is closed afterwards, so this always leaves it
        // closed after at most the timeout.
        await Task.WhenAny(_closedTcs.Task, Task.Delay(timeout)).ConfigureAwait(false);
        Close();
    }

    /// <summary>
    /// <c>false</c> si la conexión ya estaba cerrada (o la cola quedó llena) y
    /// el mensaje no se encoló: hubo cierre de red, o el bucle de escritura lo
    /// mató antes de tiempo. Mejor avisar ya que dejar que el llamador haga como
    /// que algo se mandó.
    /// </summary>
    private bool Enqueue(Outgoing o)
    {
        if (Volatile.Read(ref _closed) != 0) return false;
        // TryWrite never waits, so a full queue returns false immediately instead of blocking the
        // caller.
        if (_out.Writer.TryWrite(o)) return true;
        Close();   // cola llena: el par no consume
        return false;
    }

    /// <summary>
    /// Siguiente mensaje "de negocio". <c>null</c> al cerrarse la conexión o si el
    /// par deja de hablar (<see cref="Proto.ReadTimeout"/>: el par envía su propio
    /// keepalive cada 20 s, así que silencio total = enlace muerto). Los pings y
    /// pongs se consumen aquí mismo y no llegan al llamador.
    /// </summary>
    public async Task<Msg?> ReceiveAsync()
    {
        while (true)
        {
            Msg? m;
            try
            {
                // A fresh linked source for each read: the 65 s timer restarts on every message,
                // and Close still cancels the read.
                using var t = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                t.CancelAfter(Proto.ReadTimeout);
                m = await _reader.ReadAsync(t.Token).ConfigureAwait(false);
            }
            catch
            {
                Close();
                return null;
            }
            if (m == null) { Close(); return null; }
            switch (m.Type)
            {
                case "ping":
                    // A ping without Ts is a plain keepalive; pong is echoed only when there is a
                    // timestamp to return.
                    if (m.Ts is long tsp) Send(new Msg { Type = "pong", Ts = tsp });   // responde de inmediato
                    continue;
                case "pong":
                    // Pongs whose timestamp is not pending in the window are ignored by Received.
                    if (m.Ts is long tsq) Quality.Received(tsq, LinkQuality.Now);      // medicion independiente
                    continue;
            }
            return m;
        }
    }

    private async Task WriteLoopAsync()
    {
        try
        {
            await foreach (var o in _out.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
            {
                // The 15 s limit covers both the write and the flush for one message; a peer that
                // does not drain in that time closes the connection.
                using var t = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                t.CancelAfter(TimeSpan.FromSeconds(15));      // cliente lento
                await _stream.WriteAsync(LineIO.Serialize(o.Msg), t.Token).ConfigureAwait(false);
                await _stream.FlushAsync(t.Token).ConfigureAwait(false);
                // Break before reading more, so any message queued after the final one is never
                // sent.
                if (o.CloseAfter) break;   // final: ya va todo drenado
            }
        }
        catch
        {
        }
        finally { Close(); }
    }

    private async Task PingLoopAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(Proto.PingInterval, _cts.Token).ConfigureAwait(false);
                if (Volatile.Read(ref _measuring) == 0) Send(new Msg { Type = "ping" });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        // Completing the writer first makes later TryWrite calls fail, so no message is queued
        // behind the close.
        _out.Writer.TryComplete();
        try { _cts.Cancel(); } catch { }
        // Disposing the stream is what breaks a read already blocked in LineReader.
        try { _stream.Dispose(); } catch { }
        _closedTcs.TrySetResult();
    }

    public void Dispose() => Close();

    /// <summary>
    /// Cola de salida. <c>CloseAfter</c> marca el mensaje final: el bucle de
    /// escritura vacía la cola y solo entonces cierra.
    /// </summary>
    private readonly record struct Outgoing(Msg Msg, bool CloseAfter);
}
