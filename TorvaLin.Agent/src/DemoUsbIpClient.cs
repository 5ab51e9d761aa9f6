using System.Net.Sockets;
using TorvaLin.Agent.Technician;
using TorvaLin.Shared.UsbIp;

namespace TorvaLin.Agent;

/// <summary>Cliente "en memoria" correspondiente a <see cref="DemoUsbIpHost"/>: ejecuta el intercambio IMPORT, mantiene la conexión activa y expone un <c>vhciPort</c> ficticio utilizado posteriormente sólo para el teardown.</summary>
public sealed class DemoUsbIpClient : IUsbIpClient
{
    private readonly object _gate = new();
    private int _port;
    private readonly Dictionary<string, NetworkStream> _conns = [];   // mantenemos conexión activa en simulación
    public bool IsInstalled => true;

    /// <summary>Espera un instante, hace el intercambio IMPORT con el host y devuelve un número de puerto virtual (incrementado secuencialmente bajo <c>lock</c>).</summary>
    public async Task<int?> AttachAsync(string host, int port, string busId, CancellationToken ct)
    {
        // The artificial delay still honours ct, so a cancelled attach throws before any socket is
        // opened.
        await Task.Delay(700, ct).ConfigureAwait(false);
        var s = new Socket(SocketType.Stream, ProtocolType.Tcp);
        await s.ConnectAsync(host, port, ct).ConfigureAwait(false);
        var c = new NetworkStream(s, ownsSocket: true);
        await c.WriteAsync(UsbIpProto.ImportRequest(busId), ct).ConfigureAwait(false);
        var rep = await OpHeader.ReadAsync(c, ct).ConfigureAwait(false);
        if (rep.Status != UsbIpProto.StOk)
        {
            c.Dispose();
            throw new InvalidOperationException(UsbIpProto.StatusText(rep.Status));
        }
        // The 312-byte device description must be consumed before the stream is kept, even though
        // its contents are ignored.
        await c.ReadExactlyAsync(new byte[UsbIpProto.UdevSize], ct).ConfigureAwait(false);
        // Re-attaching the same busid overwrites the entry without disposing the previous stream.
        lock (_gate) { _conns[busId] = c; return ++_port; }   // puerto vhci ficticio
    }

    /// <summary>Cierra la conexión "en memoria" de la importación de <paramref name="busId"/>, si la hay.</summary>
    public Task DetachAsync(string host, int port, string busId, int? vhciPort)
    {
        lock (_gate)
        {
            // An unknown busid is a no-op; host, port and vhciPort are not used here.
            if (_conns.Remove(busId, out var c)) c.Dispose();
        }
        return Task.CompletedTask;
    }
}
