/*
 * Validates screen frames against the geometry set by Configure and decodes each rectangle into a
 * reused four-bytes-per-pixel buffer. Each decoded rectangle is blitted to the sink, and the sink
 * is presented once after all of them. Configure must run before Apply, or Apply throws. Any
 * rejected input surfaces as InvalidDataException, codec failures included.
 */
using System;
using System.IO;

namespace TorvaLin.Shared.Screen;

/// <summary>
/// Valida cada trama y pinta sus rectángulos en el destino.
/// </summary>
public sealed class ScreenDecoder
{
    public const int MaxCanvasPixels = 16777216;

    private IImageCodec codec;
    /// <summary>
    /// Only grows and is shared across rectangles and frames; dst is sliced to exactly need bytes,
    /// so leftover bytes are ignored.
    /// </summary>
    private byte[] _scratch;
    private int _width;
    private int _height;

    public ScreenDecoder(IImageCodec codec)
    {
        this.codec = codec;
        _scratch = Array.Empty<byte>();
    }

    public int Width => _width;
    public int Height => _height;

    public void Configure(int width, int height)
    {
        // The long product keeps a huge width times height from overflowing int before the limit
        // check.
        if (width <= 0 || height <= 0 || (long)width * height > MaxCanvasPixels)
            throw new System.IO.InvalidDataException("tamaño de pantalla no válido");
        _width = width;
        _height = height;
    }

    public void Apply(ScreenFrame f, IFrameSink sink)
    {
        // Zero width means Configure has not succeeded yet.
        if (_width == 0)
            throw new InvalidDataException("fotograma sin geometría previa");

        foreach (var r in f.Rects)
        {
            var t = r.Rect;
            if (t.X < 0 || t.Y < 0 || t.W <= 0 || t.H <= 0 ||
                (long)t.X + t.W > _width || (long)t.Y + t.H > _height)
                throw new InvalidDataException("rectángulo fuera de la pantalla");

            // A 10x2 rectangle gives stride 40 and need 80. Bounding by the canvas keeps this
            // product within int.
            int stride = t.W * 4, need = stride * t.H;
            if (_scratch.Length < need)
                _scratch = new byte[need];
            var dst = _scratch.AsSpan(0, need);

            var data = r.Data.Span;
            switch (r.Encoding)
            {
                case ScreenEncoding.Solid:
                    // Solid carries exactly three colour bytes; alpha is forced to 255.
                    if (data.Length != 3) throw new InvalidDataException("color no válido");
                    for (int i = 0; i < need; i += 4)
                    {
                        dst[i] = data[0]; dst[i + 1] = data[1];
                        dst[i + 2] = data[2]; dst[i + 3] = 255;
                    }
                    break;
                case ScreenEncoding.ZRgb:
                    ZRgb.Decode(data, dst, t.W, t.H, stride);
                    break;
                case ScreenEncoding.Jpeg:
                    try { codec.DecodeJpeg(data, dst, t.W, t.H, stride); }
                    catch (Exception ex) when (ex is not InvalidDataException)
                    { throw new InvalidDataException("imagen no válida", ex); }
                    break;
                default:
                    throw new InvalidDataException("codificación de pantalla desconocida");
            }

            sink.Blit(t, dst, stride);
        }
        // Runs once per frame, even when Rects is empty.
        sink.Present();
    }
}
