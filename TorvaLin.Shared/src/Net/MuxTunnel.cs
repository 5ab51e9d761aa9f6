/*
 * Runs many logical byte streams over one transport by framing each write with a type, a stream id
 * and a length. A single read loop parses the frames and sends each one to the matching MuxStream
 * through a map of stream ids; all outgoing frames, from streams and from control paths, pass
 * through one write gate. Per-stream credit-based flow control works both ways: a writer spends
 * window, and the reader returns WINDOW credit as it consumes. Close is one-shot and shared by
 * every failure path: a read error, a write error or timeout, a keepalive timeout, or the last
 * stream ending while the tunnel is draining.
 */
namespace TorvaLin.Shared.Net;

using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading.Channels;

/// <summary>
/// Minimal stream multiplexer: several logical full-duplex streams over one
/// transport. Frame: type (1) | stream id (4, big-endian) | length (4) | payload.
/// An incoming OPEN is handed to the onAccept callback, own streams are opened
/// via OpenStreamAsync. A lost transport closes every stream. The receive path
/// is a single reader, the send path is serialized.
/// </summary>
public sealed class MuxTunnel : IDisposable
{
    /// <summary>
    /// Wire values of the frame type byte; the read loop treats any other value as a desync and
    /// closes the tunnel.
    /// </summary>
    private const byte FrameOpen = 1, FrameData = 2, FrameFin = 3, FrameRst = 4,
                       FrameWindow = 5, FramePing = 6, FramePong = 7;
    /// <summary>
    /// 1 type byte + 4 stream-id bytes + 4 length bytes.
    /// </summary>
    private const int HeaderSize = 9;

    /// <summary>Limit of one DATA frame payload: larger writes are split on send.</summary>
    private const int MaxChunk = 32 * 1024;
    /// <summary>Receive safety limit: a larger length in a frame header means a corrupted stream.</summary>
    private const int MaxPayload = 64 * 1024;

    /// <summary>Initial per-stream send window (bytes): gives a throughput of roughly 30 MiB/s over a 70 ms RTT.</summary>
    private const int InitialWindow = 2 * 1024 * 1024;
    /// <summary>A WINDOW update (credit for consumed data) is sent once this much has been consumed.</summary>
    private const int WindowReplenish = 512 * 1024;
    /// <summary>Per-stream cap on received but unread bytes; a stream over it is reset.</summary>
    private const int MaxReceiveBuffered = 4 * 1024 * 1024;

    /// <summary>Keepalive: a PING is sent this often, and a partner silent for too long is dead.</summary>
    private static readonly TimeSpan KeepaliveInterval = TimeSpan.FromSeconds(15);

    private readonly Stream _transport;
    private readonly Func<Stream, Task>? _onAccept;
    private readonly ByteCounter? _bytesOut, _bytesIn;
    /// <summary>
    /// Set to the construction time so that silence is measured from the start, before any frame
    /// arrives; the read loop refreshes it on every frame, PONG included.
    /// </summary>
    private long _lastRxTicks = Environment.TickCount64;
    /// <summary>
    /// Starts at 0, so the first locally opened stream gets id 1.
    /// </summary>
    private int _nextStreamId;
    /// <summary>
    /// Set once by Close through Interlocked.Exchange; read with Volatile so every thread sees it.
    /// </summary>
    private int _closed;
    private int _draining;

    // Serializes writes of whole frames: sharing a NetworkStream between
    // concurrent streams must not interleave frames.
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Live streams by id, shared by the read loop, OpenStreamAsync, Close and MuxStream.Dispose;
    /// each removal site checks whether a draining tunnel just became empty.
    /// </summary>
    private readonly ConcurrentDictionary<uint, MuxStream> _streams = new();
    private readonly CancellationTokenSource _cts = new();

