using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using TorvaLin.Shared.Net;
using TorvaLin.Shared.Protocol;
using Xunit;

namespace TorvaLin.Tests.Shared;

public class NetTests
{
    /// <summary>Loopback TLS server with the test certificate that writes "ok" to each client.</summary>
    static (int Port, TcpListener Listener) TlsServer() => TestCert.Serve(async ssl =>
    {
        await ssl.WriteAsync("ok"u8.ToArray());
        await ssl.ReadAsync(new byte[1]);
    });

    [Fact]
    public async Task TlsAcceptsOnlyThePinnedCertificate()
    {
        var (port, listener) = TlsServer();
        using var _ = listener;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var pin = TestCert.Pin.ToLowerInvariant();
        var good = new ServerEndpoint("localhost", port, pin) { Name = "NODO-02" };
        var bad = new ServerEndpoint("localhost", port, new string('0', 64));

        await using (var s = await Tls.ConnectAsync(good, cts.Token))
            Assert.Equal("ok"u8.ToArray(), await Pipe.ReadExactAsync(s, 2, cts.Token));
        await Assert.ThrowsAsync<ServerIdentityException>(() => Tls.ConnectAsync(bad, cts.Token));

        // The preferred server goes first; a failing one is skipped, and a pin mismatch is what
        // is reported when nothing connects.
        var (any, ep) = await Tls.ConnectAnyAsync([bad, good], good, cts.Token);
        any.Dispose();
        Assert.Equal("NODO-02", ep.ToString());
        (any, ep) = await Tls.ConnectAnyAsync([bad, good], null, cts.Token);
        any.Dispose();
        Assert.Same(good, ep);
        await Assert.ThrowsAsync<ServerIdentityException>(() => Tls.ConnectAnyAsync([new ServerEndpoint("127.0.0.1", 1, pin), bad], null, cts.Token));
    }

    [Fact]
    public async Task SpliceCopiesCountsTapsAndEndsBothSides()
    {
        var (a, a2) = await TestCert.TcpPair();
        var (b, b2) = await TestCert.TcpPair();
        ByteCounter up = new(), down = new();
        var seen = 0;
        var splice = Pipe.SpliceAsync(a2, b, up, down, d => Interlocked.Add(ref seen, d.Length), null);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        await a.WriteAsync(new byte[] { 1, 2, 3 }, cts.Token);
        Assert.Equal(new byte[] { 1, 2, 3 }, await Pipe.ReadExactAsync(b2, 3, cts.Token));
        await b2.WriteAsync(new byte[] { 9 }, cts.Token);
        Assert.Equal(new byte[] { 9 }, await Pipe.ReadExactAsync(a, 1, cts.Token));

        Pipe.Close(a);
        await splice.WaitAsync(cts.Token);
        Assert.Equal((3L, 1L, 3), (up.Value, down.Value, seen));
        Assert.Equal(0, await b2.ReadAsync(new byte[1], cts.Token)); // the other side was closed too
        await Assert.ThrowsAsync<EndOfStreamException>(() => Pipe.ReadExactAsync(b2, 1, cts.Token));
    }

    [Fact]
    public async Task ControlConnectionExchangesLinesAndAnswersPings()
    {
        var (a, b) = await TestCert.TcpPair();
        using var left = new ControlConnection(a, "left");
        using var right = new ControlConnection(b, "right");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        Assert.True(left.Send(new Msg { Type = "chat", Text = "hola" }));
        var got = await right.ReceiveAsync().WaitAsync(cts.Token);
        Assert.Equal(("chat", "hola"), (got!.Type, got.Text));

        // Pings are answered inside ReceiveAsync and pongs feed the link quality; neither reaches
        // the caller.
        var leftReads = left.ReceiveAsync();
        var rightReads = right.ReceiveAsync();
        left.MeasureLatency(TimeSpan.FromMilliseconds(50));
        while (left.Quality.Snapshot().LatencyMs is null) await Task.Delay(20, cts.Token);
        Assert.False(leftReads.IsCompleted || rightReads.IsCompleted);

        right.Close();
        Assert.Null(await leftReads.WaitAsync(cts.Token));
        Assert.False(left.Send(new Msg { Type = "chat" }));
    }
}
