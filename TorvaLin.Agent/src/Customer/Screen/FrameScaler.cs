using System.Runtime.InteropServices;
using TorvaLin.Shared.Screen;

namespace TorvaLin.Agent.Customer.Screen;

/// <summary>
/// Reducción por ÁREA (box) de framebuffers BGRA32: cada píxel destino es la media de los píxeles
/// fuente que solapa, ponderada por el área solapada. Los pesos se precalculan por eje en Q8
/// ({_xStart, _yStart, _xWeights, _yWeights}) y suman 256 por destino; el remanente del redondeo
/// se asigna a la fuente de mayor solapamiento.
/// <para>
/// Cada fila fuente se reduce primero en horizontal a un intermedio (cada canal en un carril de 16 bits)
/// que se guarda en un anillo de filas y se reutiliza para las filas destino siguientes dentro de la misma
/// llamada; después se combinan en vertical y se empaquetan de nuevo a BGRA32 opaco.
/// </para>
/// </summary>
internal sealed class FrameScaler
{
    /// <summary>
    /// For each destination, the first source of its window of taps sources along that axis, and
    /// the Q8 weights of that window.
    /// </summary>
    private readonly int[] _xStart, _yStart;
    private readonly ushort[] _xWeights, _yWeights;       // pesos Q8, `taps` por destino
    private readonly int _xTaps, _yTaps;
    private readonly ulong[][] _rows;                     // anillo de filas ya reducidas en horizontal
    private readonly int[] _rowTag;                       // la fila fuente que cada una alberga
    // Un píxel en tres carriles de 16 bits (B, G, R); Half es el 0,5 de redondeo en Q8 por carril.
    private const ulong Lanes = 0x000000FF_00FF00FF, Half = 0x00000080_00800080;

    public int SrcW { get; }
    public int SrcH { get; }
    public int DstW { get; }
    public int DstH { get; }

    // Columnas destino que cubre el anillo en la última llamada.
    private int _rowX0 = -1, _rowX1 = -1;

    public FrameScaler(int srcW, int srcH, int dstW, int dstH)
    {
        if (srcW <= 0 || srcH <= 0 || dstW <= 0 || dstH <= 0 || dstW > srcW || dstH > srcH)
            throw new ArgumentException("tamaños no válidos para reducir");

        SrcW = srcW; SrcH = srcH; DstW = dstW; DstH = dstH;
        (_xStart, _xWeights, _xTaps) = Axis(srcW, dstW);
        (_yStart, _yWeights, _yTaps) = Axis(srcH, dstH);
        // One more slot than taps, so a destination row can fill its sources without evicting a
        // row it still needs.
        _rows = new ulong[_yTaps + 1][];
        _rowTag = new int[_yTaps + 1];
        for (int r = 0; r < _rows.Length; r++) { _rows[r] = new ulong[dstW]; _rowTag[r] = -1; }
    }

    private static (int[] start, ushort[] weights, int taps) Axis(int src, int dst)
    {
        double per = (double)src / dst;
        // Taps covers the widest overlap: with src 10 and dst 3, per is 3.33 and a destination can
        // touch 5 sources (3.33 rounded up, plus one).
        int taps = Math.Min(src, (int)Math.Ceiling(per) + 1);
        var start = new int[dst];
        var weights = new ushort[dst * taps];           // cero fuera del soporte
        var area = new double[taps + 2];
        for (int d = 0; d < dst; d++)
        {
            double start_in = d * per;
            double end = Math.Min((double)src, (d + 1) * per);
            // Floating point can put start_in at src exactly; clamping keeps first a valid index.
            int first = Math.Min(src - 1, (int)Math.Floor(start_in)); // el límite superior cae al último píxel
            int last = Math.Min(src - 1, Math.Max(first, (int)Math.Ceiling(end) - 1));
            var count = Math.Min(taps, last - first + 1);
            double sum = 0;
            for (int k = 0; k < count; k++)
            {
                area[k] = Math.Max(0, Math.Min(end, first + k + 1) - Math.Max(start_in, (double)(first + k)));
                sum += area[k];
            }
            // If rounding leaves no overlapping area, the first source takes the full weight so
            // the weights still sum to 256.
            if (sum <= 0) { area[0] = sum = 1; count = 1; }   // sin solapamiento por la coma flotante
            // The window is shifted left at the right edge so sx + taps - 1 never goes past the
            // source.
            var s = Math.Min(first, src - taps); // ventana de `taps` píxeles, dentro de la fuente
            var off = first - s;                 // posición de la primera fuente dentro de la ventana
            int total = 0, dominant = 0;
            start[d] = s;
            for (int k = 0; k < count; k++)
            {
                // Rounding can leave the sum at 255 or 257; the difference goes to the dominant
                // source below. Example: areas 1/3 each give 85+85+85 = 255, and one gets 86.
                int w = (int)Math.Round(area[k] * 256 / sum);
                weights[d * taps + off + k] = (ushort)w;
                total += w;
                if (area[k] > area[dominant]) dominant = k;
            }
            // Exactly 256 per destination keeps a flat colour unchanged: 200 times 256, shifted
            // right by 8, is 200.
            weights[d * taps + off + dominant] += (ushort)(256 - total);
        }
        return (start, weights, taps);
    }

