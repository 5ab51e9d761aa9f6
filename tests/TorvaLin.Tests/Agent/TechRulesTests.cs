using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TorvaLin.Agent;
using TorvaLin.Agent.Technician.Screen;
using TorvaLin.Shared;
using TorvaLin.Shared.Protocol;
using TorvaLin.Shared.Screen;
using Xunit;

namespace TorvaLin.Tests.Agent;

public class TechRulesTests
{
    static string Newer => new Version(AppVersions.Parse(BuildInfo.Version).Major + 1, 0, 0).ToString();

    [Fact]
    public void UpdateIsOfferedOnlyOverHttpsAndOnlyWhenNewer()
    {
        Msg Offer(string version, string url) => new() { LatestVersion = version, DownloadUrl = url, Sha256 = "AB" };

        var u = UpdateInfo.From(Offer(Newer, "https://x.example/t.exe"), BuildInfo.Version, required: true);
        Assert.Equal((Newer, true), (u!.Version, u.Required));
        Assert.Null(UpdateInfo.From(Offer(Newer, "http://x.example/t.exe"), BuildInfo.Version));
        Assert.Null(UpdateInfo.From(Offer(BuildInfo.Version, "https://x.example/t.exe"), BuildInfo.Version));
        Assert.Null(UpdateInfo.From(new Msg { LatestVersion = Newer, DownloadUrl = "https://x.example/t.exe" }, BuildInfo.Version));

        // A file without a version counts as newer; a build stamp after '+' is not compared.
        Assert.True(SelfUpdate.IsNewerVersion("", "1.0.0"));
        Assert.True(SelfUpdate.IsNewerVersion("1.2.0+abc", "1.1.9"));
        Assert.False(SelfUpdate.IsNewerVersion("1.1.0+zzz", "1.1.0"));
    }

    /// <summary>A one-shot HTTP server on loopback that serves <paramref name="body"/>.</summary>
    static string Serve(byte[] body)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _ = Task.Run(async () =>
        {
            using var _ = l.Server;
            using var c = await l.AcceptTcpClientAsync();
            var s = c.GetStream();
            var head = new StringBuilder();
            var b = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n") && await s.ReadAsync(b) > 0) head.Append((char)b[0]);
            await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await s.WriteAsync(body);
        });
        return $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/t.exe";
    }

    [Fact]
    public async Task DownloadKeepsOnlyAFileWhoseHashMatches()
    {
        var dir = Directory.CreateTempSubdirectory("tech-update-").FullName;
        try
        {
            var exe = Path.Combine(dir, "t.exe");
            var body = RandomNumberGenerator.GetBytes(5000);
            var sha = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

            var staged = await SelfUpdate.DownloadAsync(new UpdateInfo(Newer, Serve(body), sha, false), exe, null, cts.Token);
            Assert.Equal(body, await File.ReadAllBytesAsync(staged, cts.Token));
            Assert.True(SelfUpdate.HasPending(exe));

            SelfUpdate.Cleanup(exe);
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                SelfUpdate.DownloadAsync(new UpdateInfo(Newer, Serve(body), new string('0', 64), false), exe, null, cts.Token));
            // A corrupt download leaves nothing behind: neither the part nor a pending update.
            Assert.Empty(Directory.GetFiles(dir));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ChatNoticesAndTicketCodeFollowTheirRules()
    {
        Assert.True(new ChatLine(ChatLine.System, "x", DateTimeOffset.Now).IsSystem);
        Assert.False(new ChatLine("System", "x", DateTimeOffset.Now).IsSystem);

        SessionSummary Summary(string id) => new(id, "ana", "Ana", "Luis", "c1", DateTimeOffset.Now,
            DateTimeOffset.Now, [], 1, 2, "customer");
        Assert.Equal("PS-LZTW-ABC7", Summary("lztwabc7xq").Folio);
        Assert.Equal("PS-AB12", Summary("ab12").Folio);
    }

    [Fact]
    public async Task ReconnectAsksForTheMonitorLastChosen()
    {
        using var viewer = new ScreenViewer(null!, null!);
        viewer.SetViewport(1, 800, 600, false);
        viewer.SetViewport(-1, 1000, 700, false);   // a resize afterwards keeps the monitor
        var (a, b) = await TestCert.TcpPair();
        var run = viewer.RunAsync(a, default);
        var (type, payload) = (await ScreenWire.ReadAsync(b, default))!.Value;
        Assert.Equal(131, type);
        Assert.Equal(new ScreenSet(1, 1000, 700, false).ToBytes(), payload);
        b.Dispose();
        await run;
    }

    [Fact]
    public void ControlMergesMovesAndReleasesEverythingWhenItStops()
    {
        using var viewer = new ScreenViewer(null!, null!);
        var queue = viewer.AttachQueueForTests();
        var control = new ScreenControlSession(viewer) { Active = true };

        control.Move(1, 1, 100);
        control.Move(2, 2, 105);
        control.Move(3, 3, 110);
        Assert.True(control.HasPendingMove);
        control.Flush(120);
        control.Button(true, 1, 3, 3, RemoteMods.None);
        control.Active = false;
        control.Move(9, 9, 500);   // ignored once control is off

        var sent = new List<(byte Type, byte[] Payload)>();
        while (queue.TryTake(out var item)) sent.Add(item);
        // Mouse (132): [0] Kind, [2..3] X big-endian.
        var mouse = sent.Where(m => m.Type == 132).Select(m => (m.Payload[0], m.Payload[2] << 8 | m.Payload[3])).ToList();
        Assert.Equal([(MouseInput.Move, 1), (MouseInput.Move, 3), (MouseInput.Down, 3), (MouseInput.Up, 0)], mouse);
        Assert.Equal(135, sent[^1].Type);
    }
}
