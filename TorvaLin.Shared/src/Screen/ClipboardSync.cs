using System.Text;

namespace TorvaLin.Shared.Screen;

/// <summary>
/// Clipboard sharing between the two ends, text and PNG images, sent in chunks.
/// File lists are never sent as bodies: the technician holds them, the other side offers them.
///
/// Loop guard: the body fingerprint ("last <i>shared</i> content").
/// <list type="bullet">
/// <item>only <i>local</i> changes notice, and only the changed whole;</item>
/// <item>the body landed here sets it to the received one — the notice that never comes;</item>
/// <item>a local notice with the current body is recognized as an echo and not sent again.</item>
/// </list>
/// ZERO IO here: the port hands events and bodies; this class owns the rules.
/// </summary>
public sealed class ClipboardSync
{
    /// <summary>
    /// How long an echo of a written image stays recognizable. An encoded PNG is not a
    /// reproducible bitmap canon, so its landing is remembered and the read back is accepted
    /// within this window, together with the size (see below).
    /// </summary>
    public const int EchoWindowMs = 1500;

    /// <summary>
    /// Fixed at construction: decides which chunk types are outgoing and which peer frames are
    /// accepted.
    /// </summary>
    private readonly TransferSide _side;
    private readonly System.Func<long> _clock;
    private readonly object _gate = new();

    // the shared state against echo — see the class comment
    private string? _shared;
    /// <summary>
    /// True when the fingerprint came from content landed here, false when this end sent or offered
    /// it; ForgetOffered only clears the latter.
    /// </summary>
    private bool _sharedApplied;

    // outgoing body, sent chunk by chunk
    private byte[]? _out;
    private int _outOffset;
    private byte _outType;
    private uint _outId;
    private uint _ids;

    // last image written to the clipboard: when and at which size
    private long _imageAppliedAt = long.MinValue;
    /// <summary>
    /// Compared against the read-back image's width and height inside EchoWindowMs.
    /// </summary>
    private (int W, int H) _imageApplied;

    // incoming body being assembled
    private byte[]? _in;
    private int _inGot;
    private int _inTotal;
    private uint _inId;
    private byte _inType;

    /// <param name="clockMs">For tests; otherwise <c>Environment.TickCount64</c>.</param>
    public ClipboardSync(TransferSide side, System.Func<long>? clockMs = null)
    {
        _side = side;
        // TickCount64 is monotonic, so the echo window is not disturbed by wall-clock changes.
        _clock = clockMs ?? (() => System.Environment.TickCount64);
    }

    /// <summary>
    /// Switches the sharing on and off; off drops the outgoing body and every half-received one.
    /// </summary>
    public bool Enabled
    {
        get { lock (_gate) return _enabled; }
        set
        {
            lock (_gate)
            {
                if (_enabled == value) return;
                _enabled = value;
                // Going off drops partial bodies; going on again starts with nothing pending.
                if (!value) DropPartials();
            }
        }
    }

    /// <summary>
    /// An outgoing body still has at least one chunk left to send.
    /// </summary>
    public bool HasPending { get { lock (_gate) return _out != null; } }

    private bool _enabled;

