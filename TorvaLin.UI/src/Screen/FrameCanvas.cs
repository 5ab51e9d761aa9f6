using TorvaLin.Shared.Screen;

namespace TorvaLin.UI.Screen;

/// <summary>
/// The remote desktop's pixels, double-buffered: tiles are blitted into a back buffer and only
/// <see cref="Present"/> copies them to the front one that is painted, so a half-drawn frame is
/// never shown. Blit/Present come from the reading thread, MarkAllDirty/TakeDirty from the
/// interface thread; one lock keeps them apart.
/// </summary>
public sealed class FrameCanvas : IDisposable
{
    // Above this many pending spots one bounding rectangle is painted instead.
    private const int MaxSpots = 64;

    private readonly object _gate = new();
    private readonly List<PxRect> _pending = new();
    private readonly List<PxRect> _dirty = new();
    private byte[]? _back, _front;
    private int _width, _height, _generation;
    private bool _disposed;

    /// <summary>Bumped by every <see cref="Reset"/>; a paint for an older one is refused.</summary>
    public int Generation { get { lock (_gate) return _generation; } }

    /// <summary>A blank canvas of the new size; returns its generation.</summary>
    public int Reset(int width, int height)
    {
        lock (_gate)
        {
            if (_disposed) return _generation;
            _width = width;
            _height = height;
            _back = new byte[width * height * 4];
            _front = new byte[width * height * 4];
            _pending.Clear();
            _dirty.Clear();
            return ++_generation;
        }
    }

    /// <summary>Copies a BGRA tile into the back buffer; a tile not wholly inside is dropped.</summary>
    public void Blit(PxRect r, ReadOnlySpan<byte> bgra, int stride)
    {
        lock (_gate)
        {
            if (_back is null || r.W <= 0 || r.H <= 0 || r.X < 0 || r.Y < 0
                || r.X + r.W > _width || r.Y + r.H > _height) return;
            int row = r.W * 4;
            if (stride < row || bgra.Length < (long)stride * (r.H - 1) + row) return;
            int backStride = _width * 4;
            for (int y = 0; y < r.H; y++)
                bgra.Slice(y * stride, row).CopyTo(_back.AsSpan((r.Y + y) * backStride + r.X * 4, row));
            _pending.Add(r);
        }
    }

    /// <summary>Publishes the blits since the last call; true when something waits to be painted.</summary>
    public bool Present()
    {
        lock (_gate)
        {
            if (_back is null || _front is null) return false;
            int stride = _width * 4;
            foreach (var r in _pending)
            {
                int row = r.W * 4;
                for (int y = r.Y; y < r.Y + r.H; y++)
                    Array.Copy(_back, y * stride + r.X * 4, _front, y * stride + r.X * 4, row);
                _dirty.Add(r);
            }
            _pending.Clear();
            if (_dirty.Count > MaxSpots) Collapse();
            return _dirty.Count > 0;
        }
    }

    /// <summary>The whole canvas is to be painted again (a new bitmap was made for it).</summary>
    public void MarkAllDirty()
    {
        lock (_gate)
        {
            if (_front is null) return;
            _dirty.Clear();
            _dirty.Add(new PxRect(0, 0, _width, _height));
        }
    }

    /// <summary>
    /// Hands the front buffer and the spots to paint to <paramref name="paint"/> and forgets them;
    /// returns how many spots were handed. A generation other than the current one paints nothing
    /// and keeps the spots for the right bitmap.
    /// </summary>
    public int TakeDirty(int generation, Action<byte[], int, IReadOnlyList<PxRect>> paint)
    {
        lock (_gate)
        {
            if (_front is null || generation != _generation || _dirty.Count == 0) return 0;
            var spots = _dirty.ToArray();
            _dirty.Clear();
            // Under the lock, so Present can't change the pixels while they are copied.
            paint(_front, _width * 4, spots);
            return spots.Length;
        }
    }

    private void Collapse()
    {
        int x0 = int.MaxValue, y0 = int.MaxValue, x1 = 0, y1 = 0;
        foreach (var r in _dirty)
        {
            x0 = Math.Min(x0, r.X); y0 = Math.Min(y0, r.Y);
            x1 = Math.Max(x1, r.X + r.W); y1 = Math.Max(y1, r.Y + r.H);
        }
        _dirty.Clear();
        _dirty.Add(new PxRect(x0, y0, x1 - x0, y1 - y0));
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _back = _front = null;
            _pending.Clear();
            _dirty.Clear();
        }
    }
}