    public MuxTunnel(Stream transport, Func<Stream, Task>? onAccept = null,
        ByteCounter? bytesOut = null, ByteCounter? bytesIn = null)
    {
        _transport = transport;
        _onAccept = onAccept;
        _bytesOut = bytesOut;
        _bytesIn = bytesIn;
        // Both loops start here, so the transport must already be connected; the read loop's
        // finally ends in Close.
        _ = Task.Run(ReadLoopAsync);
        // Only the side without an accept callback sends PINGs; the accepting side just answers
        // them with PONG and watches for silence.
        _ = Task.Run(() => KeepaliveLoopAsync(sendPings: onAccept == null));
    }
    public bool IsClosed => Volatile.Read(ref _closed) != 0;
    public bool IsDraining => Volatile.Read(ref _draining) != 0;
    public int ActiveStreams => _streams.Count;
    public event Action? Closed;
    /// <summary>
    /// Marks the tunnel draining: OPENs from both sides are refused from now on, and the tunnel
    /// closes when its last stream is removed, or at once if none are open.
    /// </summary>
    public void RetireWhenIdle()
    {
        Interlocked.Exchange(ref _draining, 1);
        if (_streams.IsEmpty) Close();
    }
    /// <summary>
    /// Opens a new stream on the tunnel; throws <see cref="IOException"/> if the
    /// tunnel is closed or draining.
    /// </summary>
    public async Task<Stream> OpenStreamAsync(CancellationToken ct = default)
    {
        if (IsClosed || IsDraining) throw new IOException("El túnel está cerrado.");
        // Ids come from a wrapping int counter cast to uint: after int.MaxValue it continues at
        // 0x80000000 and climbs to uint.MaxValue; the next value, 0, is skipped.
        uint id = (uint)Interlocked.Increment(ref _nextStreamId);
        if (id == 0) id = (uint)Interlocked.Increment(ref _nextStreamId);
        var ms = new MuxStream(this, id);
        _streams[id] = ms;
        // Checked again after the insert because Close may have swept _streams between the first
        // check and the insert; a stream added after that sweep would never be aborted.
        if (IsClosed || IsDraining)
        {
            _streams.TryRemove(id, out _);
            ms.AbortFromTunnel();
            throw new IOException("El túnel está cerrado.");
        }
        // The OPEN frame has no payload; the peer rejects any OPEN that carries one.
        try { await SendControlAsync(FrameOpen, id, default, ct).ConfigureAwait(false); }
        catch
        {
            _streams.TryRemove(id, out _);
            ms.AbortFromTunnel();
            if (IsDraining && _streams.IsEmpty) Close();
            throw;
        }
        return ms;
    }

    public void Dispose() => Close();

    /// <summary>
    /// Cancelling _cts first stops the read loop, the keepalive loop and any in-flight frame write;
    /// the streams are then aborted, and Closed is raised last, with exceptions from its handlers
    /// swallowed.
    /// </summary>
    private void Close()
    {
        // One-shot.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        try { _cts.Cancel(); } catch { }
        Pipe.Close(_transport);
        foreach (var kv in _streams)
            if (_streams.TryRemove(kv.Key, out var ms)) ms.AbortFromTunnel();
        try { Closed?.Invoke(); } catch { }
    }

    private async Task KeepaliveLoopAsync(bool sendPings)
    {
        // The sender of PINGs hears a PONG about every 15 s, so 38 s allows roughly two missed
        // ticks; the answering side hears only the peer's PINGs and waits 52 s.
        var maxSilenceMs = sendPings ? 38_000 : 52_000;
        try
        {
            // Cancellation of _cts makes WaitForNextTickAsync throw, and the empty catch ends the
            // loop; a PING that fails to send also ends it, and the write path has already closed
            // the tunnel by then.
            using var timer = new PeriodicTimer(KeepaliveInterval);
            while (await timer.WaitForNextTickAsync(_cts.Token).ConfigureAwait(false))
            {
                if (IsClosed) return;
                if (Environment.TickCount64 - Volatile.Read(ref _lastRxTicks) > maxSilenceMs)
                { Close(); return; }
                if (sendPings)
                    await SendControlAsync(FramePing, 0, default, _cts.Token).ConfigureAwait(false);
            }
        }
        catch { }
    }

