using System.Buffers.Binary;

namespace TorvaLin.Shared.Screen;

/// <summary>Un rectángulo individual de un fotograma.</summary>
public sealed record EncodedRect(PxRect Rect, byte Encoding, ReadOnlyMemory<byte> Data);

/// <summary>Fotograma de pantalla — formato binario, NO JSON.
/// Orden de bytes:
/// <code>
/// [0..3]  seq        uint32 BE
/// [4]     flags      1=key 2=refine
/// [5..8]  capturaMs  uint32 BE          tiempo de captura en origen
/// [9..10] nº rects   uint16 BE
/// por rect: [0..1]X [2..3]Y [4..5]W [6..7]H [8]Encoding [9..12]Len [13..]Data
/// </code></summary>
public sealed record ScreenFrame(uint Seq, byte Flags, uint CapMs, IReadOnlyList<EncodedRect> Rects)
{
    public const byte FlagKey = 0x01;
    public const byte FlagRefine = 0x02;
    public const int HeaderSize = 11;
    public const int RectHeaderSize = 13;

    public bool IsKey => (Flags & FlagKey) != 0;
    public bool IsRefine => (Flags & FlagRefine) != 0;

    /// <summary>
    /// The result is HeaderSize plus 13 bytes of header and the data length for each rect. Example:
    /// two rects of 100 and 0 bytes give 11+113+13 = 137.
    /// </summary>
    public long EncodedSize
    {
        get
        {
            long n = HeaderSize;
            foreach (var r in Rects) n += RectHeaderSize + r.Data.Length;
            return n;
        }
    }

    public byte[] ToBytes()
    {
        // long: con un int la suma podría desbordarse.
        long total = EncodedSize;
        // The cap is 4 MiB for the whole frame. The count limit keeps the rect count from wrapping
        // when it is written as a uint16.
        if (total > 4 * 1024 * 1024 || Rects.Count > ushort.MaxValue)
            throw new InvalidOperationException("fotograma de pantalla demasiado grande para una trama");
        var buf = new byte[total];
        BinaryPrimitives.WriteUInt32BigEndian(buf, Seq);
        buf[4] = Flags;
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(5), CapMs);
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(9), (ushort)Rects.Count);
        var o = HeaderSize;
        foreach (var r in Rects)
        {
            var q = r.Rect;
            // X+W and Y+H must fit in uint16, so an edge cannot wrap on the wire. Zero-sized rects
            // are refused here and also by TryParse.
            if (q.X < 0 || q.Y < 0 || q.W <= 0 || q.H <= 0 || q.X + q.W > ushort.MaxValue || q.Y + q.H > ushort.MaxValue)
                throw new InvalidOperationException("rectángulo de pantalla fuera de rango");
            BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(o), (ushort)q.X);
            BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(o + 2), (ushort)q.Y);
            BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(o + 4), (ushort)q.W);
            BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(o + 6), (ushort)q.H);
            buf[o + 8] = r.Encoding;
            BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(o + 9), (uint)r.Data.Length);
            r.Data.Span.CopyTo(buf.AsSpan(o + RectHeaderSize));
            o += RectHeaderSize + r.Data.Length;
        }
        return buf;
    }

    /// <summary>Nunca lanza: rectángulo cortado, que no encaja dentro del
    /// fotograma o dato demasiado grande = trama descartada.</summary>
    public static bool TryParse(ReadOnlyMemory<byte> p, out ScreenFrame? f)
    {
        f = null;
        var s = p.Span;
        if (s.Length < HeaderSize) return false;
        var seq = BinaryPrimitives.ReadUInt32BigEndian(s);
        var flags = s[4];
        var capMs = BinaryPrimitives.ReadUInt32BigEndian(s[5..]);
        int n = BinaryPrimitives.ReadUInt16BigEndian(s[9..]);
        // El conteo declarado debe caber ya en los bytes recibidos ANTES de
        // confiar en él: si no, un «n» enorme reservaría una lista enorme.
        if ((long)n * RectHeaderSize > s.Length - HeaderSize) return false;
        var rects = new List<EncodedRect>(n);
        int o = HeaderSize;
        for (int i = 0; i < n; i++)
        {
            if (s.Length - o < RectHeaderSize) return false;
            int x = BinaryPrimitives.ReadUInt16BigEndian(s[o..]);
            int y = BinaryPrimitives.ReadUInt16BigEndian(s[(o + 2)..]);
            int w = BinaryPrimitives.ReadUInt16BigEndian(s[(o + 4)..]);
            int h = BinaryPrimitives.ReadUInt16BigEndian(s[(o + 6)..]);
            var enc = s[o + 8];
            var len = BinaryPrimitives.ReadUInt32BigEndian(s[(o + 9)..]);
            // Dimensiones a 0: trama descartada.
            if (w == 0 || h == 0) return false;
            o += RectHeaderSize;
            // The unsigned compare also catches lengths above int.MaxValue, which a cast to int
            // would turn negative.
            if (len > (uint)(s.Length - o)) return false;
            // The Data slices the caller's buffer instead of copying it, so that buffer must stay
            // unchanged while the frame is in use.
            rects.Add(new(new(x, y, w, h), enc, p.Slice(o, (int)len)));
            o += (int)len;
        }
        // Basura al final = cliente y servidor no hablan el mismo formato.
        if (o != s.Length) return false;
        f = new(seq, flags, capMs, rects);
        return true;
    }
}
