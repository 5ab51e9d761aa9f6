using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace TorvaLin.Shared.Screen;

/// <summary>
/// El marco comprimido sin pérdida: el escritorio es mucho plano y mucho repetido, y Deflate
/// lo deja en una fracción. <see cref="Decode"/> usa memorias alquiladas y rechaza datos
/// dañados o de otro tamaño.
/// </summary>
public static class ZRgb
{
    /// <summary>
    /// De BGRA (cuatro octetos el píxel) a tres octetos por píxel, filtrado por fila y después Deflate.
    /// Cada píxel se dice por lo que difiere del de su izquierda, y en un escritorio eso da
    /// muchos ceros que Deflate comprime bien. El alfa no se guarda.
    /// </summary>
    public static byte[] Encode(ReadOnlySpan<byte> bgra, int w, int h, int stride)
    {
        // The last row need only hold w*4 bytes, not a full stride; the long cast keeps
        // (h-1)*stride from overflowing int.
        if (w <= 0 || h <= 0 || stride < w * 4 || bgra.Length < (long)(h - 1) * stride + w * 4)
            throw new ArgumentException("imagen no válida");

        int row = w * 3;
        // Rent may return a larger array, so only the first row*h bytes are ever written or
        // compressed.
        byte[] plain = ArrayPool<byte>.Shared.Rent(row * h);
        try
        {
            int o = 0;
            for (int y = 0; y < h; y++)
            {
                var src = bgra.Slice(y * stride, w * 4);
                byte l0 = 0, l1 = 0, l2 = 0;         // el de la izquierda del primero es negro
                for (int i = 0; i < src.Length; i += 4)
                {
                    byte b = src[i], g = src[i + 1], r = src[i + 2];
                    // Byte subtraction wraps, so a difference of -1 is stored as 255 and Decode's
                    // wrapping add undoes it exactly.
                    plain[o] = (byte)(b - l0);
                    plain[o + 1] = (byte)(g - l1);
                    plain[o + 2] = (byte)(r - l2);
                    o += 3;
                    l0 = b; l1 = g; l2 = r;
                }
            }
            using var ms = new MemoryStream(Math.Max(64, row * h / 8));
            // The Deflate stream must be disposed before ToArray so its final block is flushed;
            // leaveOpen keeps ms usable.
            using (var z = new DeflateStream(ms, CompressionLevel.Fastest, leaveOpen: true))
                z.Write(plain, 0, row * h);
            return ms.ToArray();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(plain);
        }
    }

    /// <summary>
    /// De la carga a BGRA, cuatro octetos por píxel; el alfa vuelve a 255 para que el
    /// marco no quede transparente.
    /// </summary>
    public static void Decode(ReadOnlySpan<byte> data, Span<byte> bgra, int w, int h, int stride)
    {
        if (w <= 0 || h <= 0 || stride < w * 4 || bgra.Length < (long)(h - 1) * stride + w * 4)
            throw new ArgumentException("imagen no válida");

        int row = w * 3;
        // Max(1, …) avoids renting zero bytes for empty input, which then fails as short data.
        byte[] packed = ArrayPool<byte>.Shared.Rent(Math.Max(1, data.Length));
        byte[] plain = ArrayPool<byte>.Shared.Rent(row * h);
        try
        {
            data.CopyTo(packed);
            int n = 0;
            bool extra;
            try
            {
                using var z = new DeflateStream(new MemoryStream(packed, 0, data.Length, writable: false),
                    CompressionMode.Decompress);
                while (n < row * h)
                {
                    int r = z.Read(plain, n, row * h - n);
                    if (r == 0) break;
                    n += r;
                }
                // One more readable byte after a full frame means the payload is larger than w×h,
                // and it is rejected like a short one.
                extra = n == row * h && z.ReadByte() >= 0;
            }
            catch (Exception ex) when (ex is not InvalidDataException)
            {
                throw new InvalidDataException("datos de pantalla dañados", ex);
            }
            if (n != row * h || extra) throw new InvalidDataException("datos de pantalla de otro tamaño");

            int o = 0;
            for (int y = 0; y < h; y++)
            {
                var dst = bgra.Slice(y * stride, w * 4);
                byte b = 0, g = 0, r = 0;            // la suma empieza en negro, como el filtrado
                for (int i = 0; i < dst.Length; i += 4)
                {
                    // Running sum rebuilds each channel: with diffs 10, 5, 251 a channel goes 10,
                    // 15, 10.
                    b += plain[o]; g += plain[o + 1]; r += plain[o + 2];
                    o += 3;
                    dst[i] = b; dst[i + 1] = g; dst[i + 2] = r; dst[i + 3] = 0xFF;
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(packed);
            ArrayPool<byte>.Shared.Return(plain);
        }
    }
}