    /// <summary>
    /// A local clipboard change: decides whether it is sent, held, offered or skipped.
    /// </summary>
    public ClipDecision OnLocalChanged(ClipboardSnapshot? snapshot)
    {
        var kind = snapshot?.Kind ?? ClipboardKind.Empty;
        lock (_gate)
        {
            if (!_enabled) return new ClipDecision(ClipAction.None, ClipSkip.Off, kind, 0);
            switch (kind)
            {
                case ClipboardKind.Text:
                    var text = CleanText(snapshot!.Text);
                    if (text.Length == 0) return new ClipDecision(ClipAction.None, ClipSkip.Empty, ClipboardKind.Empty, 0);
                    // A string over 1 Mi chars cannot fit in 1 MiB of UTF-8, so this check spares
                    // the encoding.
                    if (text.Length > 1024 * 1024) return new ClipDecision(ClipAction.None, ClipSkip.TooBig, kind, text.Length);
                    var body = Encoding.UTF8.GetBytes(text);
                    // UTF-8 can take up to 3 bytes per char, so a text under the char limit can
                    // still exceed 1 MiB of bytes.
                    if (body.Length > 1024 * 1024) return new ClipDecision(ClipAction.None, ClipSkip.TooBig, kind, body.Length);
                    var printT = ClipFingerprint.OfText(text);
                    // The fingerprint is taken from the cleaned text, so text differing only after
                    // a NUL or in CRLF versus LF counts as the same.
                    if (printT == _shared) return new ClipDecision(ClipAction.None, ClipSkip.Echo, kind, body.Length);
                    Queue(body, TransferTypes.ClipText(_side), printT);
                    return new ClipDecision(ClipAction.Send, ClipSkip.None, kind, body.Length);
                case ClipboardKind.Image:
                    // the whole PNG, not just its header (which only bounds the size)
                    var png = snapshot!.Png;
                    if (png == null || !PngInfo.TryRead(png, out var pngLength, out int pw, out int ph))
                        return new ClipDecision(ClipAction.None, ClipSkip.Empty, ClipboardKind.Empty, 0);
                    // pngLength counts only through IEND, so trailing bytes in the clipboard
                    // buffer neither enlarge the body nor change its fingerprint.
                    if (pngLength > 16 * 1024 * 1024) return new ClipDecision(ClipAction.None, ClipSkip.TooBig, kind, pngLength);
                    var printI = ClipFingerprint.OfImage(png.AsSpan(0, pngLength));
                    if (printI == _shared)
                    {
                        // the received image read back byte for byte
                        _imageAppliedAt = long.MinValue;
                        return new ClipDecision(ClipAction.None, ClipSkip.Echo, kind, pngLength);
                    }
                    // The window is checked only after the exact match fails, because a re-encoded
                    // PNG can differ in bytes from the received one.
                    if (_imageAppliedAt != long.MinValue && _clock() - _imageAppliedAt <= EchoWindowMs)
                    {
                        if (_imageApplied.W == pw && _imageApplied.H == ph)
                        {
                            // read back shortly after the landing with the same size: the re-encoded
                            // received image, which becomes the shared content from now on
                            _imageAppliedAt = long.MinValue;
                            _shared = printI;
                            return new ClipDecision(ClipAction.None, ClipSkip.Echo, kind, pngLength);
                        }
                    }
                    // The array is reused when nothing follows IEND; otherwise only the real PNG
                    // bytes are copied and sent.
                    Queue(pngLength == png.Length ? png : png.AsSpan(0, pngLength).ToArray(),
                          TransferTypes.ClipImage(_side), printI);
                    return new ClipDecision(ClipAction.Send, ClipSkip.None, kind, pngLength);
                case ClipboardKind.Files:
                    var paths = snapshot!.Files;
                    if (paths == null || paths.Count == 0)
                        return new ClipDecision(ClipAction.None, ClipSkip.Empty, ClipboardKind.Empty, 0);
                    var printF = ClipFingerprint.OfFiles(paths);
                    if (printF == _shared) return new ClipDecision(ClipAction.None, ClipSkip.Echo, kind, 0, paths);
                    // The technician end returns the list without touching _shared or the outgoing
                    // body.
                    if (_side == TransferSide.Technician)
                        return new ClipDecision(ClipAction.HoldFiles, ClipSkip.None, kind, 0, paths);
                    // a new local copy replaces any body still being sent
                    _out = null;
                    _shared = printF;
                    // Marked as offered by this end, so ForgetOffered may clear it.
                    _sharedApplied = false;
                    return new ClipDecision(ClipAction.OfferFiles, ClipSkip.None, kind, 0, paths);
                default:
                    return new ClipDecision(ClipAction.None, ClipSkip.Empty, ClipboardKind.Empty, 0);
            }
        }
    }

