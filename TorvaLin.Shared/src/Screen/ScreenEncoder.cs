using System.Collections.Generic;
using System.Numerics;

namespace TorvaLin.Shared.Screen;

/// <summary>
/// Codificador por mosaicos: cada mosaico se compara exactamente con lo
/// que ya tiene el par y los cambiados se fusionan en rectángulos. Los
/// uniformes van como color, los planos en ZRgb y el resto en JPEG, que
/// se refina después con más calidad.
///
/// Un fotograma puede traer varios rectángulos; si no caben en el
/// presupuesto, el siguiente reanuda donde se cortó.
/// </summary>
public sealed class ScreenEncoder
{
    public const int RefineQuality = 92, RefineBelow = 85, RefineAfterMs = 1000;

    // Un mosaico que cambia a ritmo de vídeo se envía con calidad
    // reducida y no se refina mientras siga cambiando.
    public const int HotWindow = 6, HotChanges = 4, HotQuality = 50;
    public const int HotFreshMs = 3000, HotGapMs = 1000;

    /// <summary>
    /// Key layout: the low 24 bits hold the solid colour, bits 28 to 30 the tile class, plus hot,
    /// refine and recent flags. HeatMask keeps six bits, matching HotWindow.
    /// </summary>
    private const int Tile = 64, KeySolid = 0x10000000, KeyFlat = 0x20000000,
        KeyPhoto = 0x30000000, KeyClassMask = 0x70000000,
        KeyHot = 0x08000000, KeyRefine = 0x02000000, KeyRecent = 0x01000000,
        HeatMask = 0x3f;
    private const byte Lossless = 100;
    private readonly IImageCodec _codec;
    private readonly System.Func<long> _clock;
    private int _stamp; // versión del modelo enviado
    private int _refineRects, _cols, _rows;
    private long _resume;
    private uint _seq;
    public bool Pending { get; private set; } = true;

    public ScreenEncoder(IImageCodec codec, System.Func<long>? clock = null)
    {
        _codec = codec;
        _clock = clock ?? (() => System.Environment.TickCount64);
    }

    public bool AnimatedWaiting { get; private set; }
    public int LastEssentialBytes { get; private set; }

    // Lo que cree tener el par en su mapa de bits.
    private readonly RawFrame _sent = new RawFrame();
    private bool[] _valid = System.Array.Empty<bool>(); // el par tiene el mosaico
    private byte[] _quality = System.Array.Empty<byte>();
    private long[] _sentAt = System.Array.Empty<long>();
    private int[] _keys = System.Array.Empty<int>();
    private readonly List<(PxRect Rect, int Key)> _merged = new();

    // Último contenido visto y sus cambios: el calor guarda las
    // transiciones de los últimos fotogramas.
    private readonly RawFrame _seen = new RawFrame();
    private bool[] _seenValid = System.Array.Empty<bool>();
    private bool[] _dirty = System.Array.Empty<bool>();
    private byte[] _heat = System.Array.Empty<byte>();
    private long[] _hotSince = System.Array.Empty<long>();
    private int[] _sentStamp = System.Array.Empty<int>();
    private long _lastEncodeAt = long.MinValue;
    private const int PriorityLast = 4;

    public void Reset()
    {
        System.Array.Clear(_valid);
        System.Array.Clear(_seenValid);
        _resume = 0;
        Pending = true;
    }

