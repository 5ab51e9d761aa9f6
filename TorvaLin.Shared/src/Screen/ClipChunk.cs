using System.Buffers.Binary;

namespace TorvaLin.Shared.Screen;

/// <summary>
/// One piece of a clipboard body. Layout, big-endian: [0..3] Id, [4..7] Total, [8..11] Offset,
/// then the data.
/// </summary>
public readonly record struct ClipChunk(uint Id, int Total, int Offset, ReadOnlyMemory<byte> Data)
{
    public const int HeaderSize = 12;
    /// <summary>Largest piece of data one chunk carries.</summary>
    public const int MaxData = 32 * 1024;

    public byte[] ToBytes()
    {
        var b = new byte[HeaderSize + Data.Length];
        BinaryPrimitives.WriteUInt32BigEndian(b, Id);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(4), Total);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(8), Offset);
        Data.Span.CopyTo(b.AsSpan(HeaderSize));
        return b;
    }

    /// <summary>
    /// The total must be within 1..<paramref name="maxTotal"/> and the data must lie inside it.
    /// The data slices the caller's buffer.
    /// </summary>
    public static bool TryParse(ReadOnlyMemory<byte> p, int maxTotal, out ClipChunk chunk)
    {
        chunk = default;
        var s = p.Span;
        if (s.Length <= HeaderSize || s.Length - HeaderSize > MaxData) return false;
        int total = BinaryPrimitives.ReadInt32BigEndian(s[4..]);
        int offset = BinaryPrimitives.ReadInt32BigEndian(s[8..]);
        int length = s.Length - HeaderSize;
        if (total <= 0 || total > maxTotal || offset < 0 || offset > total - length) return false;
        chunk = new ClipChunk(BinaryPrimitives.ReadUInt32BigEndian(s), total, offset, p[HeaderSize..]);
        return true;
    }
}
