using System.Buffers.Binary;

namespace TorvaLin.Shared.Screen;

/// <summary>
/// The viewer applied a frame (129): its Seq and CapMs echoed, plus how long applying it took.
/// Layout, BE: [0..3] Seq, [4..7] CapMs, [8..9] DecodeMs.
/// </summary>
public readonly record struct ScreenAck(uint Seq, uint CapMs, ushort DecodeMs)
{
    public const int Size = 10;

    public byte[] ToBytes()
    {
        var b = new byte[Size];
        BinaryPrimitives.WriteUInt32BigEndian(b, Seq);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(4), CapMs);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(8), DecodeMs);
        return b;
    }
}

/// <summary>
/// The geometry the customer sends (1): the captured size, the size frames are encoded at,
/// what the customer can do (Flags) and which monitor of how many is shown.
/// Layout, BE: [0..1] SrcW, [2..3] SrcH, [4..5] EncW, [6..7] EncH, [8] Flags, [9] Monitor, [10] Monitors.
/// </summary>
public readonly record struct ScreenHello(ushort SrcW, ushort SrcH, ushort EncW, ushort EncH, byte Flags, byte Monitor, byte Monitors)
{
    public const int Size = 11;

    public static bool TryParse(ReadOnlySpan<byte> p, out ScreenHello h)
    {
        h = default;
        if (p.Length < Size) return false;
        h = new ScreenHello(BinaryPrimitives.ReadUInt16BigEndian(p), BinaryPrimitives.ReadUInt16BigEndian(p[2..]),
            BinaryPrimitives.ReadUInt16BigEndian(p[4..]), BinaryPrimitives.ReadUInt16BigEndian(p[6..]), p[8], p[9], p[10]);
        return true;
    }
}

/// <summary>
/// What the viewer wants to see (131): a monitor (255 all), the largest size to encode at, and
/// whether the picture is paused. Layout, BE: [0] Monitor, [1..2] MaxW, [3..4] MaxH, [5] Paused.
/// </summary>
public readonly record struct ScreenSet(byte Monitor, ushort MaxW, ushort MaxH, bool Paused)
{
    public const int Size = 6;

    public byte[] ToBytes()
    {
        var b = new byte[Size];
        b[0] = Monitor;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(1), MaxW);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(3), MaxH);
        b[5] = Paused ? (byte)1 : (byte)0;
        return b;
    }
}