    /// <summary>Codifica los cambios frente a lo que ya tiene el par.</summary>
    public ScreenFrame Encode(RawFrame cur, bool key, int quality, int byteBudget)
    {
        // The buffer length check allows a short last row: for height 2, width 10 and stride 48 it
        // needs 48 + 40 = 88 bytes.
        if (cur.Width <= 0 || cur.Height <= 0 || cur.Stride < cur.Width * 4 ||
            cur.Pixels.Length < (long)(cur.Height - 1) * cur.Stride + cur.Width * 4)
            throw new System.ArgumentException("fotograma no válido", nameof(cur));
        // A size change reallocates every per-tile array, so it must force a key frame; the peer's
        // bitmap no longer matches.
        if (cur.Width != _sent.Width || cur.Height != _sent.Height)
        {
            Resize(cur.Width, cur.Height);
            key = true;
        }
        if (key) Reset();
        quality = System.Math.Clamp(quality, 1, 100);
        long now = _clock();
        _stamp++;
        // After a pause longer than HotGapMs the heat history is stale, so animation detection
        // starts over.
        if (_lastEncodeAt != long.MinValue && now - _lastEncodeAt > HotGapMs)
            System.Array.Clear(_heat);
        _lastEncodeAt = now;
        for (int y = 0; y < _rows; y++)
            for (int x = 0; x < _cols; x++)
            {
                int i = y * _cols + x;
                var tile = TileRect(x, y);
                bool valid = _valid[i];
                bool differ = !valid || !TileDiffer.Same(_sent, cur, tile);
                // A transition counts only when the tile differs from the last seen but unsent
                // content. A tile that changed once and waits for budget does not look animated.
                bool transition = differ && valid &&
                    (!_seenValid[i] || !TileDiffer.Same(_seen, cur, tile));
                // Heat is a shift register of the last six frames; IsHot counts its set bits.
                _heat[i] = (byte)((_heat[i] << 1 |
                    (transition ? 1 : 0)) & HeatMask);
                _dirty[i] = differ;
                bool hot = valid && IsHot(i);
                if (!hot) _hotSince[i] = long.MinValue;
                else if (_hotSince[i] == long.MinValue) _hotSince[i] = now;
                if (!differ)
                {
                    // Un mosaico sin cambios pero de calidad pobre cabalga
                    // con los rectángulos de este fotograma y se remata.
                    bool piggyback = !hot && _quality[i] < RefineBelow &&
                        !(now - _sentAt[i] < RefineAfterMs);
                    // Unchanged tiles are marked as refinement so Merge can join them to
                    // neighbouring changed rectangles.
                    _keys[i] = piggyback ? KeyRefine | KeyPhoto : 0;
                    continue;
                }
                var c = TileDiffer.Classify(cur, tile, out int solid);
                int key2 = c == TileClass.Solid ? KeySolid | solid
                    : c == TileClass.Flat ? KeyFlat : KeyPhoto;
                if (hot)
                    key2 |= KeyHot | (now - _hotSince[i] < HotFreshMs ? KeyRecent : 0);
                _keys[i] = key2;
            }

        // Merge groups keyed tiles into rectangles no larger than a side derived from the budget.
        // Its result is encoded in priority order.
        TileDiffer.Merge(_keys, _cols, _rows, Tile, cur.Width, cur.Height,
            _merged, MergeSide(byteBudget));
        var rects = new List<EncodedRect>(_merged.Count);
        EncodeMerged(cur, quality, byteBudget, rects, fit: true, now);

        // Lo que quedó sin enviar pasa a ser lo último visto.
        bool never = false, animatedWaiting = false;
        for (int y = 0; y < _rows; y++)
            for (int x = 0; x < _cols; x++)
            {
                int i = y * _cols + x;
                // A tile still pending is one that was dirty but not stamped by MarkSent this
                // frame. Its pixels are saved as last seen, so the next frame can detect
                // transitions.
                bool next = _dirty[i] && _sentStamp[i] != _stamp;
                _seenValid[i] = next;
                if (!next) continue;
                if ((_keys[i] & KeyHot) != 0) animatedWaiting = true;
                else never = true;
                var t = TileRect(x, y);
                int row = t.W * 4;
                for (int py = t.Y; py < t.Y + t.H; py++)
                    cur.Pixels.AsSpan(py * cur.Stride + t.X * 4, row)
                        .CopyTo(_seen.Pixels.AsSpan(
                            py * _seen.Stride + t.X * 4));
            }
        // Pending is raised only by non-animated tiles left unsent; animated leftovers are
        // reported separately through AnimatedWaiting.
        Pending = never;
        AnimatedWaiting = animatedWaiting;
        // The Refine flag is set only when every rectangle in the frame is a refinement.
        byte flags = key ? ScreenFlags.Key
            : rects.Count > 0 && _refineRects == rects.Count ? ScreenFlags.Refine : (byte)0;
        // The sequence number advances only when rectangles are sent, so an empty frame repeats
        // the last number.
        return new ScreenFrame(rects.Count > 0 ? ++_seq : _seq, flags, 0, rects);
    }

    /// <summary>Reenvía con más calidad los mosaicos pobres que llevan
    /// quietos un tiempo. Sin geometría no hay nada que refinar.</summary>
    public ScreenFrame? Refine(int byteBudget)
    {
        // Zero width means Encode has not run yet and the per-tile arrays are empty.
        if (_sent.Width == 0) return null; // antes del primer fotograma
        long now = _clock();
        bool any = false;
        for (int i = 0; i < _keys.Length; i++)
        {
            bool refine = _valid[i] && _quality[i] < RefineBelow &&
                now - _sentAt[i] >= RefineAfterMs && !IsHot(i);
            _keys[i] = refine ? KeyRefine | KeyPhoto : 0;
            any |= refine;
        }
        if (!any) return null;
        TileDiffer.Merge(_keys, _cols, _rows, Tile, _sent.Width, _sent.Height,
            _merged, MergeSide(byteBudget));
        var rects = new List<EncodedRect>(_merged.Count);
        // fit is false here, so a refinement cut short by budget does not move the resume point of
        // normal encoding.
        EncodeMerged(_sent, RefineQuality, byteBudget, rects, fit: false, now);
        return rects.Count > 0
            ? new ScreenFrame(++_seq, ScreenFlags.Refine, 0, rects) : null;
    }

