using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using TorvaLin.Agent.Customer;
using TorvaLin.Shared.UsbIp;

namespace TorvaLin.Agent;

/// <summary>Host USB/IP local "en memoria": un escucha TCP que atiende el protocolo OP_REQ_IMPORT /
/// OP_REP_IMPORT; tras aceptar, mantiene la conexión hasta que el cliente cierra. Unos dispositivos USB
/// de mentira para probar el flujo de exportar/importar de extremo a extremo en una sola máquina.</summary>
public sealed class DemoUsbIpHost : IUsbIpHost
{
    /// <summary>Dispositivos USB que mentimos tener conectados.</summary>
    private sealed record Dev(string BusId, ushort Vid, ushort Pid, string Name);

    private readonly TcpListener _ln;
    private readonly object _gate = new();
    private readonly List<Dev> _devs;
    private readonly HashSet<string> _inUse = [];

    public DemoUsbIpHost()
    {
        // Port 0 lets the OS pick a free loopback port; Address reads it back only after Start has
        // bound the listener.
        _ln = new TcpListener(IPAddress.Loopback, 0);
        _devs = [
            new Dev("1-2", 0x04E8, 0x6860, "SAMSUNG Mobile USB Modem, Android ADB Interface"),
            new Dev("1-4", 0x05C6, 0x9008, "Qualcomm HS-USB QDLoader 9008"),
            new Dev("1-7", 0x0E8D, 0x2000, "MediaTek USB Port (BROM)"),
            new Dev("2-1", 0x046D, 0xC52B, "Logitech USB Receiver"),
            new Dev("2-3", 0x096E, 0x0201, "USB Dongle"),
        ];
        _ln.Start();
        // Fire-and-forget: the accept loop runs for the object's lifetime and ends only when
        // AcceptSocketAsync throws.
        _ = AcceptLoop();
    }

    public string Address => $"127.0.0.1:{((IPEndPoint)_ln.LocalEndpoint).Port}";

    public Task<HostStatus> CheckAsync() => Task.FromResult(HostStatus.Ready);

    public Task<List<LocalUsbDevice>> ListAsync()
    {
        lock (_gate)
        {
            return Task.FromResult(_devs
                .Select(d => new LocalUsbDevice(d.BusId, d.Vid.ToString("x4"), d.Pid.ToString("x4"), d.Name,
                    Bound: true, Attached: _inUse.Contains(d.BusId)))
                .ToList());
        }
    }

    public Task BeginSessionAsync(bool fastEngine = true) => Task.CompletedTask;
    public Task ShareAsync(string busId) => Task.CompletedTask;
    public Task UnshareAsync(string busId) => Task.CompletedTask;
    // Los dispositivos "en memoria" no requieren un puente en el host real: no hay nada que enlazar.
    public Task EnsureBoundAsync(LocalUsbDevice device) => Task.CompletedTask;
    public Task<bool> CaptureAsync(string busId, string vid, string pid) => Task.FromResult(true);
    public Task EndSessionAsync() => Task.CompletedTask;
    public Task<int> StopLocalAdbAsync() => Task.FromResult(0);

    private async Task AcceptLoop()
    {
        while (true)
        {
            Socket s;
            try { s = await _ln.AcceptSocketAsync().ConfigureAwait(false); }
            catch { break; }
            _ = Serve(new NetworkStream(s, ownsSocket: true));
        }
    }

#pragma warning disable CA1031 // una sesión malformada cierra sin derribar el host
    private async Task Serve(NetworkStream c)
    {
        string? busId = null;
        try
        {
            var hdr = await OpHeader.ReadAsync(c).ConfigureAwait(false);
            // Any other opcode ends the session silently with no reply.
            if (hdr.Code != UsbIpProto.OpReqImport) return;   // OP_REQ_IMPORT
            (busId, _) = await UsbIpProto.ReadBusIdAsync(c).ConfigureAwait(false);

            Dev? dev;
            lock (_gate)
            {
                dev = _devs.FirstOrDefault(x => x.BusId == busId);
                // HashSet.Add fails on a duplicate, so a second import of a busid already in use
                // gets the error reply.
                if (dev is not null && !_inUse.Add(busId)) dev = null;   // importado => en uso
            }
            if (dev is null)
            {
                await c.WriteAsync(new OpHeader(UsbIpProto.Version, UsbIpProto.OpRepImport, UsbIpProto.StNoDev).ToBytes()).ConfigureAwait(false);   // OP_REP_IMPORT con error
                // Cleared so the finally block does not release a busid that another session still
                // holds.
                busId = null;   // no se está utilizando; no se libera
                return;
            }

            // Cabecera de 8 bytes + descripción del dispositivo de 312: busid en 256, idVendor/idProduct en 300/302.
            var rep = new byte[320];
            new OpHeader(UsbIpProto.Version, UsbIpProto.OpRepImport, UsbIpProto.StOk).Write(rep);
            // Offsets are shifted by the 8-byte header: busid at 8+256=264, idVendor at 8+300=308,
            // idProduct at 8+302=310.
            System.Text.Encoding.ASCII.GetBytes(busId).CopyTo(rep, 264);
            BinaryPrimitives.WriteUInt16BigEndian(rep.AsSpan(308), dev.Vid);
            BinaryPrimitives.WriteUInt16BigEndian(rep.AsSpan(310), dev.Pid);
            await c.WriteAsync(rep).ConfigureAwait(false);
            // El cliente cierra tras el intercambio; hasta entonces se devuelve lo que llegue.
            await c.CopyToAsync(c).ConfigureAwait(false);
        }
        catch { /* sesión malformada o caída */ }
        finally
        {
            // Releases the busid on any exit after a successful import, including a dropped
            // connection, so it can be imported again.
            if (busId is not null)
                lock (_gate) { _inUse.Remove(busId); }   // se libera sólo tras haberlo importado
            c.Dispose();
        }
    }
#pragma warning restore CA1031
}
