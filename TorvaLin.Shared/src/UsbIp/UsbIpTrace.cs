/*
 * Builds a diagnostic summary of a USBIP session by reading only the headers in both directions of
 * traffic. Two Parser instances, one per direction, collect 48-byte headers from chunks of any
 * size and pass each header to OnCommand or OnReply. They then skip the number of data bytes that
 * the handler returns. Commands are recorded as pending under their sequence number, and replies
 * remove them, add to the round-trip and byte counters and append a line to a capped log. Report
 * combines counters, logged lines, late errors and unanswered requests under the same lock that
 * guards this shared state.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TorvaLin.Shared.UsbIp;

/// <summary>
/// Reads the USBIP requests and replies that pass through the server, so that when a program
/// fails to find the device, the report shows what was asked and how the device answered
/// instead of only "bulk transfer error". It looks only at the 48-byte headers and skips the data.
/// </summary>
public sealed class UsbIpTrace
{
    /// <summary>
    /// Caps the ordinary log lines. Lines past this cap are only counted as dropped, and failures
    /// among them are kept, up to 20.
    /// </summary>
    public const int MaxLines = 150;

    const int Header = 48;
    const uint CmdSubmit = 1, CmdUnlink = 2, RetSubmit = 3, RetUnlink = 4;

    readonly object _gate = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Submitted requests that are still waiting for a reply, keyed by sequence number.
    /// </summary>
    readonly Dictionary<uint, Pending> _pending = new();
    /// <summary>
    /// Maps an unlink command's own sequence number to the sequence number of the request it tries
    /// to cancel.
    /// </summary>
    readonly Dictionary<uint, uint> _unlinks = new();
    /// <summary>
    /// Counts successful replies for each descriptor-read description, so a device that is read
    /// repeatedly for the same descriptor doesn't flood the log.
    /// </summary>
    readonly Dictionary<string, int> _descriptorRepeats = new(StringComparer.Ordinal);
    readonly List<string> _lines = [];
    readonly List<string> _lateErrors = [];

    int _control, _out, _in, _unlinked, _failed, _dropped;
    int _suppressedDescriptors;
    long _controlRtt, _dataRtt;
    int _dataDone;
    /// <summary>
    /// Times of the first standard SET_CONFIGURATION and of the first OUT data transfer with bytes,
    /// in milliseconds since construction. Each stays null until seen.
    /// </summary>
    long? _setConfigAt, _firstOutAt;
    long _bytesOut, _bytesIn;

    /// <summary>
    /// The reply parser discards skipReplyBytes bytes before it looks for its first header, while
    /// the command parser starts right at a header.
    /// </summary>
    public UsbIpTrace(int skipReplyBytes = 312)
    {
        Commands = new Parser(this, toDevice: true, skip: 0);
        Replies = new Parser(this, toDevice: false, skip: skipReplyBytes);
    }

    public Parser Commands { get; }
    public Parser Replies { get; }

    sealed record Pending(long At, bool In, uint Ep, int Length, string What, bool Control);

    /// <summary>
    /// Returns how many bytes follow this header in the to-device stream. It returns -1 when the
    /// header can't be followed, which halts the command parser.
    /// </summary>
    long OnCommand(byte[] h)
    {
        uint command = U32(h, 0), seq = U32(h, 4);
        if (command == CmdUnlink)
        {
            // Offset 20 of an unlink command holds the sequence number to cancel. Unlinks carry no
            // data, so nothing is skipped.
            lock (_gate) { _unlinked++; _unlinks[seq] = U32(h, 20); }
            return 0;
        }
        if (command != CmdSubmit)
            return -1;

        // Header fields are big-endian: direction at offset 12 (1 means IN), endpoint at 16,
        // buffer length at 24, iso packet count at 32 and interval at 36.
        bool inward = U32(h, 12) == 1;
        uint ep = U32(h, 16);
        int length = (int)U32(h, 24), packets = (int)U32(h, 32), interval = (int)U32(h, 36);
        // Lengths above 64 MiB (64 << 20), and values that turn negative when cast from uint, are
        // treated as lost framing.
        if (length < 0 || length > 64 << 20)
            return -1;

        bool control = ep == 0;
        // Endpoint 0 is described from its setup bytes at offsets 40 to 47. Other endpoints are
        // labelled iso when packets > 0, bulk when interval is 0, and interrupt otherwise.
        string what = control
            ? Setup(new ReadOnlySpan<byte>(h, 40, 8))
            : $"ep{ep:x}{(inward ? " IN" : " OUT")} {(packets > 0 ? "iso" : interval == 0 ? "bulk" : "int")} {length} B";
        var at = _clock.ElapsedMilliseconds;
        lock (_gate)
        {
            _pending[seq] = new(at, inward, ep, length, what, control);
            if (control)
            {
                _control++;
                // bRequest 9 with request-type bits 5-6 clear is the standard SET_CONFIGURATION,
                // and only its first occurrence is kept.
                if (h[41] == 9 && (h[40] & 0x60) == 0)
                    _setConfigAt ??= at;
            }
            else if (inward)
                _in++;
            else
            {
                _out++;
                _bytesOut += length;
                if (length > 0)
                    _firstOutAt ??= at;
            }
        }
        // Iso descriptors of 16 bytes per packet follow even an IN request. For example, OUT 512 B
        // with 0 packets skips 512 bytes, and IN with 8 packets skips 128.
        long isoData = packets > 0 ? packets * 16L : 0;
        return (inward ? 0 : length) + isoData;
    }

    long OnReply(byte[] h)
    {
        uint command = U32(h, 0), seq = U32(h, 4);
        if (command == RetUnlink)
        {
            // A nonzero status in the unlink reply means the target was cancelled, so the target
            // is logged and removed from pending. The unlink entry is removed in every case.
            lock (_gate)
                if (_unlinks.Remove(seq, out var victim) && U32(h, 20) != 0 && _pending.Remove(victim, out var q))
                    Add($"+{S(q.At)} {q.What} → cancelada por Windows a los {S(_clock.ElapsedMilliseconds - q.At)}");
            return 0;
        }
        if (command != RetSubmit)
            return -1;

        // In a submit reply, offset 20 holds the status and offset 24 the actual length.
        int status = (int)U32(h, 20), length = (int)U32(h, 24), packets = (int)U32(h, 32);
        if (length < 0 || length > 64 << 20)
            return -1;

        long at = _clock.ElapsedMilliseconds;
        Pending p;
        lock (_gate)
        {
            // A reply with no matching pending command means the stream is out of step, so reply
            // parsing stops.
            if (!_pending.Remove(seq, out p!))
                return -1;
            long wait = at - p.At;
            if (p.Control)
                _controlRtt += wait;
            else { _dataRtt += wait; _dataDone++; }
            if (status != 0) _failed++;
            if (p.In) _bytesIn += Math.Max(0, length);

            // Statuses -104 and -2 are shown as cancellations and are never kept as late errors.
            bool failure = status != 0 && status != -104 && status != -2;
            if (p.Control && status == 0 && p.What.StartsWith("ep0 GET_DESCRIPTOR ", StringComparison.Ordinal))
            {
                int n = _descriptorRepeats.GetValueOrDefault(p.What) + 1;
                _descriptorRepeats[p.What] = n;
                // From the seventh identical successful descriptor read onward, the reply is
                // counted but not logged. Its data must still be skipped so that framing holds.
                if (n > 6)
                {
                    _suppressedDescriptors++;
                    long skippedData = (p.In ? Math.Max(0, length) : 0) + (packets > 0 ? packets * 16L : 0);
                    return skippedData;
                }
            }
            string outcome = status == 0 ? (p.In ? $"{length} B" : "ok")
                : status == -104 || status == -2 ? "cancelada"
                : $"error {status}";
            string line = $"+{S(p.At)} {p.What} → {outcome} en {S(wait)}";
            Add(line, failure);
        }
        long data = packets > 0 ? packets * 16L : 0;
        // Only replies to IN requests carry data, followed by any iso descriptors.
        return (p.In ? Math.Max(0, length) : 0) + data;
    }

    /// <summary>
    /// Callers hold _gate.
    /// </summary>
    void Add(string line, bool isError = false)
    {
        if (_lines.Count < MaxLines) _lines.Add(line);
        else
        {
            _dropped++;
            if (isError && _lateErrors.Count < 20) _lateErrors.Add(line);
        }
    }

    /// <summary>
    /// Control round-trip averages leave still-pending control requests out of the divisor. Both
    /// averages use integer division and truncate to whole milliseconds.
    /// </summary>
    public (string Summary, IReadOnlyList<string> Lines) Report()
    {
        lock (_gate)
        {
            long end = _clock.ElapsedMilliseconds;
            var s = new StringBuilder();
            s.Append($"{_control} de control");
            if (_control > 0 && _control - PendingControl() > 0)
                s.Append($" (ida y vuelta prom. {S(_controlRtt / Math.Max(1, _control - PendingControl()))})");
            s.Append($", {_out} envíos de datos ({_bytesOut} B)");
            s.Append(_firstOutAt is { } f ? ", el primero a los " + S(f) : ", la herramienta no mandó datos");
            s.Append($", {_in} lecturas ({_bytesIn} B recibidos)");
            if (_dataDone > 0) s.Append($" (ida y vuelta prom. {S(_dataRtt / _dataDone)})");
            s.Append(_setConfigAt is { } cfg ? "; SET_CONFIGURATION a los " + S(cfg) : "; sin SET_CONFIGURATION");
            if (_unlinked > 0) s.Append($"; {_unlinked} canceladas por Windows");
            if (_failed > 0) s.Append($"; {_failed} con error");
            if (_pending.Count > 0) s.Append($"; {_pending.Count} sin respuesta al terminar");

            var lines = new List<string>(_lines);
            foreach (var late in _lateErrors) lines.Add(late);
            // Unanswered requests are listed oldest first, at most 20, each with how long it had
            // waited when the report was taken.
            foreach (var p in _pending.Values.OrderBy(x => x.At).Take(20))
                lines.Add($"+{S(p.At)} {p.What} → sin respuesta ({S(end - p.At)} esperando)");
            if (_suppressedDescriptors > 0) lines.Add($"({_suppressedDescriptors} lecturas repetidas de descriptores omitidas)");
            if (_dropped > 0) lines.Add($"(y {_dropped} peticiones más)");
            return (s.ToString(), lines);
        }
    }

    int PendingControl() => _pending.Values.Count(p => p.Control);
    static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32BigEndian(new ReadOnlySpan<byte>(b, at, 4));
    /// <summary>
    /// Formats milliseconds as seconds with two decimals regardless of culture, for example 1234
    /// becomes "1.23 s".
    /// </summary>
    static string S(long ms) => (ms / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " s";

    /// <summary>Turns the 8 setup bytes of a control request into a readable description.</summary>
    public static string Setup(ReadOnlySpan<byte> s)
    {
        byte type = s[0], request = s[1];
        ushort wValue = BinaryPrimitives.ReadUInt16LittleEndian(s[2..]), wIndex = BinaryPrimitives.ReadUInt16LittleEndian(s[4..]),
               wLength = BinaryPrimitives.ReadUInt16LittleEndian(s[6..]);
        // In bmRequestType, bit 7 is the direction and bits 5-6 are the type: 0 standard, 1 class,
        // 2 vendor.
        string dir = (type & 0x80) != 0 ? "IN" : "OUT";
        int kind = type >> 5 & 3;
        string what = kind switch
        {
            0 => StdName(request, wValue, wIndex),
            1 => classNames.GetValueOrDefault(request) ?? $"clase 0x{request:x2}",
            _ => $"{(kind == 2 ? "fabricante" : "otra")} 0x{request:x2} {dir} v=0x{wValue:x4} i=0x{wIndex:x4}",
        };
        // Class requests get the direction appended, while vendor and other types already include
        // it in their text.
        if (kind != 1) what = $"ep0 {what} ({wLength} B)";
        else what = $"ep0 {what} {dir} ({wLength} B)";
        return what;
    }

    static readonly Dictionary<byte, string> classNames = new()
    {
        [0x01] = "HID GET_REPORT",
        [0x09] = "HID SET_REPORT",
        [0x0a] = "HID SET_IDLE",
        [0x0b] = "HID SET_PROTOCOL",
        [0x20] = "CDC SET_LINE_CODING",
        [0x21] = "CDC GET_LINE_CODING",
        [0x22] = "CDC SET_CONTROL_LINE_STATE",
    };

    /// <summary>
    /// For GET_DESCRIPTOR, the high byte of wValue is the descriptor type and the low byte is the
    /// index, so v=0x0303 gives "STRING 3".
    /// </summary>
    static string StdName(byte r, ushort v, ushort i) => r switch
    {
        0 => "GET_STATUS",
        1 => "CLEAR_FEATURE",
        3 => "SET_FEATURE",
        5 => "SET_ADDRESS",
        6 => "GET_DESCRIPTOR " + ((v >> 8) switch { 1 => "DEVICE", 2 => "CONFIG", 3 => (v & 0xff) == 0xee ? "STRING 0xEE (Microsoft)" : $"STRING {v & 0xff}",
            6 => "QUALIFIER", 15 => "BOS", 0x21 => "HID", 0x22 => "HID REPORT", _ => $"0x{v >> 8:x2}" }),
        8 => "GET_CONFIGURATION",
        9 => $"SET_CONFIGURATION {v}",
        10 => "GET_INTERFACE",
        11 => $"SET_INTERFACE {i}/{v}",
        _ => $"std 0x{r:x2}",
    };

    /// <summary>
    /// Parses one direction of a stream that joins 48-byte headers with whatever data follows,
    /// skipping the data so that only the headers are read.
    /// </summary>
    public sealed class Parser
    {
        readonly UsbIpTrace _owner;
        readonly bool _toDevice;
        readonly byte[] _head = new byte[Header];
        int _have;
        long _skip;
        bool _lost;

        internal Parser(UsbIpTrace owner, bool toDevice, long skip)
        {
            _owner = owner; _toDevice = toDevice; _skip = skip;
        }

        public void Feed(ReadOnlySpan<byte> data)
        {
            // Each parser locks its own buffer, so the two directions can be fed from different
            // threads, and the shared counters are guarded separately by _gate.
            lock (_head)
            {
                // Any exception marks this direction as lost, and all further data for it is
                // ignored.
                try { FeedLocked(data); }
                catch { _lost = true; }
            }
        }

        void FeedLocked(ReadOnlySpan<byte> data)
        {
            while (!_lost && data.Length > 0)
            {
                if (_skip > 0)
                {
                    int n = (int)Math.Min(_skip, data.Length);
                    _skip -= n;
                    data = data[n..];
                    continue;
                }
                // A header may arrive split across calls, and _have tracks how many of its 48
                // bytes are already buffered.
                int need = Math.Min(Header - _have, data.Length);
                data[..need].CopyTo(_head.AsSpan(_have));
                _have += need;
                data = data[need..];
                if (_have < Header) continue;
                _have = 0;
                // The handler's return value becomes the count of data bytes to drop before the
                // next header.
                long skip = _toDevice ? _owner.OnCommand(_head) : _owner.OnReply(_head);
                if (skip < 0) _lost = true;
                else _skip = skip;
            }
        }
    }
}