    // Orden de envío: uniformes y planos, fotos, animación reciente,
    // refinado y por último la animación que ya dura.
    private static int Priority(int key) =>
        (key & KeyRefine) != 0 ? 3
        : (key & KeyHot) != 0 ? (key & KeyRecent) == 0 ? PriorityLast : 2
        : (key & KeyClassMask) == KeyPhoto ? 1 : 0;

    // Ritmo de vídeo en un mosaico: al menos cuatro transiciones en los
    // últimos seis fotogramas.
    private bool IsHot(int tile) =>
        BitOperations.PopCount(_heat[tile]) >= HotChanges;
    /// <summary>
    /// A negative value means no hot sample yet; the estimate then falls back to half the JPEG
    /// rate.
    /// </summary>
    private double _jpegBytesPerPixel = 0.25, _hotBytesPerPixel = -1;

    private void EncodeMerged(RawFrame src, int quality, int byteBudget,
        List<EncodedRect> rects, bool fit, long now)
    {
        LastEssentialBytes = 0;
        _refineRects = 0;
        int n = _merged.Count;
        // With no rectangles nothing is pending, so the resume point resets.
        if (n == 0) { if (fit) _resume = 0; return; }

        // Margen bajo el tope de 4 MiB por trama.
        const int HardLimit = 4 * 1024 * 1024 - 64 * 1024;
        // The budget is capped below the 4 MiB frame limit, leaving 64 KiB of margin for framing.
        int fitLimit = System.Math.Min(byteBudget, HardLimit);

        // Se reanuda donde se cortó la trama anterior, para repartir el
        // presupuesto entre varios cambios simultáneos.
        int start = 0;
        // _resume is a linear pixel index (Y * width + X), so the first merged rectangle at or
        // after it is picked.
        if (fit && _resume > 0)
            for (int i = 0; i < n; i++)
                if ((long)_merged[i].Rect.Y * src.Width + _merged[i].Rect.X >= _resume) { start = i; break; }

        // Budget starts at 11 and each rectangle adds 13 bytes on top of its data, so the total
        // tracks the serialized size.
        long budget = ScreenFrame.HeaderSize;
        for (int priority = 0; priority <= PriorityLast; priority++)
            for (int offset = 0; offset < n; offset++)
            {
            var (r, key) = _merged[(start + offset) % n];
            if (Priority(key) != priority) continue;
            bool hot = (key & KeyHot) != 0, refine = (key & KeyRefine) != 0,
                 jpeg = (key & KeyClassMask) == KeyPhoto;
            // La animación y el refinado no se comprimen si su tamaño
            // estimado ya no cabe en la trama.
            double perPixel = !hot ? _jpegBytesPerPixel
                : _hotBytesPerPixel >= 0 ? _hotBytesPerPixel : 0.5 * _jpegBytesPerPixel;
            // The first rectangle is always accepted, so each frame makes progress even when one
            // rectangle alone exceeds the budget.
            if ((hot || refine) && rects.Count > 0 && jpeg &&
                budget + ScreenFrame.RectHeaderSize + 0.5 * perPixel * r.W * r.H > fitLimit)
            {
                // Stopping here records where to resume, so the next frame starts from this
                // rectangle.
                if (fit) _resume = (long)r.Y * src.Width + r.X;
                return;
            }
            byte q = Lossless;
            var (enc, data) = (key & KeyClassMask) switch
            {
                KeySolid => (ScreenEncoding.Solid, new[] { (byte)key, (byte)(key >> 8), (byte)(key >> 16) }),
                KeyFlat => (ScreenEncoding.ZRgb,
                    ZRgb.Encode(src.Pixels.AsSpan(r.Y * src.Stride + r.X * 4), r.W, r.H, src.Stride)),
                _ => (ScreenEncoding.Jpeg, (byte[])null!),
            };
            if (enc == ScreenEncoding.Jpeg)
            {
                // Refinement uses fixed high quality. Hot tiles are capped at HotQuality so
                // animation stays cheap.
                q = (byte)(refine ? RefineQuality : hot ? System.Math.Min(quality, HotQuality) : quality);
                data = _codec.EncodeJpeg(src.Pixels.AsSpan(r.Y * src.Stride + r.X * 4), r.W, r.H, src.Stride, q);
                double cost = data.Length / ((double)r.W * r.H);
                // Solo JPEG entra en el promedio de bytes por píxel; la
                // animación lleva el suyo.
                if (hot) _hotBytesPerPixel = _hotBytesPerPixel < 0 ? cost
                    : 0.5 * _hotBytesPerPixel + 0.5 * cost;
                else _jpegBytesPerPixel = 0.8 * _jpegBytesPerPixel + 0.2 * cost;
            }

            int cost2 = ScreenFrame.RectHeaderSize + data.Length;
            if (rects.Count > 0 && budget + cost2 > fitLimit)
            {
                if (fit) _resume = (long)r.Y * src.Width + r.X;
                return;
            }
            // Even a single oversized rectangle must not exceed the 4 MiB hard cap; this throws
            // rather than send it.
            if (budget + cost2 > 4 * 1024 * 1024)
                throw new System.InvalidOperationException(
                    "un rectángulo de pantalla no cabe en una trama");
            budget += cost2;
            // Only non-hot, non-refine bytes count as essential; the rate controller adapts
            // quality from them alone.
            if (refine) _refineRects++;
            else if (!hot) LastEssentialBytes += cost2;

            rects.Add(new EncodedRect(r, enc, data));
            MarkSent(src, r, q, now);
            }
        if (fit) _resume = 0;
    }

