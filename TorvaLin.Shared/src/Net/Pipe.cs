using System.Buffers;

namespace TorvaLin.Shared.Net;

/// <summary>Stream helpers shared by the tunnels: exact reads, two-way copy and quiet close.</summary>
public static class Pipe
{
    private const int BufferSize = 64 * 1024;

    /// <summary>Disposes the stream, ignoring errors; this also ends a read pending on it.</summary>
    public static void Close(Stream? s)
    {
        try { s?.Dispose(); } catch { }
    }

    /// <summary>Reads exactly <paramref name="count"/> bytes; throws EndOfStreamException if the stream ends first.</summary>
    public static async Task<byte[]> ReadExactAsync(Stream s, int count, CancellationToken ct = default)
    {
        var b = new byte[count];
        await s.ReadExactlyAsync(b, ct).ConfigureAwait(false);
        return b;
    }

    /// <summary>
    /// Copies a→b and b→a until either side ends or fails, then closes both so the other direction
    /// stops too. Each direction adds to its counter and shows every chunk to its tap, when given.
    /// </summary>
    public static async Task SpliceAsync(Stream a, Stream b, ByteCounter? aToB, ByteCounter? bToA,
        Action<ReadOnlySpan<byte>>? tapAToB, Action<ReadOnlySpan<byte>>? tapBToA)
    {
        var one = CopyAsync(a, b, aToB, tapAToB);
        var two = CopyAsync(b, a, bToA, tapBToA);
        await Task.WhenAny(one, two).ConfigureAwait(false);
        Close(a);
        Close(b);
        try { await Task.WhenAll(one, two).ConfigureAwait(false); } catch { }
    }

    private static async Task CopyAsync(Stream from, Stream to, ByteCounter? counter, Action<ReadOnlySpan<byte>>? tap)
    {
        var buf = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            int n;
            while ((n = await from.ReadAsync(buf.AsMemory(0, BufferSize)).ConfigureAwait(false)) > 0)
            {
                tap?.Invoke(buf.AsSpan(0, n));
                await to.WriteAsync(buf.AsMemory(0, n)).ConfigureAwait(false);
                await to.FlushAsync().ConfigureAwait(false);
                counter?.Add(n);
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }
}
