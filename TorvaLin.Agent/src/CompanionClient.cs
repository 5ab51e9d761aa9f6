using System.Diagnostics;
using TorvaLin.Shared;
using TorvaLin.Shared.Net;
using TorvaLin.Shared.Protocol;

namespace TorvaLin.Agent;

/// <summary>
/// Short exchanges with the servers outside the control connection: the probe that tells which
/// node answers, how fast, and whether a newer release of this program is out.
/// </summary>
public static class CompanionClient
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Sends a probe as <paramref name="role"/> running <paramref name="version"/>. A failure comes
    /// back in <see cref="ProbeResult.Error"/>; only the caller's cancellation throws.
    /// </summary>
    public static async Task<ProbeResult> ProbeAsync(IReadOnlyList<ServerEndpoint> servers, string version,
        CancellationToken ct, string role)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        try
        {
            var (stream, endpoint) = await Tls.ConnectAnyAsync(servers, null, cts.Token).ConfigureAwait(false);
            await using (stream)
            {
                // The latency is the probe's round trip, without the connect and the handshake.
                var sw = Stopwatch.StartNew();
                await LineIO.WriteAsync(stream, new Msg
                {
                    Type = MsgType.Probe, Version = 1, Role = role, AppVersion = version, Lang = Text.Code(Text.Current)
                }, cts.Token).ConfigureAwait(false);
                var reply = await LineIO.ReadRawAsync(stream, cts.Token).ConfigureAwait(false);
                var error = reply.Type == MsgType.Error ? reply.Message ?? reply.Code ?? "error" : null;
                return new ProbeResult(endpoint.ToString(), (int)sw.ElapsedMilliseconds, error,
                    UpdateInfo.From(reply, version, reply.Code == Codes.Version));
            }
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            return new ProbeResult(null, null, e.Message, null);
        }
    }
}
