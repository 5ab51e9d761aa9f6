using System.Runtime.InteropServices;
using System.Numerics;
using TorvaLin.Shared.Screen;

namespace TorvaLin.Agent.Customer.Screen;

/// <summary>
/// Las regiones que cambiaron entre dos fotogramas BGRA32: tiras de <see cref="BandRows"/> filas, cada una
/// con la caja horizontal de sus cambios, y la copia de regiones de un fotograma a otro.
/// </summary>
internal static class FrameDiff
{
    /// <summary>
    /// El alto de las tiras.
    /// </summary>
    public const int BandRows = 32;

    /// <summary>
    /// Llena <paramref name="into"/> con una caja por cada tira que cambió: de la primera a la última
    /// columna distinta en cualquiera de sus filas, con el alto entero de la tira.
    /// </summary>
    public static void Bands(byte[] before, byte[] after, int width, int height, int stride,
        List<PxRect> into)
    {
        into.Clear();
        int rowBytes = width * 4;
        for (int y0 = 0; y0 < height; y0 += BandRows)
        {
            int y1 = Math.Min(height, y0 + BandRows);
            int x0 = int.MaxValue, x1 = -1;        // la caja del cambio en esta banda
            for (int y = y0; y < y1; y++)
            {
                var a = before.AsSpan(y * stride, rowBytes);
                var b = after.AsSpan(y * stride, rowBytes);
                // The first differing byte, divided by 4, gives the column; a change in alpha
                // alone also counts.
                int p = a.CommonPrefixLength(b);
                if (p == rowBytes)
                    continue;
                // The box covers every changed row of the band, so unchanged pixels between them
                // are included.
                x0 = Math.Min(x0, p / 4);
                x1 = Math.Max(x1, LastDifference(a, b) / 4);
            }
            if (x1 >= 0)
                into.Add(new PxRect(x0, y0, x1 - x0 + 1, y1 - y0));
        }
    }

    /// <summary>
    /// El índice del último byte en que difieren las dos filas. De atrás hacia delante, saltando
    /// segmentos iguales de 256 bytes.
    /// </summary>
    private static int LastDifference(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        int end = a.Length;
        // Stops at 256 so the final byte loop covers the rest; an equal prefix shorter than 256 is
        // scanned directly.
        while (end > 256 && a.Slice(end - 256, 256).SequenceEqual(b.Slice(end - 256, 256)))
            end -= 256;
        for (int i = end - 1; i >= 0; i--)
            if (a[i] != b[i])
                return i;
        return 0;     // no se alcanza si las filas difieren.
    }

    /// <summary>
    /// Copia el rectángulo (recortado al fotograma) de <paramref name="src"/> a <paramref name="dst"/>;
    /// con <paramref name="opaque"/> los píxeles copiados se marcan opacos.
    /// </summary>
    public static void Copy(byte[] src, byte[] dst, int width, int height, int stride, PxRect r, bool opaque)
    {
        int x0 = Math.Max(0, r.X), y0 = Math.Max(0, r.Y);
        int x1 = Math.Min(width, r.X + r.W), y1 = Math.Min(height, r.Y + r.H);
        if (x0 >= x1 || y0 >= y1) return;
        int rowLen = (x1 - x0) * 4, left = x0 * 4;
        for (int y = y0; y < y1; y++)
        {
            // Source and destination share the stride and layout, so one offset serves both.
            int off = y * stride + left;
            var into = dst.AsSpan(off, rowLen);
            src.AsSpan(off, rowLen).CopyTo(into);
            if (opaque)
                Opaque(MemoryMarshal.Cast<byte, uint>(into));
        }
    }

    /// <summary>
    /// Pone el alfa a 0xFF en todos los píxeles.
    /// </summary>
    private static void Opaque(Span<uint> px)
    {
        int i = 0;
        // Con SIMD por vectores; el resto, y todo sin SIMD, píxel a píxel.
        if (Vector.IsHardwareAccelerated && px.Length >= Vector<uint>.Count)
        {
            var opaque = new Vector<uint>(0xFF000000);
            for (; i <= px.Length - Vector<uint>.Count; i += Vector<uint>.Count)
                (new Vector<uint>(px[i..]) | opaque).CopyTo(px[i..]);
        }
        for (; i < px.Length; i++)
            px[i] |= 0xFF000000u;
    }
}
