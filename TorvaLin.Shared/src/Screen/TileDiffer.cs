using System.Runtime.InteropServices;

namespace TorvaLin.Shared.Screen;

/// <summary>Comparación baldosa a baldosa en píxeles BGRA, memcmp por fila.</summary>
public static class TileDiffer
{
    public const int DefaultTile = 64;
    /// <summary>Lado máximo de un rect fusionado.</summary>
    public const int MaxMerge = 512;
    /// <summary>Hasta aquí se distinguen colores de verdad; a partir de
    /// <c>FlatColors+1</c> la baldosa se considera foto sin más averiguar.</summary>
    public const int FlatColors = 64;

    public static List<PxRect> Diff(RawFrame? prev, RawFrame cur, int tile = DefaultTile)
    {
        var into = new List<PxRect>();
        Diff(prev, cur, tile, into);
        return into;
    }

    /// <summary>Variante reutilizable: <paramref name="into"/> se limpia y se
    /// rellena — sin asignar en el bucle de captura.</summary>
    public static void Diff(RawFrame? prev, RawFrame cur, int tile, List<PxRect> into)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(tile, 1);
        into.Clear();
        // «No hay con qué comparar» se decide UNA vez, no por baldosa: con el
        // monitor cambiado no se compara nada.
        bool whole = prev == null || prev.Width != cur.Width || prev.Height != cur.Height;
        for (int y = 0; y < cur.Height; y += tile)
            for (int x = 0; x < cur.Width; x += tile)
            {
                // Edge tiles are cut down to fit. Example: with a width of 1000 and a tile of 64,
                // the last column starts at 960 and is 40 wide.
                var r = new PxRect(x, y, Math.Min(tile, cur.Width - x), Math.Min(tile, cur.Height - y));
                // When whole is true the || returns early, so prev is only read when it is
                // non-null and the same size.
                if (whole || !Same(prev!, cur, r)) into.Add(r);
            }
    }

    /// <summary>Compara fila a fila los bytes BGRA del rectángulo.</summary>
    public static bool Same(RawFrame a, RawFrame b, PxRect r)
    {
        // Four bytes per BGRA pixel. The rect must lie inside both frames, or AsSpan throws.
        int rw = r.W * 4;
        for (int row = r.Y; row < r.Y + r.H; row++)
        {
            if (!a.Pixels.AsSpan(row * a.Stride + r.X * 4, rw)
                       .SequenceEqual(b.Pixels.AsSpan(row * b.Stride + r.X * 4, rw)))
                return false;
        }
        return true;
    }

    /// <summary>Clasifica la baldosa como sólida, plana o foto.</summary>
    public static TileClass Classify(RawFrame f, PxRect r)
        => Classify(f, r, out _);

    /// <summary>Clasifica y, si es <see cref="TileClass.Solid"/>, devuelve el
    /// color canónico (RGB con el byte alto a 0).</summary>
    public static TileClass Classify(RawFrame f, PxRect r, out int color)
    {
        // Paleta en la pila, con un valor desplazado (+1): 0 = casilla libre.
        Span<uint> pal = stackalloc uint[256];
        pal.Clear();
        int distinct = 0;
        // Starts at a value no masked RGB can equal, so the first pixel is always counted.
        // Skipping repeats of the last colour keeps long runs cheap.
        uint last = ~0u;
        color = 0;
        for (int row = r.Y; row < r.Y + r.H; row++)
        {
            var px = MemoryMarshal.Cast<byte, uint>(f.Pixels.AsSpan(row * f.Stride + r.X * 4, r.W * 4));
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                // El alfa no cuenta: así un programa que la rellena distinto
                // entre capturas no echa a perder una baldosa idéntica.
                uint rgb = BitConverter.IsLittleEndian ? c & 0x00FF_FFFFu : c >> 8;
                if (rgb == last) continue;
                last = rgb;
                // Hash multiplicativo: el desbordamiento es intencionado.
                uint h = unchecked(rgb * 2654435761u) >> 24;
                for (; ; h = (h + 1) & 255)
                    if (pal[(int)h] == rgb + 1) break;
                    else if (pal[(int)h] == 0)
                    {
                        pal[(int)h] = rgb + 1;
                        // There are at most 65 entries, so the 256-slot table never fills and the
                        // probe always ends.
                        if (++distinct > FlatColors) return TileClass.Photo;
                        break;
                    }
            }
        }
        // Zero distinct colours only happens with an empty rect; that case counts as Solid with
        // colour 0.
        if (distinct > 1) return TileClass.Flat;
        // On big-endian hosts the bytes are reordered so that color has the same layout as on
        // little-endian.
        color = (int)(BitConverter.IsLittleEndian ? last : (last & 0xFF) << 16 | last & 0xFF00 | last >> 16);
        return TileClass.Solid;
    }

    /// <summary>Fusiona en filas rectángulos adyacentes de la misma clase/color.
    /// <paramref name="into"/> recibe los rectángulos en píxeles junto a la clase.</summary>
    public static void Merge(ReadOnlySpan<int> keys, int cols, int rows, int tile,
        int width, int height, List<(PxRect Rect, int Key)> into,
        int maxSide = MaxMerge)
    {
        into.Clear();
        // Example: with a tile of 64 and maxSide 200, maxTiles is 3, so a horizontal run is at
        // most 192 px wide.
        maxSide = Math.Clamp(maxSide, tile, MaxMerge);
        int maxTiles = Math.Max(1, maxSide / tile);
        Span<int> runOf = new int[cols];   // índice en «into» de cada columna (0 = ninguno)
        Span<int> cur = cols <= MaxMerge ? stackalloc int[cols] : new int[cols];
        runOf.Clear();
        for (int ty = 0; ty < rows; ty++)
        {
            cur.Clear();
            int tx = 0;
            while (tx < cols)
            {
                int k = keys[ty * cols + tx];
                // A key of 0 means no tile in that cell and is never merged. Keys must hold
                // tiles*rows entries laid out row by row.
                if (k == 0) { tx++; continue; }
                int run = 1;
                while (tx + run < cols && run < maxTiles && keys[ty * cols + tx + run] == k) run++;
                int px = tx * tile, pw = Math.Min((tx + run) * tile, width) - px;
                int py = ty * tile, ph = Math.Min((ty + 1) * tile, height) - py;
                // runOf stores the index plus one, so 0 means there was no run in this column on
                // the previous row.
                int prev = runOf[tx] - 1;
                var rect = new PxRect(px, py, pw, ph);
                // A run only grows downward when the run above starts in the same column, has the
                // same key and the same width, and the height limit is kept.
                if (prev >= 0 && into[prev].Key == k && into[prev].Rect.W == pw
                    && into[prev].Rect.H + ph <= maxSide)
                {
                    // La misma franja de lo de arriba: crece hacia abajo.
                    into[prev] = (into[prev].Rect with { H = into[prev].Rect.H + ph }, k);
                    cur[tx] = prev + 1;
                }
                else
                {
                    into.Add((rect, k));
                    cur[tx] = into.Count;
                }
                tx += run;
            }
            // Only runs that start on this row carry over; a column with nothing here cuts off the
            // strip above it.
            cur.CopyTo(runOf);
        }
    }
}
