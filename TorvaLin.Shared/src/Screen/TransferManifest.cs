using System.Buffers.Binary;
using System.Text;

namespace TorvaLin.Shared.Screen;

/// <summary>One file of a manifest: its relative name (unix separators) and its size.</summary>
public sealed record TransferEntry(string Name, long Size);

/// <summary>
/// The list of files a transfer carries, sent as the offer (9) and as the begin (10/141).
/// Layout, big-endian: [0..3] Id, [4] Purpose, [5..6] count, then per file [0..7] Size,
/// [8..9] name length, name in UTF-8.
/// </summary>
public sealed record TransferManifest(uint Id, TransferPurpose Purpose, IReadOnlyList<TransferEntry> Files)
{
    /// <summary>Largest manifest that goes out in one frame.</summary>
    public const int MaxSize = 1024 * 1024;
    private const int HeaderSize = 7, EntryHeaderSize = 10;

    public long TotalBytes => Files.Sum(f => f.Size);

    /// <summary>Throws InvalidOperationException when the list does not fit in one manifest.</summary>
    public byte[] ToBytes()
    {
        if (Files.Count > ushort.MaxValue) throw new InvalidOperationException("demasiados archivos para un manifiesto");
        var names = new byte[Files.Count][];
        long size = HeaderSize;
        for (int i = 0; i < names.Length; i++)
        {
            names[i] = Encoding.UTF8.GetBytes(Files[i].Name);
            if (names[i].Length > ushort.MaxValue) throw new InvalidOperationException("nombre de archivo demasiado largo");
            size += EntryHeaderSize + names[i].Length;
        }
        if (size > MaxSize) throw new InvalidOperationException("el manifiesto no cabe en una trama");

        var b = new byte[size];
        BinaryPrimitives.WriteUInt32BigEndian(b, Id);
        b[4] = (byte)Purpose;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(5), (ushort)names.Length);
        int o = HeaderSize;
        for (int i = 0; i < names.Length; i++)
        {
            BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(o), Files[i].Size);
            BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(o + 8), (ushort)names[i].Length);
            names[i].CopyTo(b.AsSpan(o + EntryHeaderSize));
            o += EntryHeaderSize + names[i].Length;
        }
        return b;
    }

    /// <summary>
    /// Never throws. Only the layout is checked (cut entries, bad UTF-8, trailing bytes); sizes,
    /// names and the purpose are judged by the receiver.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> p, out TransferManifest manifest)
    {
        manifest = null!;
        if (p.Length < HeaderSize || p.Length > MaxSize) return false;
        int count = BinaryPrimitives.ReadUInt16BigEndian(p[5..]);
        // The declared count must fit in the bytes received before a list is sized by it.
        if ((long)count * EntryHeaderSize > p.Length - HeaderSize) return false;
        var files = new List<TransferEntry>(count);
        int o = HeaderSize;
        for (int i = 0; i < count; i++)
        {
            if (p.Length - o < EntryHeaderSize) return false;
            long size = BinaryPrimitives.ReadInt64BigEndian(p[o..]);
            int len = BinaryPrimitives.ReadUInt16BigEndian(p[(o + 8)..]);
            o += EntryHeaderSize;
            if (len > p.Length - o) return false;
            string name;
            try { name = Strict.GetString(p.Slice(o, len)); }
            catch (ArgumentException) { return false; }
            files.Add(new TransferEntry(name, size));
            o += len;
        }
        if (o != p.Length) return false;
        manifest = new TransferManifest(BinaryPrimitives.ReadUInt32BigEndian(p), (TransferPurpose)p[4], files);
        return true;
    }

    private static readonly UTF8Encoding Strict = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}
