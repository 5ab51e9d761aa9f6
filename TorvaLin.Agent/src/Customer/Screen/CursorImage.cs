using System.Runtime.InteropServices;
using TorvaLin.Shared.Screen;

namespace TorvaLin.Agent.Customer.Screen;

/// <summary>
/// La imagen del cursor para pintarla sobre un fotograma. Se construye con DOS pintadas del cursor,
/// sobre negro y sobre blanco: <c>color = onBlack</c> (premultiplicado), <c>alfa = 255 - (onWhite -
/// onBlack)</c> promediado sobre los tres canales. Los píxeles que salen más oscuros sobre blanco que
/// sobre negro se pintan invirtiendo el fondo.
/// </summary>
internal sealed class CursorImage
{
    private readonly uint[] _color;     // color premultiplicado por el alfa
    private readonly byte[] _alpha;
    private readonly bool[] _invert;
    public int Width { get; }
    public int Height { get; }

    private CursorImage(int w, int h)
    {
        Width = w;
        Height = h;
        _color = new uint[w * h];
        _alpha = new byte[w * h];
        _invert = new bool[w * h];
    }

    /// <summary>
    /// Construye la imagen a partir de <paramref name="onBlack"/> y <paramref name="onWhite"/>,
    /// dos pintadas BGRA del mismo tamaño.
    /// </summary>
    public static CursorImage FromRenders(ReadOnlySpan<byte> onBlack, ReadOnlySpan<byte> onWhite, int width, int height)
    {
        var image = new CursorImage(width, height);
        for (int i = 0; i < width * height; i++)
        {
            // With BGRA byte order, r holds blue and b holds red; the names do not matter because
            // the channels go back in the same order.
            int r = onBlack[i * 4], g = onBlack[i * 4 + 1], b = onBlack[i * 4 + 2];
            int r2 = onWhite[i * 4], g2 = onWhite[i * 4 + 1], b2 = onWhite[i * 4 + 2];
            // A fully opaque pixel renders the same on both backgrounds (0); a fully transparent
            // one differs by 255.
            int covered = ((r2 - r) + (g2 - g) + (b2 - b)) / 3;   // 0 opaco, 255 transparente
            // The margin of 64 keeps small render differences from turning a pixel into an
            // inverting one.
            if (covered < -64)
            {
                image._invert[i] = true;    // más oscuro sobre blanco: invierte el fondo
                continue;
            }
            // A difference above 255 cannot happen with bytes, and a slightly negative one means
            // opaque.
            int alpha = 255 - Math.Clamp(covered, 0, 255);
            image._alpha[i] = (byte)alpha;
            // On black the render is already colour times alpha, so it is stored premultiplied.
            image._color[i] = (uint)(r | g << 8 | b << 16);
        }
        return image;
    }

    /// <summary>
    /// Pinta el cursor sobre un fotograma BGRA32 con su esquina en (<paramref name="x"/>, <paramref name="y"/>),
    /// recortado al fotograma.
    /// </summary>
    public void Blend(byte[] frame, int width, int height, int stride, int x, int y)
    {
        for (int j = Math.Max(0, -y); j < Height && y + j < height; j++)
        {
            var row = MemoryMarshal.Cast<byte, uint>(frame.AsSpan((y + j) * stride, width * 4));
            for (int i = Math.Max(0, -x); i < Width && x + i < width; i++)
            {
                int p = j * Width + i;
                ref uint dst = ref row[x + i];
                if (_invert[p])
                    dst = dst ^ 0xFFFFFF | 0xFF000000;           // inverso (como el XOR)
                else if (_alpha[p] != 0)
                {
                    uint px = _color[p];
                    if (_alpha[p] == 255)
                        dst = px | 0xFF000000;                   // opaco: cubre el fondo
                    else
                    {
                        int na = 255 - _alpha[p];
                        // Premultiplied over: cursor plus background times (255 - alpha)/255, with
                        // +127 to round. Example: alpha 128 over 200 gives px plus 100.
                        uint r = (px & 0xFF) + (uint)((dst & 0xFF) * na + 127) / 255;
                        uint g = (px >> 8 & 0xFF) + (uint)((dst >> 8 & 0xFF) * na + 127) / 255;
                        uint b = (px >> 16 & 0xFF) + (uint)((dst >> 16 & 0xFF) * na + 127) / 255;
                        // Min guards against renders whose colour exceeds their alpha, which would
                        // pass 255 when added.
                        dst = Math.Min(255u, r) | Math.Min(255u, g) << 8 | Math.Min(255u, b) << 16 | 0xFF000000;
                    }
                }
            }
        }
    }
}
