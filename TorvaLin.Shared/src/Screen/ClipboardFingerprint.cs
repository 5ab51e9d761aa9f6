using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TorvaLin.Shared.Screen;

/// <summary>Fingerprint of clipboard content (by content and format, not per copy). The prefix
/// separates the formats: the same bytes in another format still give a different fingerprint.</summary>
internal static class ClipFingerprint
{
    public static char Prefix(ClipboardKind kind) => kind switch
    {
        ClipboardKind.Text => 'T',
        ClipboardKind.Image => 'I',
        ClipboardKind.Files => 'F',
        _ => '-'
    };

    /// <summary>Text: CRLF is normalized to LF, so both line-ending styles give the same fingerprint.</summary>
    public static string OfText(string text)
        => "T" + System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.Replace("\r\n", "\n", System.StringComparison.Ordinal))));

    /// <summary>
    /// Hashes the exact bytes, so two encodings of the same picture give different fingerprints.
    /// </summary>
    public static string OfImage(ReadOnlySpan<byte> png) => "I" + System.Convert.ToHexString(SHA256.HashData(png));

    /// <summary>File set: paths upper-cased (Windows paths ignore case, so a case change alone
    /// gives no different fingerprint).</summary>
    public static string OfFiles(IReadOnlyList<string> paths)
        => "F" + System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", paths.Select(p => p.ToUpperInvariant())))));
}

/// <summary>
/// Reads a PNG's dimensions and its real length (through IEND) by walking its chunks; bytes after
/// IEND are not counted.
/// </summary>
public static class PngInfo
{
    public static bool TryRead(ReadOnlySpan<byte> data, out int length, out int width, out int height)
    {
        width = height = length = 0;
        // At least signature (8), IHDR chunk (25) and an IEND chunk (12) must fit, 45 bytes.
        if (data.Length < 8 + 25 + 12 || !data[..8].SequenceEqual(Signature)) return false;
        // IHDR must be the first chunk, with a data length of exactly 13.
        if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data[8..]) != 13 || !data.Slice(12, 4).SequenceEqual("IHDR"u8)) return false;
        var w = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data[16..]);
        var h = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data[20..]);
        // Both dimensions must be nonzero and fit an int.
        if (w == 0 || h == 0 || w > int.MaxValue || h > int.MaxValue) return false;
        var pos = 8;
        while (true)
        {
            if (data.Length - pos < 12) return false;
            var chunk = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data[pos..]);
            // Each chunk needs 12 bytes of length, type and CRC plus its data within the buffer;
            // otherwise the PNG is rejected.
            if (chunk > (uint)(data.Length - pos - 12)) return false;
            var last = data.Slice(pos + 4, 4).SequenceEqual("IEND"u8);
            // Cannot overflow: the check above keeps pos + 12 + chunk within data.Length.
            pos += 12 + (int)chunk;
            if (last) break;
        }
        // Length ends right after IEND's CRC.
        length = pos;
        width = (int)w;
        height = (int)h;
        return true;
    }

    private static ReadOnlySpan<byte> Signature => [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10];
}