    /// <summary>
    /// Replaces any body still being sent and sets the shared fingerprint at queue time, so a read
    /// back during sending is already an echo.
    /// </summary>
    private void Queue(byte[] data, byte type, string print)
    {
        _out = data;
        _outOffset = 0;
        _outType = type;
        // Each body gets a new id, so the peer can tell a replaced body from the rest of the old
        // one.
        _outId = ++_ids;
        _shared = print;
        _sharedApplied = false;
    }

    /// <summary>
    /// Next chunk of the outgoing body; <c>false</c> if none is pending.
    /// </summary>
    public bool TryTakeChunk(out TransferFrame frame)
    {
        lock (_gate)
        {
            if (_out == null)
            {
                frame = default;
                return false;
            }
            // Chunks are at most 32 KiB; a 70 000-byte body goes as 32 768, 32 768 and 4 464.
            var count = System.Math.Min(ClipChunk.MaxData, _out.Length - _outOffset);
            frame = new TransferFrame(_outType, new ClipChunk(_outId, _out.Length, _outOffset, _out.AsMemory(_outOffset, count)).ToBytes());
            _outOffset += count;
            // Clearing _out after the last chunk makes HasPending false.
            if (_outOffset >= _out.Length) _out = null;
            return true;
        }
    }

    /// <summary>
    /// A chunk of the peer's clipboard body. Returns the decoded content once the last chunk has
    /// landed, otherwise <c>null</c>; a chunk out of sequence discards the half-received body.
    /// </summary>
    public ClipboardSnapshot? OnRemoteChunk(byte frameType, ReadOnlyMemory<byte> payload)
    {
        var kind = TransferTypes.ClipKind(frameType);
        // Only frames of the other side's types are taken, so an end never assembles its own
        // chunks.
        if (kind == ClipboardKind.Empty || !TransferTypes.IsFrom(frameType, TransferTypes.Other(_side))) return null;
        lock (_gate)
        {
            if (!_enabled) return null;
            // A chunk that fails to parse against the per-kind limit drops any partial body.
            if (!ClipChunk.TryParse(payload, TransferLimits.MaxClip(kind), out var chunk)) { _in = null; return null; }
            // A new id or type starts a new body, but only at offset 0; a stray middle chunk is
            // dropped.
            if (_in == null || chunk.Id != _inId || frameType != _inType)
            {
                _in = null;
                if (chunk.Offset != 0) return null;
                _inId = chunk.Id;
                _inType = frameType;
                _inTotal = chunk.Total;
                _inGot = 0;
                // The first buffer is capped at 64 KiB so a large claimed total is not allocated
                // before data arrives.
                _in = new byte[System.Math.Min(chunk.Total, 64 * 1024)];
            }
            else if (chunk.Total != _inTotal || chunk.Offset != _inGot)
            {
                _in = null;
                return null;
            }
            if (_inGot + chunk.Data.Length > _in.Length)
                System.Array.Resize(ref _in, (int)System.Math.Min(_inTotal, System.Math.Max(_in.Length * 2L, _inGot + chunk.Data.Length)));
            chunk.Data.Span.CopyTo(_in.AsSpan(_inGot));
            _inGot += chunk.Data.Length;
            if (_inGot < _inTotal) return null;
            var record = _in;
            _in = null;
            var content = kind == ClipboardKind.Text ? TextFrom(record) : ImageFrom(record);
            // An invalid body is dropped without touching _shared or the outgoing body.
            if (content == null) return null;
            _out = null; // the received body replaces whatever was still being sent
            return content;
        }
    }

    private ClipboardSnapshot? TextFrom(byte[] utf8)
    {
        string text;
        // The strict decoder throws on invalid UTF-8 so a broken body is rejected rather than
        // shown with replacement characters.
        try { text = CleanText(Strict.GetString(utf8)); }
        catch (ArgumentException) { return null; }
        if (text.Length == 0) return null;
        _shared = ClipFingerprint.OfText(text);
        _sharedApplied = true;
        return ClipboardSnapshot.OfText(text);
    }

