using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace TorvaLin.Shared;

public static class Diag
{
    private readonly record struct Entry(DateTime When, string Prefix, string Kind, string Text);

    /// <summary>
    /// A single reader matches the one write loop, which Start launches at most once via the
    /// _started exchange; writers may be any thread.
    /// </summary>
    private static readonly Channel<Entry> Queue = Channel.CreateUnbounded<Entry>(new UnboundedChannelOptions
    {
        SingleReader = true
    });

    public static string Dir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dralavik", "TorvaLin", "registros");

    public static bool Enabled => _prefix is not null;
    private static volatile string? _prefix;

    private static int _started;

    private const int MaxEarly = 400;
    private static readonly object SinkGate = new();
    private static Action<DateTimeOffset, string, string>? _cloudSink;

    private static readonly Queue<(DateTimeOffset when, string kind, string text)> Early = new();

    /// <summary>Llama una sola vez al arrancar.</summary>
    public static void Start(string prefix, string header)
    {
        // The prefix is set before deletion and before the loop starts, so lines enqueued from now
        // on are accepted and name today's file.
        _prefix = prefix;
        try
        {
            Directory.CreateDirectory(Dir);
            // Rotación perezosa: nada de logs de hace más de dos semanas.
            foreach (var old in Directory.GetFiles(Dir, prefix + "-*.log"))
                if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-14))
                    File.Delete(old);
        }
        catch { }

        // Only the first Start launches the writer loop and hooks ProcessExit; later calls still
        // rotate logs, reset the early buffer and write a header.
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            var loop = Task.Run(WriteLoopAsync);
            // No se puede "esperar" a fuego pero sí tapar el caso de buena convivencia.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                // Completing the writer lets WaitToReadAsync return false once the queue drains,
                // so the loop flushes and closes the file; the wait is capped at two seconds.
                Queue.Writer.TryComplete();
                try { loop.Wait(TimeSpan.FromSeconds(2)); } catch { }
            };
        }

        // With no sink registered, lines buffered before this Start are dropped so a later sink
        // replays only this run's lines.
        if (_cloudSink is null)
            lock (SinkGate)
                if (_cloudSink is null) Early.Clear();

        Note("==== " + header + " ====");
    }

    // API fina para lanzar una línea ya formada (o ya compuesta por el caller con el
    // contexto mínimo). No toma Exception porque Diag.cs queda en Shared y no debe
    // conocer tipos de red/TLS (HttpRequestException, SocketException, SslException).

    /// <summary>Línea ya formada con su tipo.</summary>
    public static void Line(string kind, string text) => Enqueue(kind, text);
    /// <inheritdoc cref="Line" />
    public static void Note(string text) => Enqueue("diag", text);

    // Enganche para la nube: el cliente registra *un* sink y coge de un solo viaje todo lo
    // anterior al registro (early buffer) antes de empezar a recibir líneas nuevas, así no
    // hay duplicados ni huecos entre los dos orígenes de la misma línea.
    public static void SetCloudSink(Action<DateTimeOffset, string, string>? sink)
    {
        (DateTimeOffset when, string kind, string text)[] replay = Array.Empty<(DateTimeOffset, string, string)>();
        lock (SinkGate)
        {
            _cloudSink = sink;
            // Taking and clearing the buffer under the same lock Enqueue uses means every line
            // goes either to the replay or straight to the sink, never both and never neither.
            if (sink is not null && Early.Count > 0) { replay = Early.ToArray(); Early.Clear(); }
        }
        if (sink is null) return;
        // Replay runs outside the lock so a slow sink cannot block callers of Enqueue.
        foreach (var (when, kind, text) in replay) sink(when, kind, text);
    }

    /// <summary>Sólo para tests de integración: restablece el sink y el buffer previo de un
    /// proceso compartido entre pruebas (no debe llamarse en código de producto).</summary>
    public static void ResetForTests()
    {
        lock (SinkGate) { _cloudSink = null; Early.Clear(); }
        _prefix = null;
    }

    private static void Enqueue(string kind, string text)
    {
        var prefix = _prefix;
        if (prefix is null) return;
        var now = DateTimeOffset.Now;
        // The file entry is queued before the sink is consulted, so the local log gets every line
        // even when the sink throws.
        Queue.Writer.TryWrite(new Entry(now.LocalDateTime, prefix, kind, text));
        Action<DateTimeOffset, string, string>? sink;
        lock (SinkGate)
        {
            sink = _cloudSink;
            if (sink is null)
            {
                // The buffer keeps only the newest 400 lines; the oldest is dropped first.
                if (Early.Count >= MaxEarly) Early.Dequeue();
                Early.Enqueue((now, kind, text));
                return;
            }
        }
        // The sink is invoked outside the lock; an exception from it propagates to the caller of
        // Line or Note.
        sink(now, kind, text);
    }

    private static async Task WriteLoopAsync()
    {
        var reader = Queue.Reader;
        StreamWriter? writer = null;
        var openDay = default(DateOnly);
        string? openPrefix = null;
        try
        {
            while (await reader.WaitToReadAsync().ConfigureAwait(false))
            {
                while (reader.TryRead(out var e))
                {
                    var day = DateOnly.FromDateTime(e.When);
                    // A new file is opened when the local date changes or the prefix differs, so a
                    // midnight crossing splits the log into the next day's file.
                    if (writer is null || day != openDay || !string.Equals(e.Prefix, openPrefix, StringComparison.Ordinal))
                    {
                        Close(ref writer);
                        writer = Open(day, e.Prefix);
                        openDay = day;
                        openPrefix = e.Prefix;
                    }
                    // If opening failed, entries are skipped until a later day or prefix change
                    // retries Open.
                    if (writer is null) continue;
                    // Carriage returns and newlines become spaces so each entry stays on exactly
                    // one line.
                    var text = e.Text.Replace('\r', ' ').Replace('\n', ' ');
                    try { writer.Write($"{e.When:HH:mm:ss.fff} [{e.Kind}] {text}\n"); } catch { Close(ref writer); }
                }
                if (writer is not null)
                {
                    // Flushing once per drained batch rather than per line; a failed flush drops
                    // the writer so the next entry reopens the file.
                    try { writer.Flush(); } catch { Close(ref writer); }
                }
            }
        }
        catch { /* el diagnóstico no debe tumbar ni siquiera el diagnóstico */ }
        finally { Close(ref writer); }
    }

    private static StreamWriter? Open(DateOnly day, string prefix)
    {
        // Sin prefijo no hay fichero: si alguien programa un Start incorrectamente,
        // preferimos no dejarnos log que adoptar un nombre corrupto.
        if (string.IsNullOrEmpty(prefix)) return null;
        try
        {
            Directory.CreateDirectory(Dir);
            var path = Path.Combine(Dir, $"{prefix}-{day:yyyy-MM-dd}.log");
            // Append with shared read/write lets other processes read or write the same day file
            // while it is open.
            var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            return new StreamWriter(fs, new UTF8Encoding(false)) { AutoFlush = false, NewLine = "\n" };
        }
        catch { return null; }
    }

    private static void Close(ref StreamWriter? writer)
    {
        if (writer is null) return;
        try { writer.Flush(); writer.Dispose(); } catch { }
        writer = null;
    }
}
