using System.Buffers.Binary;

namespace TorvaLin.Shared.UsbIp;

/// <summary>
/// Presentación adelantada: al importar, el lado del cliente lee de una vez los descriptores del
/// dispositivo (GET_DESCRIPTOR de dispositivo, configuraciones y textos) y los manda junto a la
/// respuesta; el lado del técnico contesta esas lecturas en local sin cruzar la red.
/// <para>Formato: flags (1, bit 0 = turbo) | número de entradas (2) | por entrada: setup (8) |
/// estado (4) | longitud (2) | datos. Todo big-endian.</para>
/// </summary>
public static class UsbIpPrefetch
{
    /// <summary>One control read: its 8-byte setup packet, the URB status and the data returned.</summary>
    public sealed record Entry(byte[] Setup, int Status, byte[] Data);

    /// <summary>The whole list has to fit the 64 KiB the technician accepts.</summary>
    public const int MaxBytes = 65536;

    private const uint CmdSubmit = 1, RetSubmit = 3;
    private const uint UrbDirIn = 0x200;
    /// <summary>High seqnums, apart from the ones the technician's Windows uses afterwards.</summary>
    private const uint SeqBase = 0x7E000000;

    /// <summary>
    /// Encodes the entries; entries that would pass <see cref="MaxBytes"/> are left out.
    /// </summary>
    public static byte[] Encode(IEnumerable<Entry> entries, bool turbo)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(turbo ? (byte)1 : (byte)0);
        ms.Write(new byte[2]); // count, filled in below
        ushort count = 0;
        var rec = new byte[14];
        foreach (var e in entries)
        {
            if (ms.Length + rec.Length + e.Data.Length > MaxBytes) break;
            e.Setup.AsSpan(0, 8).CopyTo(rec);
            BinaryPrimitives.WriteInt32BigEndian(rec.AsSpan(8), e.Status);
            BinaryPrimitives.WriteUInt16BigEndian(rec.AsSpan(12), (ushort)e.Data.Length);
            ms.Write(rec);
            ms.Write(e.Data);
            count++;
        }
        var blob = ms.ToArray();
        BinaryPrimitives.WriteUInt16BigEndian(blob.AsSpan(1), count);
        return blob;
    }

    /// <summary>
    /// Decodes a list made by <see cref="Encode"/>, keyed for <see cref="Answer"/>. An empty blob is
    /// an empty list without turbo. <paramref name="turbo"/> is set to the list's turbo flag; a cut or
    /// malformed list throws InvalidDataException.
    /// </summary>
    public static Dictionary<ulong, Entry> Decode(ReadOnlySpan<byte> blob, ref bool turbo)
    {
        var map = new Dictionary<ulong, Entry>();
        if (blob.Length == 0) { turbo = false; return map; }
        if (blob.Length < 3) throw new InvalidDataException("lista adelantada incompleta");
        turbo = (blob[0] & 1) != 0;
        int count = BinaryPrimitives.ReadUInt16BigEndian(blob[1..]);
        var p = 3;
        for (int i = 0; i < count; i++)
        {
            if (blob.Length - p < 14) throw new InvalidDataException("lista adelantada incompleta");
            var setup = blob.Slice(p, 8).ToArray();
            var status = BinaryPrimitives.ReadInt32BigEndian(blob[(p + 8)..]);
            int len = BinaryPrimitives.ReadUInt16BigEndian(blob[(p + 12)..]);
            p += 14;
            if (blob.Length - p < len) throw new InvalidDataException("lista adelantada incompleta");
            map[Key(setup)] = new Entry(setup, status, blob.Slice(p, len).ToArray());
            p += len;
        }
        return map;
    }

    /// <summary>
    /// The RET_SUBMIT for a CMD_SUBMIT header (48 bytes) that the cache can answer, or null to
    /// forward it. Only control IN reads on endpoint 0 are answered: a cached failure with its
    /// status, a cached read when it covers the requested length (or the descriptor came whole).
    /// </summary>
    public static byte[]? Answer(ReadOnlySpan<byte> head, IReadOnlyDictionary<ulong, Entry> cache)
    {
        if (BinaryPrimitives.ReadUInt32BigEndian(head[12..]) != 1 ||
            BinaryPrimitives.ReadUInt32BigEndian(head[16..]) != 0) return null;
        var setup = head.Slice(40, 8);
        if (!cache.TryGetValue(Key(setup), out var e)) return null;
        int want = Math.Min(BinaryPrimitives.ReadUInt16LittleEndian(setup[6..]),
            Math.Max(0, BinaryPrimitives.ReadInt32BigEndian(head[24..])));
        int fetched = BinaryPrimitives.ReadUInt16LittleEndian(e.Setup.AsSpan(6));
        byte[] data;
        if (e.Status != 0) data = [];
        else if (want <= fetched || e.Data.Length < fetched) data = e.Data.AsSpan(0, Math.Min(want, e.Data.Length)).ToArray();
        else return null;

        var frame = new byte[48 + data.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame, RetSubmit);
        head.Slice(4, 4).CopyTo(frame.AsSpan(4)); // seqnum
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(20), e.Status);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(24), data.Length);
        // -1 packets: not isochronous.
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(32), 0xFFFFFFFF);
        data.CopyTo(frame.AsSpan(48));
        return frame;
    }

    /// <summary>
    /// Reads the descriptors of the device just imported on <paramref name="local"/> (the usbip
    /// service, now in URB phase; <paramref name="udev"/> is its 312-byte record) and returns them
    /// encoded. Reads: the device descriptor, each configuration (header, then whole), the language
    /// list and the manufacturer, product and serial texts.
    /// </summary>
    public static async Task<byte[]> FetchAsync(Stream local, byte[] udev, CancellationToken ct, bool turbo)
    {
        const int at = UsbIpProto.PathSize + UsbIpProto.BusIdSize;
        uint devId = (BinaryPrimitives.ReadUInt32BigEndian(udev.AsSpan(at)) << 16) |
                     (BinaryPrimitives.ReadUInt32BigEndian(udev.AsSpan(at + 4)) & 0xFFFF);
        int configs = udev[UsbIpProto.UdevSize - 2];
        var entries = new List<Entry>();
        uint seq = SeqBase;

        async Task<Entry> Get(byte type, byte index, ushort langId, ushort length)
        {
            var e = await GetDescriptorAsync(local, devId, seq++, type, index, langId, length, ct).ConfigureAwait(false);
            entries.Add(e);
            return e;
        }

        var dev = await Get(1, 0, 0, 18).ConfigureAwait(false);
        for (byte i = 0; i < configs; i++)
        {
            var head = await Get(2, i, 0, 9).ConfigureAwait(false);
            if (head.Status != 0 || head.Data.Length < 4) continue;
            var total = BinaryPrimitives.ReadUInt16LittleEndian(head.Data.AsSpan(2));
            if (total <= 9) continue;
            entries.Remove(head); // same key: the whole descriptor answers the short read too
            await Get(2, i, 0, total).ConfigureAwait(false);
        }
        if (dev.Status == 0 && dev.Data.Length >= 17 && (dev.Data[14] | dev.Data[15] | dev.Data[16]) != 0)
        {
            var langs = await Get(3, 0, 0, 255).ConfigureAwait(false);
            if (langs.Status == 0 && langs.Data.Length >= 4)
            {
                var lang = BinaryPrimitives.ReadUInt16LittleEndian(langs.Data.AsSpan(2));
                foreach (var index in dev.Data.AsSpan(14, 3).ToArray().Where(x => x != 0).Distinct())
                    await Get(3, index, lang, 255).ConfigureAwait(false);
            }
        }
        return Encode(entries, turbo);
    }

    /// <summary>One GET_DESCRIPTOR on endpoint 0 and its RET_SUBMIT.</summary>
    private static async Task<Entry> GetDescriptorAsync(Stream s, uint devId, uint seq, byte type, byte index,
        ushort langId, ushort length, CancellationToken ct)
    {
        var cmd = new byte[48];
        BinaryPrimitives.WriteUInt32BigEndian(cmd, CmdSubmit);
        BinaryPrimitives.WriteUInt32BigEndian(cmd.AsSpan(4), seq);
        BinaryPrimitives.WriteUInt32BigEndian(cmd.AsSpan(8), devId);
        BinaryPrimitives.WriteUInt32BigEndian(cmd.AsSpan(12), 1); // IN
        BinaryPrimitives.WriteUInt32BigEndian(cmd.AsSpan(20), UrbDirIn);
        BinaryPrimitives.WriteInt32BigEndian(cmd.AsSpan(24), length);
        var setup = new byte[] { 0x80, 0x06, index, type, (byte)langId, (byte)(langId >> 8), (byte)length, (byte)(length >> 8) };
        setup.CopyTo(cmd, 40);
        await s.WriteAsync(cmd, ct).ConfigureAwait(false);
        await s.FlushAsync(ct).ConfigureAwait(false);

        var ret = new byte[48];
        await s.ReadExactlyAsync(ret, ct).ConfigureAwait(false);
        if (BinaryPrimitives.ReadUInt32BigEndian(ret) != RetSubmit || BinaryPrimitives.ReadUInt32BigEndian(ret.AsSpan(4)) != seq)
            throw new InvalidDataException("respuesta USB/IP inesperada");
        var status = BinaryPrimitives.ReadInt32BigEndian(ret.AsSpan(20));
        var actual = BinaryPrimitives.ReadInt32BigEndian(ret.AsSpan(24));
        if (actual < 0 || actual > length) throw new InvalidDataException("longitud USB/IP no válida");
        var data = new byte[actual];
        await s.ReadExactlyAsync(data, ct).ConfigureAwait(false);
        return new Entry(setup, status, status == 0 ? data : []);
    }

    /// <summary>Cache key: the setup packet without wLength (request type, request, wValue, wIndex).</summary>
    private static ulong Key(ReadOnlySpan<byte> setup) => BinaryPrimitives.ReadUInt64LittleEndian(setup) & 0x0000_FFFF_FFFF_FFFFUL;
}
