using TorvaLin.Shared;
using TorvaLin.Shared.Net;
using TorvaLin.Shared.Protocol;

namespace TorvaLin.Agent;

/// <summary>
/// Sign-in of the technician's account: one request over its own TLS connection to the first
/// server that answers, and the server's reply (a <c>login_result</c>, or an <c>error</c>) back to
/// the caller as it came.
/// </summary>
public static class AccountClient
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>Signs in with login and password from this PC (hwid, its parts and its name).</summary>
    public static Task<Msg> LoginAsync(IReadOnlyList<ServerEndpoint> servers, string login, string password,
        string hwid, string host, CancellationToken ct, IReadOnlyList<string>? parts = null) =>
        SendAsync(servers, Request(MsgType.Login, login, password, hwid, host, parts), ct);

    /// <summary>Moves the licence from the other PC to this one; <paramref name="mode"/> is "free" or "fast".</summary>
    public static Task<Msg> RebindAsync(IReadOnlyList<ServerEndpoint> servers, string login, string password,
        string hwid, string host, string mode, CancellationToken ct, IReadOnlyList<string>? parts = null)
    {
        var m = Request(MsgType.Rebind, login, password, hwid, host, parts);
        m.Mode = mode;
        return SendAsync(servers, m, ct);
    }

    private static Msg Request(string type, string login, string password, string hwid, string host, IReadOnlyList<string>? parts) => new()
    {
        Type = type, Version = 1, Role = Role.Tech, Username = login, Password = password, Hwid = hwid,
        Parts = parts?.ToList(), Host = host, AppVersion = BuildInfo.Version, Lang = Text.Code(Text.Current)
    };

    private static async Task<Msg> SendAsync(IReadOnlyList<ServerEndpoint> servers, Msg request, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        var (stream, _) = await Tls.ConnectAnyAsync(servers, null, cts.Token).ConfigureAwait(false);
        await using (stream)
        {
            await LineIO.WriteAsync(stream, request, cts.Token).ConfigureAwait(false);
            return await LineIO.ReadRawAsync(stream, cts.Token).ConfigureAwait(false);
        }
    }
}
