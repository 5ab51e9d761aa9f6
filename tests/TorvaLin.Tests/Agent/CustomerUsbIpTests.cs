using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using TorvaLin.Agent;
using TorvaLin.Agent.Customer;
using TorvaLin.Shared;
using TorvaLin.Shared.Net;
using TorvaLin.Shared.UsbIp;
using TorvaLin.Tests.Shared;
using Xunit;

namespace TorvaLin.Tests.Agent;

public class CustomerUsbIpTests
{
    static int PortOf(IUsbIpHost host) => int.Parse(host.Address.Split(':')[1]);

    static async Task<NetworkStream> ConnectAsync(IUsbIpHost host)
    {
        var c = new TcpClient();
        await c.ConnectAsync(IPAddress.Loopback, PortOf(host));
        return c.GetStream();
    }

    [Fact]
    public async Task DemoClientImportsABusIdOnceUntilDetached()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var host = new DemoUsbIpHost();
        var first = new DemoUsbIpClient();
        var second = new DemoUsbIpClient();

        Assert.Equal(1, await first.AttachAsync("127.0.0.1", PortOf(host), "1-2", cts.Token));
        Assert.True((await host.ListAsync()).Single(d => d.BusId == "1-2").Attached);
        await Assert.ThrowsAsync<InvalidOperationException>(() => second.AttachAsync("127.0.0.1", PortOf(host), "1-2", cts.Token));
        await Assert.ThrowsAsync<InvalidOperationException>(() => second.AttachAsync("127.0.0.1", PortOf(host), "9-9", cts.Token));

        await first.DetachAsync("127.0.0.1", PortOf(host), "1-2", 1);
        while ((await host.ListAsync()).Single(d => d.BusId == "1-2").Attached) await Task.Delay(20, cts.Token);
        Assert.Equal(1, await second.AttachAsync("127.0.0.1", PortOf(host), "1-2", cts.Token));
        await second.DetachAsync("127.0.0.1", PortOf(host), "1-2", 1);
    }

    [Fact]
    public async Task FilterRefusesUngrantedPortsAndDevicesTheRulesHide()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var host = new DemoUsbIpHost();
        Func<string, bool> granted = b => b != "1-4";
        Func<string, ushort, ushort, bool> allowed = (_, vid, _) => vid == 0x04E8;

        async Task<(OpHeader Reply, Stream Client, Task<string?> Served)> ImportAsync(string busId)
        {
            var (client, served) = await TestCert.TcpPair();
            var serve = UsbIpFilter.ServeAsync(served, await ConnectAsync(host), granted, allowed);
            await client.WriteAsync(UsbIpProto.ImportRequest(busId), cts.Token);
            return (await OpHeader.ReadAsync(client, cts.Token), client, serve);
        }

        var port = await ImportAsync("1-4");
        Assert.Equal(4u, port.Reply.Status);
        Assert.Equal(Text.T("a.blocked.port", ["port", "1-4"]), await port.Served);

        var device = await ImportAsync("1-7");   // granted, but MediaTek's VID is not allowed
        Assert.Equal(4u, device.Reply.Status);
        Assert.Equal(Text.T("a.blocked.device", ["port", "1-7"]), await device.Served);

        var ok = await ImportAsync("1-2");
        Assert.Equal(0u, ok.Reply.Status);
        var udev = UsbIpProto.ParseUdev(await Pipe.ReadExactAsync(ok.Client, 312, cts.Token));
        Assert.Equal(("1-2", (ushort)0x04E8), (udev.BusId, udev.VendorId));
        // After the import the line is spliced to the service, which echoes what it gets.
        await ok.Client.WriteAsync("ping"u8.ToArray(), cts.Token);
        Assert.Equal("ping"u8.ToArray(), await Pipe.ReadExactAsync(ok.Client, 4, cts.Token));
        ok.Client.Dispose();
        Assert.Null(await ok.Served.WaitAsync(cts.Token));
    }

    [Fact]
    public async Task ForwarderCarriesUrbsOverTheMuxAndAnswersPrefetchLocally()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var seen = new List<uint>();

        // The customer end of the tunnel: a device that answers each IN submit with that many 0xAB bytes.
        async Task DeviceAsync(Stream s)
        {
            var head = new byte[48];
            try
            {
                while (true)
                {
                    await s.ReadExactlyAsync(head);
                    lock (seen) seen.Add(BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(4)));
                    var len = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(24));
                    var ret = new byte[48 + len];
                    Array.Fill(ret, (byte)0xAB, 48, len);
                    BinaryPrimitives.WriteUInt32BigEndian(ret, 3);
                    head.AsSpan(4, 4).CopyTo(ret.AsSpan(4));
                    BinaryPrimitives.WriteInt32BigEndian(ret.AsSpan(24), len);
                    BinaryPrimitives.WriteUInt32BigEndian(ret.AsSpan(32), 0xFFFFFFFF);
                    await s.WriteAsync(ret);
                }
            }
            catch { /* the tunnel closed */ }
        }

        var (techEnd, customerEnd) = await TestCert.TcpPair();
        using var customer = new MuxTunnel(customerEnd, DeviceAsync);
        using var tech = new MuxTunnel(techEnd);
        var (windows, local) = await TestCert.TcpPair();

        byte[] getDevice = [0x80, 6, 0, 1, 0, 0, 18, 0];
        var descriptor = Enumerable.Range(1, 18).Select(i => (byte)i).ToArray();
        var turbo = false;
        var cache = UsbIpPrefetch.Decode(UsbIpPrefetch.Encode([new(getDevice, 0, descriptor)], false), ref turbo);
        var answered = 0;
        var toLocal = new ByteCounter();
        var run = UsbIpForwarder.RunAsync(local, await tech.OpenStreamAsync(cts.Token), cache,
            toLocal: toLocal, answered: () => Interlocked.Increment(ref answered));

        await windows.WriteAsync(UsbIpTests.Submit(1, getDevice), cts.Token);
        var ret = await Pipe.ReadExactAsync(windows, 48 + 18, cts.Token);
        Assert.Equal(1u, BinaryPrimitives.ReadUInt32BigEndian(ret.AsSpan(4)));
        Assert.Equal(descriptor, ret[48..]);

        await windows.WriteAsync(UsbIpTests.Submit(2, new byte[8], ep: 1, length: 4), cts.Token);
        ret = await Pipe.ReadExactAsync(windows, 48 + 4, cts.Token);
        Assert.Equal((3u, 2u), (BinaryPrimitives.ReadUInt32BigEndian(ret), BinaryPrimitives.ReadUInt32BigEndian(ret.AsSpan(4))));
        Assert.Equal(new byte[] { 0xAB, 0xAB, 0xAB, 0xAB }, ret[48..]);

        Assert.Equal(1, answered);
        lock (seen) Assert.Equal([2u], seen);   // the prefetched read never crossed the tunnel
        windows.Dispose();
        await run.WaitAsync(cts.Token);
        Assert.Equal(52, toLocal.Value);   // counted once the write is done, so read after the run ends
    }
}
