using System.Net.Sockets;
using TorvaLin.Agent;
using TorvaLin.Agent.Technician;
using TorvaLin.Shared.Net;
using TorvaLin.Shared.Protocol;
using Xunit;

namespace TorvaLin.Tests.Agent;

/// <summary>
/// The technician's sign-in and control link against the test's own loopback TLS peer. The peer
/// only refuses: no token or welcome is made up here.
/// </summary>
public class TechNetTests
{
    /// <summary>A TLS peer that reads one request line, keeps it, and answers with <paramref name="reply"/>.</summary>
    static (ServerEndpoint Endpoint, TcpListener Listener, TaskCompletionSource<Msg> Request) Peer(Msg reply)
    {
        var request = new TaskCompletionSource<Msg>(TaskCreationOptions.RunContinuationsAsynchronously);
        var (port, l) = TestCert.Serve(async ssl =>
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            request.TrySetResult(await LineIO.ReadRawAsync(ssl, cts.Token));
            await LineIO.WriteAsync(ssl, reply, cts.Token);
            await ssl.ReadAsync(new byte[1], cts.Token);
        });
        return (new ServerEndpoint("localhost", port, TestCert.Pin), l, request);
    }

    [Fact]
    public async Task LoginReplyReachesTheCallerAndAWrongCertificateIsRefused()
    {
        var (ep, listener, request) = Peer(new Msg { Type = MsgType.LoginResult, Code = Codes.BadCredentials, Message = "no" });
        using var _ = listener;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        var r = await AccountClient.LoginAsync([ep], "ana", "secret", "HWID-1", "PC-1", cts.Token, ["a", "b"]);
        Assert.Equal((MsgType.LoginResult, Codes.BadCredentials, "no"), (r.Type, r.Code, r.Message));
        var sent = await request.Task;
        Assert.Equal((MsgType.Login, "ana", "secret", "HWID-1", "PC-1"), (sent.Type, sent.Username, sent.Password, sent.Hwid, sent.Host));
        Assert.Equal(["a", "b"], sent.Parts!);

        var wrong = ep with { Fingerprint = new string('0', 64) };
        await Assert.ThrowsAsync<ServerIdentityException>(() =>
            AccountClient.RebindAsync([wrong], "ana", "secret", "HWID-1", "PC-1", "free", cts.Token));
    }

    [Fact]
    public async Task FatalAccountErrorOnHelloStopsTheLoopAndIsReported()
    {
        var (ep, listener, request) = Peer(Msg.Err(Codes.Expired, "licence expired", fatal: true));
        using var _ = listener;
        var client = new TechnicianClient(new TechnicianOptions([ep], "", "", new DemoUsbIpClient()));
        (string Code, string Message)? rejected = null;
        client.AccountRejected += (code, message) => rejected = (code, message);

        await client.RunAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token).WaitAsync(TimeSpan.FromSeconds(25));

        Assert.Equal(MsgType.Hello, (await request.Task).Type);
        Assert.Equal((Codes.Expired, "licence expired"), rejected);
        Assert.Equal(LinkState.Disconnected, client.Link);
        // An account error is not a stop reason: the sign-in screen shows it instead.
        Assert.Null(client.StoppedReason);
    }
}
