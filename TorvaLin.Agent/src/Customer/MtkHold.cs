using TorvaLin.Shared.Net;
using TorvaLin.Shared.UsbIp;

namespace TorvaLin.Agent.Customer;

/// <summary>
/// A MediaTek port in BROM/Preloader that is kept here, already imported, until another machine's
/// client takes it: <see cref="UsbIpFilter"/> answers the import from the hold and bridges the
/// client to the hold's adapter.
/// </summary>
public static class MtkHold
{
    /// <summary>
    /// What a hold keeps: the device record of its import reply (312 bytes) and its parsed form,
    /// the prefetch list encoded for the client, and the adapter, the USB/IP line to the device
    /// past the import. Disposing the hold closes the adapter.
    /// </summary>
    public sealed class Held(TorvaLin.Shared.UsbIp.Udev info, byte[] udev, byte[] bundle, Stream adapter) : IDisposable
    {
        public TorvaLin.Shared.UsbIp.Udev Info { get; } = info;
        public byte[] Udev { get; } = udev;
        public byte[] Bundle { get; } = bundle;
        public Stream Adapter { get; } = adapter;

        public void Dispose() => Pipe.Close(Adapter);
    }

    /// <summary>
    /// Carries the client's USB/IP traffic to the held device and back until either side ends;
    /// <paramref name="note"/> hears of the handover.
    /// </summary>
    public static async Task BridgeAsync(Stream remote, Held held, ByteCounter? toLocal, ByteCounter? toRemote,
        Action<string>? note)
    {
        note?.Invoke($"MTK [{held.Info.BusId}]: la retención pasa al técnico");
        await Pipe.SpliceAsync(remote, held.Adapter, toLocal, toRemote, null, null).ConfigureAwait(false);
    }
}