    public PxRect DstRegionFor(PxRect src)
    {
        // Destinos cuyo soporte puede tocar el rectángulo fuente, con un píxel de margen.
        double fx = (double)SrcW / DstW, fy = (double)SrcH / DstH;
        // The extra pixel on each side covers destinations whose weight window reaches beyond the
        // exact proportional edge.
        int x0 = Math.Clamp((int)Math.Floor(src.X / fx) - 1, 0, DstW - 1);
        int x1 = Math.Clamp((int)Math.Ceiling((double)(src.X + src.W) / fx), 0, DstW - 1);
        int y0 = Math.Clamp((int)Math.Floor(src.Y / fy) - 1, 0, DstH - 1);
        int y1 = Math.Clamp((int)Math.Ceiling((double)(src.Y + src.H) / fy), 0, DstH - 1);
        return new PxRect(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
    }

    public void Scale(byte[] src, int srcStride, byte[] dst, int dstStride)
        => Scale(src, srcStride, dst, dstStride, new PxRect(0, 0, DstW, DstH));

    /// <summary>
    /// Reduce solo la región indicada del destino (recortada al fotograma); el resto del destino no se toca.
    /// </summary>
    public void Scale(byte[] src, int srcStride, byte[] dst, int dstStride, PxRect region)
    {
        int x0 = Math.Max(0, region.X), y0 = Math.Max(0, region.Y);
        int x1 = Math.Min(DstW, region.X + region.W), y1 = Math.Min(DstH, region.Y + region.H);
        if (x0 >= x1 || y0 >= y1) return;
        // Checks the last row only up to the frame width, so the final row may end without its
        // stride padding.
        if (srcStride < SrcW * 4 || src.Length < (SrcH - 1) * (long)srcStride + SrcW * 4 ||
            dstStride < DstW * 4 || dst.Length < (DstH - 1) * (long)dstStride + DstW * 4)
            throw new ArgumentException("búfer más pequeño que el fotograma");
        // Ring rows were reduced only over the columns of the previous region, so they cannot be
        // reused for a different region.
        Array.Fill(_rowTag, -1);               // descarta el intermedio de la llamada anterior
        int taps = _yTaps;
        _rowX0 = x0;
        _rowX1 = x1;
        var rows = _rows;
        var rowTag = _rowTag;
        int ring = rows.Length;
        for (int y = y0; y < y1; y++)
        {
            int first = _yStart[y];
            // Solo las filas que llevan peso (los pesos son cero fuera del soporte).
            for (int t = 0; t < taps; t++)
                if (_yWeights[y * taps + t] != 0)
                {
                    int n = first + t;
                    // Source row n keeps slot n mod ring; the rows of one destination are
                    // consecutive and number at most taps, so they never collide.
                    int o = n % ring;
                    if (rowTag[o] != n)
                    {
                        // Reducción horizontal de la fila fuente al intermedio.
                        Horizontal(MemoryMarshal.Cast<byte, uint>(src.AsSpan(n * srcStride, SrcW * 4)), rows[o], x0, x1);
                        rowTag[o] = n;
                    }
                }
            // Reducción vertical sobre las filas del anillo.
            var line = MemoryMarshal.Cast<byte, uint>(dst.AsSpan(y * dstStride, DstW * 4));
            var coefs = _yWeights.AsSpan(y * taps, _yTaps);
            // The ring is read without looking at the weights: a slot that was not refreshed has
            // weight zero, and its product adds nothing.
            if (_yTaps == 2)
            {
                // Dos multiplicaciones y una suma.
                var row = rows[first % ring];
                var after = rows[(first + 1) % ring];
                ulong weight = coefs[0], rest = coefs[1];
                // Each lane holds at most 255 times 256 after the vertical pass, which stays
                // within the 16 bits of the lane.
                for (int x = x0; x < x1; x++) line[x] = Pack(row[x] * weight + after[x] * rest);
            }
            else if (_yTaps == 3)
            {
                var row = rows[first % ring];
                var middle = rows[(first + 1) % ring];
                var after = rows[(first + 2) % ring];
                ulong weight = coefs[0], rest = coefs[1], last = coefs[2];
                for (int x = x0; x < x1; x++)
                    line[x] = Pack(row[x] * weight + middle[x] * rest + after[x] * last);
            }
            else
                for (int x = x0; x < x1; x++)
                {
                    ulong acc = 0;
                    for (int t = 0; t < _yTaps; t++)
                        acc += rows[(first + t) % ring][x] * coefs[t];
                    line[x] = Pack(acc);
                }
        }
    }

    /// <summary>
    /// Reducción horizontal de una fila fuente: cada destino suma su ventana de fuentes con sus pesos Q8
    /// y se redondea a 8 bits por carril. Las ventanas de 2 y 3 fuentes tienen su propio bucle.
    /// </summary>
    private void Horizontal(ReadOnlySpan<uint> s, ulong[] into, int x0, int x1)
    {
        var start = _xStart;
        var weights = _xWeights;
        if (_xTaps == 2)
        {
            for (int x = x0; x < x1; x++)
            {
                int sx = start[x];
                int i = x * 2;
                // 255 times 256, plus Half, still fits in 16 bits, so lanes do not carry into each
                // other before the shift.
                into[x] = (Spread(s[sx]) * weights[i]
                    + Spread(s[sx + 1]) * weights[i + 1]
                    + Half) >> 8 & Lanes;
            }
            return;
        }
        if (_xTaps == 3)
        {
            for (int x = x0; x < x1; x++)
            {
                int sx = start[x];
                int i = x * 3;
                into[x] = (Spread(s[sx]) * weights[i]
                    + Spread(s[sx + 1]) * weights[i + 1]
                    + Spread(s[sx + 2]) * weights[i + 2]
                    + Half) >> 8 & Lanes;
            }
            return;
        }
        int taps = _xTaps;
        for (int x = x0; x < x1; x++)
        {
            int sx = start[x], i = x * taps;
            ulong acc = Half;
            for (int t = 0; t < taps; t++)
                acc += Spread(s[sx + t]) * weights[i + t];
            into[x] = acc >> 8 & Lanes;        // de Q8 a 8 bits por canal
        }
    }

    /// <summary>
    /// Extiende B, G y R de un píxel BGRA32 a carriles de 16 bits; el alfa se descarta.
    /// </summary>
    private static ulong Spread(uint p)
        => (ulong)(p & 0xFF) | (ulong)((p >> 8) & 0xFF) << 16 | (ulong)((p >> 16) & 0xFF) << 32;

    /// <summary>
    /// Redondea a 8 bits por canal una suma ponderada en Q8 y la devuelve como BGRA32 opaco.
    /// </summary>
    private static uint Pack(ulong acc)
    {
        // The intermediate lanes sit at bits 0, 16 and 32; Pack moves them to bytes 0, 1 and 2.
        ulong a = (acc + Half) >> 8 & Lanes;
        return (uint)(a & 0xFF) | (uint)((a >> 8) & 0xFF00) | (uint)((a >> 16) & 0xFF0000) | 0xFF000000u;
    }
}