    private async Task ReadLoopAsync()
    {
        var header = new byte[HeaderSize];
        try
        {
            while (!IsClosed)
            {
                // Reading the whole header, and then the whole payload, keeps the frame boundaries
                // aligned; a short read or end of stream throws, which closes the tunnel through
                // finally.
                await _transport.ReadExactlyAsync(header, _cts.Token).ConfigureAwait(false);
                var type = header[0];
                var streamId = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(1));
                var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(5));
                // Checks the length before allocating, so a garbled header cannot cause a huge
                // allocation; the loop exits and finally closes the tunnel.
                if (length < 0 || length > MaxPayload) break;   // corrupted stream
                var payload = length == 0 ? Array.Empty<byte>() : new byte[length];
                if (length > 0) await _transport.ReadExactlyAsync(payload, _cts.Token).ConfigureAwait(false);
                Volatile.Write(ref _lastRxTicks, Environment.TickCount64);

                switch (type)
                {
                    // An OPEN is refused with RST when this side has no acceptor, the frame has a
                    // payload, or the tunnel is closing or draining.
                    case FrameOpen:
                        if (_onAccept == null || length != 0 || IsClosed || IsDraining)
                        {
                            _ = SendControlFireAndForgetAsync(FrameRst, streamId);
                            break;
                        }
                        var rms = new MuxStream(this, streamId);
                        // A duplicate id is refused without touching the stream that already holds
                        // that id in the map.
                        if (!_streams.TryAdd(streamId, rms))
                        { rms.AbortFromTunnel(); _ = SendControlFireAndForgetAsync(FrameRst, streamId); break; }
                        // Same check as in OpenStreamAsync: Close or RetireWhenIdle may have run
                        // after the first check, and a stream added after Close's sweep would be
                        // left behind.
                        if (IsClosed || IsDraining)
                        {
                            if (_streams.TryRemove(streamId, out _)) rms.AbortFromTunnel();
                            _ = SendControlFireAndForgetAsync(FrameRst, streamId);
                            break;
                        }
                        // Not awaited, so a slow handler never holds up the read loop.
                        _ = AcceptAsync(rms);
                        break;
                    case FrameData:
                        // A full receiver must not stop the PING/PONG pump shared by
                        // every stream. Reset only the one leg that exceeded budget.
                        if (length > 0) _bytesIn?.Add(length);
                        // DATA for an unknown id is counted and dropped; the stream is reset only
                        // when EnqueueData reports that its unread buffer is over the cap.
                        if (_streams.TryGetValue(streamId, out var target) && !target.EnqueueData(payload)
                            && _streams.TryRemove(streamId, out _))
                        {
                            target.OnRemoteRst();
                            _ = SendControlFireAndForgetAsync(FrameRst, streamId);
                            if (IsDraining && _streams.IsEmpty) Close();
                        }
                        break;
                    case FrameFin:
                        // FIN leaves the stream in the map: this only ends its receive side, and
                        // writes can go on until it is disposed or reset.
                        if (_streams.TryGetValue(streamId, out var msFin)) msFin.MarkRemoteFin();
                        break;
                    case FrameRst:
                        if (_streams.TryRemove(streamId, out var msRst))
                        {
                            msRst.OnRemoteRst();
                            if (IsDraining && _streams.IsEmpty) Close();
                        }
                        break;
                    case FrameWindow:
                        // A WINDOW frame must carry exactly a 4-byte big-endian credit; a zero or
                        // negative credit is ignored.
                        if (length == 4 && _streams.TryGetValue(streamId, out var msWin))
                        {
                            var credit = BinaryPrimitives.ReadInt32BigEndian(payload);
                            if (credit > 0) msWin.AddSendWindow(credit);
                        }
                        break;
                    case FramePing:
                        _ = SendControlFireAndForgetAsync(FramePong, 0);
                        break;
                    case FramePong:
                        break;
                    default:
                        return;   // unknown frame — desync, close
                }
            }
        }
        catch { /* transport is lost */ }
        finally { Close(); }
    }

    /// <summary>
    /// Disposing in finally ends the stream whether the handler returns or throws; Dispose sends
    /// RST unless the peer reset the stream first.
    /// </summary>
    private async Task AcceptAsync(MuxStream ms)
    {
        try { await _onAccept!(ms).ConfigureAwait(false); }
        catch { /* stream handling failed — the MuxStream is closed below via Dispose */ }
        finally { ms.Dispose(); }
    }

    /// <summary>
    /// Sends a control frame without the caller waiting for it; send errors are ignored.
    /// </summary>
    private Task SendControlFireAndForgetAsync(byte type, uint streamId, int? windowCredit = null)
    {
        if (IsClosed) return Task.CompletedTask;
        // WINDOW credit is sent as a 4-byte big-endian payload; every other control frame goes out
        // empty.
        if (windowCredit is int wc)
        {
            var p = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(p, wc);
            return SendSafeAsync(type, streamId, p);
        }
        return SendSafeAsync(type, streamId, ReadOnlyMemory<byte>.Empty);
    }

    private async Task SendSafeAsync(byte type, uint streamId, ReadOnlyMemory<byte> payload)
    {
        try { await SendControlAsync(type, streamId, payload, CancellationToken.None).ConfigureAwait(false); }
        catch { /* transport closed: the read loop closes the tunnel */ }
    }

    /// <summary>
    /// Writes one frame under the tunnel-wide write gate.
    /// </summary>
    private async Task SendControlAsync(byte type, uint streamId, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // The caller's token only cancels waiting for the gate; the frame write itself runs under
        // its own 20-second timeout.
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked under the gate, because Close may have run while this call was waiting for
            // it.
            if (IsClosed) throw new IOException("El túnel está cerrado.");
            await WriteFrameLockedAsync(type, streamId, payload).ConfigureAwait(false);
        }
        finally { _writeGate.Release(); }
    }

    private async Task WriteFrameLockedAsync(byte type, uint streamId, ReadOnlyMemory<byte> payload)
    {
        var frameLen = HeaderSize + payload.Length;
        // The pool may return a larger array, so only frameLen bytes are written.
        var buf = ArrayPool<byte>.Shared.Rent(frameLen);
        try
        {
            buf[0] = type;
            BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(1), streamId);
            BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(5), payload.Length);
            if (!payload.IsEmpty) payload.Span.CopyTo(buf.AsSpan(HeaderSize));
            // A partner that stops reading must not wedge us forever: the write
            // gate is global, so one unbounded write would freeze the whole tunnel.
            using var writeCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            // Frames that wait for the gate do not count toward these 20 s, because the timer
            // starts just before this frame is written.
            writeCts.CancelAfter(TimeSpan.FromSeconds(20));
            await _transport.WriteAsync(buf.AsMemory(0, frameLen), writeCts.Token).ConfigureAwait(false);
            await _transport.FlushAsync(writeCts.Token).ConfigureAwait(false);
        }
        catch { Close(); throw; }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }

    /// <summary>Logical stream of a multiplexed tunnel: Stream over DATA/FIN/RST frames.</summary>
    private sealed class MuxStream : Stream
    {
        /// <summary>
        /// Back-reference used to send frames, read tunnel state and remove itself from the tunnel
        /// map.
        /// </summary>
        private readonly MuxTunnel _tunnel;
        private readonly uint _id;
        /// <summary>
        /// Receive queue of DATA payloads: the read loop is the only writer, and completing the
        /// queue (FIN, RST, abort or dispose) makes reads return 0 once it is empty.
        /// </summary>
        private readonly Channel<byte[]> _rx = Channel.CreateUnbounded<byte[]>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });

        private readonly object _sendLock = new();
        /// <summary>
        /// Bytes this side may still send before the peer returns credit; it only changes under
        /// _sendLock.
        /// </summary>
        private long _sendWindow = InitialWindow;
        /// <summary>
        /// One waiter shared by all writers blocked on an empty window; credit or an abort
        /// completes it, and every woken writer checks the window again.
        /// </summary>
        private TaskCompletionSource? _windowWaiter;
        private bool _sendClosed;

        private byte[]? _cur; private int _curOffset;   // unread remainder of a received chunk
        private int _consumedSinceWindow;
        /// <summary>
        /// Bytes queued but not yet read, compared with MaxReceiveBuffered in EnqueueData and
        /// lowered in ReadAsync.
        /// </summary>
        private long _rxBuffered;
        /// <summary>
        /// _remoteReset suppresses the RST that Dispose would otherwise send; _disposed makes
        /// Dispose one-shot.
        /// </summary>
        private int _remoteReset, _disposed;

        public MuxStream(MuxTunnel tunnel, uint id) { _tunnel = tunnel; _id = id; }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// Returns false only when the unread total would exceed 4 MiB; empty data, or data
        /// arriving after dispose, is dropped and reported as accepted.
        /// </summary>
        public bool EnqueueData(byte[] data)
        {
            if (data.Length == 0 || Volatile.Read(ref _disposed) != 0) return true;
            if (Interlocked.Add(ref _rxBuffered, data.Length) > MaxReceiveBuffered) return false;
            _rx.Writer.TryWrite(data);
            return true;
        }
        /// <summary>
        /// Half-close: queued chunks can still be read, after which ReadAsync returns 0.
        /// </summary>
        public void MarkRemoteFin() => _rx.Writer.TryComplete(null);
        public void OnRemoteRst()
        {
            Interlocked.Exchange(ref _remoteReset, 1);
            _rx.Writer.TryComplete(null);
            AbortWriters();
        }
        public void AbortFromTunnel()
        {
            Interlocked.Exchange(ref _remoteReset, 1);
            _rx.Writer.TryComplete(null);
            AbortWriters();
        }

        /// <summary>
        /// Called from the read loop for each WINDOW frame; it adds the credit and wakes any
        /// blocked writer.
        /// </summary>
        public void AddSendWindow(int credit)
        {
            lock (_sendLock)
            {
                _sendWindow += credit;
                var w = _windowWaiter; _windowWaiter = null;
                w?.TrySetResult();
            }
        }

        /// <summary>
        /// Makes each later write throw and wakes a blocked writer so that it sees _sendClosed.
        /// </summary>
        private void AbortWriters()
        {
            lock (_sendLock)
            {
                _sendClosed = true;
                var w = _windowWaiter; _windowWaiter = null;
                w?.TrySetResult();
            }
        }

        public override void Flush() { }
        public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        /// <summary>
        /// Sync-over-async: blocks the calling thread until data arrives or the stream ends.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
            => ReadAsync(buffer.AsMemory(offset, count), default).AsTask().GetAwaiter().GetResult();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (buffer.IsEmpty) return 0;
            while (true)
            {
                var cur = _cur;
                // A leftover chunk is served first, so one DATA payload can be spread over several
                // small reads.
                if (cur != null && _curOffset < cur.Length)
                {
                    var n = Math.Min(buffer.Length, cur.Length - _curOffset);
                    cur.AsSpan(_curOffset, n).CopyTo(buffer.Span);
                    _curOffset += n;
                    if (_curOffset >= cur.Length) _cur = null;

                    Interlocked.Add(ref _rxBuffered, -n);
                    _consumedSinceWindow += n;
                    // Credit is returned in batches: with 32 KiB reads, the 16th read reaches
                    // 524288 bytes and sends one WINDOW frame with that credit; the counter then
                    // starts again from 0.
                    if (_consumedSinceWindow >= WindowReplenish && Volatile.Read(ref _disposed) == 0 && !_tunnel.IsClosed)
                    {
                        var credit = _consumedSinceWindow; _consumedSinceWindow = 0;
                        _tunnel.SendControlFireAndForgetAsync(FrameWindow, _id, credit);
                    }
                    return n;
                }

                // Returns false only once the channel is completed and empty, so FIN, RST and
                // tunnel loss all look like end of stream here.
                if (!await _rx.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false)) return 0;
                while (_rx.Reader.TryRead(out var chunk))
                {
                    if (chunk.Length == 0) continue;
                    _cur = chunk; _curOffset = 0;
                    break;
                }
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
            => WriteAsync(buffer.AsMemory(offset, count), default).AsTask().GetAwaiter().GetResult();

        /// <summary>
        /// Splits the buffer into DATA frames, each limited by the 32 KiB chunk size and by the
        /// remaining window: a 100 KiB write with a full window goes out as 32768, 32768, 32768 and
        /// 4096 bytes.
        /// </summary>
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                int grant = 0;
                Task? windowWait = null;
                lock (_sendLock)
                {
                    if (_sendClosed || Volatile.Read(ref _disposed) != 0 || _tunnel.IsClosed)
                        throw new IOException("Subcanal cerrado.");
                    // The window is taken under the lock before sending, so concurrent writers on
                    // one stream never spend the same credit twice.
                    if (_sendWindow > 0)
                    {
                        grant = (int)Math.Min(buffer.Length - offset, Math.Min(MaxChunk, _sendWindow));
                        _sendWindow -= grant;
                    }
                    else
                    {
                        _windowWaiter ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        windowWait = _windowWaiter.Task;
                    }
                }

                if (windowWait != null)
                {
                    // The caller's token can cancel this wait; after a wake-up the loop checks for
                    // closure and the window again.
                    await windowWait.WaitAsync(cancellationToken).ConfigureAwait(false);
                    continue;
                }

                try { await _tunnel.SendControlAsync(FrameData, _id, buffer.Slice(offset, grant), cancellationToken).ConfigureAwait(false); }
                catch
                {
                    // A canceled or failed write must not burn flow-control credit
                    // forever: give it back, so later writers are never wedged.
                    lock (_sendLock) { _sendWindow += grant; var w = _windowWaiter; _windowWaiter = null; w?.TrySetResult(); }
                    throw;
                }
                // Counted only after the frame was written.
                _tunnel._bytesOut?.Add(grant);
                offset += grant;
            }
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // Stream.Dispose can be reached twice (from the accept handler and from AcceptAsync),
            // so only the first call acts.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _tunnel._streams.TryRemove(_id, out _);
            _rx.Writer.TryComplete(null);
            AbortWriters();
            // No RST is sent when the peer reset the stream, the tunnel aborted it (both set
            // _remoteReset), or the tunnel is already closed.
            if (Volatile.Read(ref _remoteReset) == 0 && !_tunnel.IsClosed)
                _tunnel.SendControlFireAndForgetAsync(FrameRst, _id);
            if (_tunnel.IsDraining && _tunnel._streams.IsEmpty) _tunnel.Close();
            base.Dispose(disposing);
        }
    }
}
