using System.Diagnostics;
using System.Net.Sockets;
using TorvaLin.Shared.Protocol;

namespace TorvaLin.Shared.Net;

/// <summary>
/// Измерение живости узлов данных TLS-рукопожатием с коротким таймаутом.
/// </summary>
public static class NodeProbe
{
    /// <summary>
    /// Best-of-3 probe latency per node in ms; only responders are returned.
    /// </summary>
    public static async Task<Dictionary<string, int>> MeasureAsync(IEnumerable<DataNode> nodes, CancellationToken ct)
    {
        // All nodes are probed concurrently, so total time is about that of the slowest node.
        var pairs = await Task.WhenAll(nodes.Select(async n => (n.Name, Ms: await OneAsync(n, ct).ConfigureAwait(false))))
            .ConfigureAwait(false);
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (name, ms) in pairs)
            if (ms is int v) map[name] = v;
        return map;
    }

    private static async Task<int?> OneAsync(DataNode n, CancellationToken ct)
    {
        int? best = null;
        // Up to three handshakes per node; the fastest is kept.
        for (int i = 0; i < 3 && !ct.IsCancellationRequested; i++)
        {
            using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each attempt has its own 1.5 s limit, linked to the caller's token.
            t.CancelAfter(TimeSpan.FromMilliseconds(1500));
            var w = Stopwatch.StartNew();
            try
            {
                using var s = await Tls.DialAsync(n.Host, n.Port, t.Token).ConfigureAwait(false);
            }
            catch
            {
                // Timed out without any earlier success: the node counts as unreachable.
                if (best == null && w.ElapsedMilliseconds >= 1400) break;
                // Other failures, or a timeout after an earlier success, still allow the remaining
                // attempts.
                continue;
            }
            var ms = (int)w.ElapsedMilliseconds;
            best = best is int b ? Math.Min(b, ms) : ms;
        }
        return best;
    }
}
