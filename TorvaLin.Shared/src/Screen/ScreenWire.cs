using System.Buffers.Binary;
using System.Text;

namespace TorvaLin.Shared.Screen;

/// <summary>How one rectangle of a <see cref="ScreenFrame"/> is encoded.</summary>
public static class ScreenEncoding
{
    /// <summary>Three colour bytes (B, G, R) fill the whole rectangle.</summary>
    public const byte Solid = 0;
    /// <summary>Lossless, see <see cref="Screen.ZRgb"/>.</summary>
    public const byte ZRgb = 1;
    public const byte Jpeg = 2;
}

/// <summary>Flags of a <see cref="ScreenFrame"/>.</summary>
public static class ScreenFlags
{
    public const byte Key = ScreenFrame.FlagKey;
    public const byte Refine = ScreenFrame.FlagRefine;
}

/// <summary>
/// The screen channel: each message is [0] type, [1..4] payload length (uint32 BE), payload.
/// The customer sends types below 128, the technician 128 and up; the transfer types
/// (8..16 and 138..147) belong to <see cref="TransferLink"/>.
/// </summary>
public static class ScreenWire
{
    public const int HeaderSize = 5;
    /// <summary>Largest payload: a whole screen frame (4 MiB).</summary>
    public const int MaxPayload = 4 * 1024 * 1024;

    private const byte ReqMouse = 132, ReqReleaseKeys = 135;

    public static bool IsTransfer(byte type) => type is >= 8 and <= 16 or >= 138 and <= 147;

    /// <summary>Mouse, key, text and release-all: the technician's input.</summary>
    public static bool IsInput(byte type) => type is >= ReqMouse and <= ReqReleaseKeys;

    public static async Task WriteAsync(Stream channel, byte type, byte[] payload, CancellationToken ct)
    {
        if (payload.Length > MaxPayload) throw new InvalidOperationException("mensaje de pantalla demasiado grande");
        // Header and payload go in one write so messages from two writers can never interleave.
        var buf = new byte[HeaderSize + payload.Length];
        buf[0] = type;
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(1), (uint)payload.Length);
        payload.CopyTo(buf, HeaderSize);
        await channel.WriteAsync(buf, ct).ConfigureAwait(false);
        await channel.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>The next message; null when the channel ends cleanly between two messages.</summary>
    public static async Task<(byte, byte[])?> ReadAsync(Stream channel, CancellationToken ct)
    {
        var header = new byte[HeaderSize];
        int got = await channel.ReadAtLeastAsync(header, HeaderSize, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        if (got == 0) return null;
        if (got < HeaderSize) throw new EndOfStreamException("mensaje de pantalla cortado");
        uint length = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(1));
        if (length > MaxPayload) throw new InvalidDataException("mensaje de pantalla demasiado grande");
        var payload = new byte[length];
        await channel.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        return (header[0], payload);
    }

    // Transfer enable (138): the mask of what the technician enabled, 1 clipboard, 2 files.
    public static byte[] EnableToBytes(byte mask) => [mask];

    public static bool TryParseEnable(ReadOnlySpan<byte> p, out byte mask)
    {
        mask = p.Length >= 1 ? p[0] : (byte)0;
        return p.Length >= 1;
    }

    // Files held on the technician's clipboard (147): how many, uint16 BE.
    public static byte[] ClipFilesToBytes(int count)
    {
        var b = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)Math.Clamp(count, 0, ushort.MaxValue));
        return b;
    }

    public static bool TryParseClipFiles(ReadOnlySpan<byte> p, out int count)
    {
        count = p.Length >= 2 ? BinaryPrimitives.ReadUInt16BigEndian(p) : 0;
        return p.Length >= 2;
    }

    // Maintenance request (148): 1 on, 0 off. Its state (17) is one byte, 0 meaning off.
    public static byte[] MaintenanceToBytes(bool on) => [on ? (byte)1 : (byte)0];

    public static bool TryParseMaintenanceState(ReadOnlySpan<byte> p, out byte state)
    {
        state = p.Length >= 1 ? p[0] : (byte)0;
        return p.Length >= 1;
    }

    // Action (137): the action code.
    public static byte[] ActionToBytes(byte action) => [action];

    // Text (134): UTF-8.
    public static byte[] TextToBytes(string text) => Encoding.UTF8.GetBytes(text);

    // Mouse (132): [0] Kind, [1] Button, [2..3] X, [4..5] Y, [6..7] Delta, BE.
    public static byte[] ToBytes(in MouseInput m)
    {
        var b = new byte[8];
        b[0] = m.Kind;
        b[1] = m.Button;
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(2), m.X);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(4), m.Y);
        BinaryPrimitives.WriteInt16BigEndian(b.AsSpan(6), m.Delta);
        return b;
    }

    // Key (133): [0] 1 down + 2 extended, [1..2] Vk, [3..4] Scan, BE.
    public static byte[] ToBytes(in KeyInput k)
    {
        var b = new byte[5];
        b[0] = (byte)((k.Down ? 1 : 0) | (k.Extended ? 2 : 0));
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(1), k.Vk);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(3), k.Scan);
        return b;
    }
}