    private ClipboardSnapshot? ImageFrom(byte[] png)
    {
        if (!PngInfo.TryRead(png, out var length, out var width, out var height)) return null;
        // The stored fingerprint covers only the bytes through IEND, matching what OnLocalChanged
        // hashes on read back.
        if (length != png.Length) png = png.AsSpan(0, length).ToArray();
        _shared = ClipFingerprint.OfImage(png);
        _sharedApplied = true;
        // Starts the echo window for a re-encoded read back.
        _imageAppliedAt = _clock();
        _imageApplied = (width, height);
        return ClipboardSnapshot.OfImage(png);
    }

    /// <summary>
    /// Writes received content to the system clipboard through the port; <c>false</c> when nothing was written.
    /// </summary>
    public static bool Apply(IClipboardPort port, ClipboardSnapshot content) => content.Kind switch
    {
        ClipboardKind.Text when content.Text is { Length: > 0 } text => port.SetText(text),
        ClipboardKind.Image when content.Png is { Length: > 0 } png => port.SetImage(png),
        _ => false
    };

    /// <summary>
    /// The content landed as the host clipboard: its fingerprint becomes the shared one right away,
    /// so reading it back is not taken for a local copy.
    /// </summary>
    public void NoteApplied(ClipboardSnapshot snapshot)
    {
        var print = Fingerprint(snapshot);
        if (print == null) return;
        lock (_gate)
        {
            _shared = print;
            _sharedApplied = true;
        }
    }

    /// <summary>
    /// Drops the fingerprint of a file list this end offered itself (not one that landed here),
    /// so the same files can be offered again.
    /// </summary>
    public void ForgetOffered()
    {
        lock (_gate)
        {
            // Only an offered file list is cleared: one that landed here stays, so reading it back
            // is still an echo.
            if (!_sharedApplied && _shared != null && _shared[0] == ClipFingerprint.Prefix(ClipboardKind.Files))
                _shared = null;
        }
    }

    public bool IsShared(ClipboardSnapshot snapshot)
    {
        var print = Fingerprint(snapshot);
        lock (_gate) return print != null && print == _shared;
    }

    /// <summary>
    /// Forgets the shared content — only if it is of the given kind, when one is given.
    /// </summary>
    public void Forget(ClipboardKind? only = null)
    {
        lock (_gate)
        {
            // With a kind given, a shared fingerprint of another kind is kept.
            if (only is { } kind && (_shared == null || _shared[0] != ClipFingerprint.Prefix(kind))) return;
            _shared = null;
            _imageAppliedAt = long.MinValue;
        }
    }

    public void Reset()
    {
        lock (_gate) DropPartials();
    }

    private void DropPartials()
    {
        // an outgoing body that was never completed is not shared content
        if (_out != null) _shared = null;
        _out = null;
        _in = null;
    }

    private static string? Fingerprint(ClipboardSnapshot snapshot)
    {
        switch (snapshot.Kind)
        {
            case ClipboardKind.Text:
                var text = CleanText(snapshot.Text);
                if (text.Length > 0) return ClipFingerprint.OfText(text);
                break;
            case ClipboardKind.Image:
                var png = snapshot.Png;
                if (png != null && PngInfo.TryRead(png, out var length, out _, out _))
                    return ClipFingerprint.OfImage(png.AsSpan(0, length));
                break;
            case ClipboardKind.Files:
                var paths = snapshot.Files;
                if (paths != null && paths.Count > 0) return ClipFingerprint.OfFiles(paths);
                break;
        }
        return null;
    }

    // text ends at the first NUL
    private static string CleanText(string? text)
    {
        // Null and empty both become the empty string, which the callers treat as nothing to
        // share.
        if (string.IsNullOrEmpty(text)) return "";
        var nul = text.IndexOf('\0');
        return nul >= 0 ? text.Substring(0, nul) : text;
    }

    private static readonly UTF8Encoding Strict = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}
