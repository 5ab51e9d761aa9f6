using System.Text.Json;

namespace TorvaLin.Shared.Protocol;

/// <summary>
/// Lector de lineas con buffer por conexion. <see cref="LineIO.ReadRawAsync"/>
/// lee de a un byte —un syscall cada uno—, y la conexion de control lee sin
/// parar.
/// </summary>
public sealed class LineReader
{
    /// <summary>
    /// Owned by the caller; this class never disposes it.
    /// </summary>
    private Stream _stream;
    private readonly byte[] _buf;
    private int _start;
    private int _end;

    public LineReader(Stream stream)
    {
        _stream = stream;
        // 16 KiB read buffer; unconsumed bytes between _start and _end carry over to the next
        // ReadAsync.
        _buf = new byte[16 * 1024];
    }

    /// <summary>
    /// Siguiente mensaje. <c>null</c> limpio al cerrar la conexion; un
    /// <see cref="InvalidDataException"/> si la linea es demasiado larga.
    /// </summary>
    public async Task<Msg?> ReadAsync(CancellationToken ct)
    {
        using var acc = new MemoryStream();
        while (true)
        {
            var i = Array.IndexOf(_buf, (byte)'\n', _start, _end - _start);
            if (i >= 0)
            {
                acc.Write(_buf, _start, i - _start);
                // Bytes after the '\n' stay in the buffer for the next message.
                _start = i + 1;
                return LineIO.Parse(acc.GetBuffer().AsSpan(0, (int)acc.Length));
            }

            // Lo que quedo en el buffer es el principio de una linea partida:
            // hay que seguir leyendo hasta el '\n'.
            acc.Write(_buf, _start, _end - _start);
            _start = _end = 0;
            // The limit is checked only after a whole buffer is moved over, so a line can exceed
            // MaxLine by up to 16 KiB before this throws.
            if (acc.Length > Proto.MaxLine) throw new InvalidDataException("mensaje demasiado largo");

            var n = await _stream.ReadAsync(_buf, ct).ConfigureAwait(false);
            // EOF drops any partial line accumulated so far and reports a clean close.
            if (n == 0) return null;
            _end = n;
        }
    }
}
