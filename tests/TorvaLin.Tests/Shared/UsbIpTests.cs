using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TorvaLin.Shared.UsbIp;
using Xunit;

namespace TorvaLin.Tests.Shared;

public class UsbIpTests
{
    static byte[] Udev(string busId, ushort vid, ushort pid, byte configs = 1, byte ifaces = 0)
    {
        var u = new byte[UsbIpProto.UdevSize];
        Encoding.ASCII.GetBytes("/sys/x").CopyTo(u, 0);
        Encoding.ASCII.GetBytes(busId).CopyTo(u, 256);
        BinaryPrimitives.WriteUInt32BigEndian(u.AsSpan(288), 1);
        BinaryPrimitives.WriteUInt32BigEndian(u.AsSpan(292), 2);
        BinaryPrimitives.WriteUInt16BigEndian(u.AsSpan(300), vid);
        BinaryPrimitives.WriteUInt16BigEndian(u.AsSpan(302), pid);
        u[310] = configs;
        u[311] = ifaces;
        return u;
    }

    /// <summary>An IN CMD_SUBMIT header; its length is the setup's wLength unless given.</summary>
    internal static byte[] Submit(uint seq, byte[] setup, int ep = 0, int? length = null)
    {
        var h = new byte[48];
        BinaryPrimitives.WriteUInt32BigEndian(h, 1);
        BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(4), seq);
        BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(12), 1);
        BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(16), (uint)ep);
        BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(24), length ?? setup[6] | setup[7] << 8);
        BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(32), 0xFFFFFFFF);
        setup.CopyTo(h, 40);
        return h;
    }

    static byte[] Setup(byte type, byte index, ushort length) => [0x80, 6, index, type, 0, 0, (byte)length, (byte)(length >> 8)];

    [Fact]
    public async Task ProtocolHelpersBuildParseAndFilter()
    {
        var req = UsbIpProto.ImportRequest("1-2");
        Assert.Equal(new OpHeader(UsbIpProto.Version, UsbIpProto.OpReqImport, 0), OpHeader.Parse(req));
        Assert.Equal("1-2", UsbIpProto.CString(req.AsSpan(8)));
        Assert.Equal(new Udev("/sys/x", "1-2", 0x18d1, 0x4ee7, 2), UsbIpProto.ParseUdev(Udev("1-2", 0x18d1, 0x4ee7, ifaces: 2)));
        Assert.Throws<InvalidDataException>(() => UsbIpProto.ParseUdev(new byte[311]));

        // Two devices (the first with two interfaces); only the second is allowed.
        var list = new MemoryStream();
        list.Write([0, 0, 0, 2]);
        list.Write(Udev("1-1", 1, 1, ifaces: 2)); list.Write(new byte[8]);
        list.Write(Udev("1-3", 2, 2));
        list.Position = 0;
        var body = await UsbIpProto.FilterDevlistAsync(list, (bus, _, _) => bus == "1-3");
        Assert.Equal(4 + UsbIpProto.UdevSize, body.Length);
        Assert.Equal(1u, BinaryPrimitives.ReadUInt32BigEndian(body));
        Assert.Equal("1-3", UsbIpProto.ParseUdev(body.AsSpan(4)).BusId);
    }

    [Fact]
    public void RetiredUrbOutlivesManyAnsweredOnes()
    {
        var retired = new RecentUrbs(4);
        retired.Add(1, true);
        for (uint seq = 2; seq < 10; seq++)
        {
            retired.Add(seq, false);
            Assert.True(retired.TryRemove(seq, out _));
        }
        // Only one URB is still waiting, so its late reply is still matched, with its direction.
        Assert.True(retired.TryRemove(1, out var input));
        Assert.True(input);
    }

    [Fact]
    public void PrefetchRoundTripsAndAnswersOnlyWhatItCovers()
    {
        var config = new byte[32]; config[2] = 32;
        UsbIpPrefetch.Entry[] entries =
        [
            new(Setup(2, 0, 32), 0, config),
            new(Setup(3, 5, 255), -32, []),
            new(Setup(1, 0, 18), 0, new byte[12]),   // shorter than asked for: came whole
        ];
        var turbo = false;
        var cache = UsbIpPrefetch.Decode(UsbIpPrefetch.Encode(entries, true), ref turbo);
        Assert.True(turbo);
        Assert.Equal(3, cache.Count);

        var ret = UsbIpPrefetch.Answer(Submit(7, Setup(2, 0, 9)), cache)!;
        Assert.Equal((3u, 7u, 0, 9), (BinaryPrimitives.ReadUInt32BigEndian(ret), BinaryPrimitives.ReadUInt32BigEndian(ret.AsSpan(4)),
            BinaryPrimitives.ReadInt32BigEndian(ret.AsSpan(20)), BinaryPrimitives.ReadInt32BigEndian(ret.AsSpan(24))));
        Assert.Equal(config[..9], ret[48..]);
        Assert.Equal(-32, BinaryPrimitives.ReadInt32BigEndian(UsbIpPrefetch.Answer(Submit(8, Setup(3, 5, 2)), cache)!.AsSpan(20)));
        Assert.Equal(48 + 12, UsbIpPrefetch.Answer(Submit(9, Setup(1, 0, 64)), cache)!.Length);

        Assert.Null(UsbIpPrefetch.Answer(Submit(10, Setup(2, 0, 64)), cache));          // longer than fetched
        Assert.Null(UsbIpPrefetch.Answer(Submit(11, Setup(2, 1, 9)), cache));           // other index
        Assert.Null(UsbIpPrefetch.Answer(Submit(12, Setup(2, 0, 9), ep: 1), cache));    // not endpoint 0

        Assert.Empty(UsbIpPrefetch.Decode([], ref turbo));
        Assert.False(turbo);
        var cut = UsbIpPrefetch.Encode(entries, false);
        Assert.Throws<InvalidDataException>(() => UsbIpPrefetch.Decode(cut.AsSpan(0, cut.Length - 1), ref turbo));
    }

    [Fact]
    public async Task FetchReadsDescriptorsFromTheService()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
        using var served = await l.AcceptTcpClientAsync();
        l.Stop();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        // A fake service: device descriptor with a product string (index 2), one 25-byte
        // configuration, language 0x0409; the product string stalls.
        var device = new byte[18]; device[0] = 18; device[1] = 1; device[15] = 2;
        var config = new byte[25]; config[0] = 9; config[1] = 2; config[2] = 25;
        var service = Task.Run(async () =>
        {
            var s = served.GetStream();
            var asked = new List<string>();
            while (asked.Count < 5)
            {
                var h = new byte[48];
                await s.ReadExactlyAsync(h, cts.Token);
                Assert.Equal(0x00010002u, BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(8))); // devid busnum<<16|devnum
                int len = h[46] | h[47] << 8;
                byte[] data = (h[43], h[42]) switch
                {
                    (1, 0) => device, (2, 0) => config, (3, 0) => [4, 3, 9, 4], _ => [],
                };
                data = data[..Math.Min(len, data.Length)];
                asked.Add($"{h[43]}.{h[42]}.{len}");
                var r = new byte[48 + data.Length];
                BinaryPrimitives.WriteUInt32BigEndian(r, 3);
                h.AsSpan(4, 4).CopyTo(r.AsSpan(4));
                BinaryPrimitives.WriteInt32BigEndian(r.AsSpan(20), h[43] == 3 && h[42] == 2 ? -32 : 0);
                BinaryPrimitives.WriteInt32BigEndian(r.AsSpan(24), data.Length);
                data.CopyTo(r, 48);
                await s.WriteAsync(r, cts.Token);
            }
            return asked;
        });

        var blob = await UsbIpPrefetch.FetchAsync(client.GetStream(), Udev("1-2", 1, 1), cts.Token, false);
        Assert.Equal(["1.0.18", "2.0.9", "2.0.25", "3.0.255", "3.2.255"], await service);
        var turbo = true;
        var cache = UsbIpPrefetch.Decode(blob, ref turbo);
        Assert.False(turbo);
        Assert.Equal(4, cache.Count);
        Assert.Equal(48 + 9, UsbIpPrefetch.Answer(Submit(1, Setup(2, 0, 9)), cache)!.Length);
    }
}