    // Lo enviado pasa al mapa de bits de referencia; al refinar, la
    // fuente ya es la referencia y no se copia.
    private void MarkSent(RawFrame src, PxRect r, byte quality, long now)
    {
        if (!ReferenceEquals(src, _sent))
        {
            int row = r.W * 4;
            for (int y = r.Y; y < r.Y + r.H; y++)
                src.Pixels.AsSpan(y * src.Stride + r.X * 4, row)
                    .CopyTo(_sent.Pixels.AsSpan(y * _sent.Stride + r.X * 4));
        }
        // Every tile the rectangle touches is stamped; the end index uses (end - 1) / Tile so
        // exact edges do not spill into the next tile.
        for (int y = r.Y / Tile; y <= (r.Y + r.H - 1) / Tile; y++)
            for (int x = r.X / Tile; x <= (r.X + r.W - 1) / Tile; x++)
            {
                int i = y * _cols + x;
                _valid[i] = true;
                _quality[i] = quality;
                _sentAt[i] = now;
                _sentStamp[i] = _stamp;
            }
    }

    private int MergeSide(int byteBudget)
    {
        // The side fits half the budget at the current JPEG rate: 100000 bytes at 0.25 bytes per
        // pixel gives 200000 pixels, side 447, rounded down to 384.
        double bytes = System.Math.Max(1d, byteBudget / 2d) / System.Math.Max(0.01, _jpegBytesPerPixel);
        int side = (int)System.Math.Min(TileDiffer.MaxMerge, System.Math.Sqrt(bytes));
        // Lado múltiplo del mosaico.
        return System.Math.Max(Tile, side / Tile * Tile);
    }

    /// <summary>
    /// Edge tiles are clipped to the screen, so the right and bottom tiles may be narrower than 64.
    /// </summary>
    private PxRect TileRect(int tx, int ty) => new(
        tx * Tile, ty * Tile,
        System.Math.Min(Tile, _sent.Width - tx * Tile),
        System.Math.Min(Tile, _sent.Height - ty * Tile));

    private void Resize(int width, int height)
    {
        _sent.Width = width; _sent.Height = height; _sent.Stride = width * 4;
        _sent.Pixels = new byte[width * height * 4];
        _cols = (width + Tile - 1) / Tile;
        _rows = (height + Tile - 1) / Tile;
        int n = _cols * _rows;
        _valid = new bool[n];
        _quality = new byte[n];
        _sentAt = new long[n];
        _keys = new int[n];
        _seen.Width = width; _seen.Height = height; _seen.Stride = width * 4;
        _seen.Pixels = new byte[width * height * 4];
        _seenValid = new bool[n];
        _dirty = new bool[n];
        _heat = new byte[n];
        _hotSince = new long[n];
        // long.MinValue marks a tile that is not currently hot.
        System.Array.Fill(_hotSince, long.MinValue);
        _sentStamp = new int[n];
    }
}
