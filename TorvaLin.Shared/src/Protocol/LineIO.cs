using System.Text.Json;

namespace TorvaLin.Shared.Protocol;

/// <summary>
/// JSON de una línea por mensaje. Sistema tolerante (extensible, como
/// ControlConnection, ya en uso): un tipo desconocido se le pasa a quien
/// lo usa, que decide.
/// </summary>
public static class LineIO
{
    /// <summary>
    /// Reads one byte per call; for a connection read continuously, LineReader avoids a syscall per
    /// byte.
    /// </summary>
    public static async Task<Msg> ReadRawAsync(Stream s, CancellationToken ct)
    {
        var buf = new byte[1];
        using var line = new MemoryStream();
        while (true)
        {
            if (await s.ReadAsync(buf, ct).ConfigureAwait(false) == 0)
                throw new EndOfStreamException("conexión cerrada");
            if (buf[0] == (byte)'\n') break;
            // The check runs before appending, so a line can reach exactly MaxLine bytes; one byte
            // more throws.
            if (line.Length >= Proto.MaxLine) throw new InvalidDataException("mensaje demasiado largo");
            line.WriteByte(buf[0]);
        }
        // GetBuffer avoids a copy, but its array can be longer than the data, so the span is cut
        // to Length.
        return Parse(line.GetBuffer().AsSpan(0, (int)line.Length));
    }

    // Span, no byte[]: el pollLoop parsea el estado a 10 Hz, y cada pasada
    // allocaba una copia del JSON con ToArray(). Deserialize(ReadOnlySpan) ya
    // existe en .NET 8; no hay motivo para la copia.
    public static Msg Parse(ReadOnlySpan<byte> line) =>
        JsonSerializer.Deserialize<Msg>(line, Proto.Json) ?? throw new InvalidDataException("mensaje vacío");

    public static byte[] Serialize(Msg m)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(m, Proto.Json);
        // One extra byte for the terminating '\n'; System.Text.Json escapes newlines inside
        // strings, so the body never contains one.
        var res = new byte[body.Length + 1];
        body.CopyTo(res, 0);
        res[^1] = (byte)'\n';
        return res;
    }

    public static async Task WriteAsync(Stream s, Msg m, CancellationToken ct)
    {
        await s.WriteAsync(Serialize(m), ct).ConfigureAwait(false);
        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    public static async Task<Msg> ExpectAsync(Stream s, string type, CancellationToken ct)
    {
        var m = await ReadRawAsync(s, ct).ConfigureAwait(false);
        // An error reply is turned into RemoteException whatever type was expected; missing fields
        // fall back to server_error and non-fatal.
        if (m.Type == "error") throw new RemoteException(m.Code ?? "server_error", m.Message ?? "error del servidor", m.Fatal ?? false);
        if (m.Type != type) throw new InvalidDataException("respuesta inesperada del servidor: " + m.Type);
        return m;
    }
}
