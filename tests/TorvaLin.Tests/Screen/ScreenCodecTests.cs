using TorvaLin.Shared.Screen;
using Xunit;

namespace TorvaLin.Tests.Screen;

public class ScreenCodecTests
{
    // "JPEG" that is just the BGRA rows, so decoding gives the exact pixels back.
    private sealed class RawCodec : IImageCodec
    {
        public byte[] EncodeJpeg(ReadOnlySpan<byte> bgra, int width, int height, int stride, int quality)
        {
            var o = new byte[width * height * 4];
            for (int y = 0; y < height; y++) bgra.Slice(y * stride, width * 4).CopyTo(o.AsSpan(y * width * 4));
            return o;
        }

        public void DecodeJpeg(ReadOnlySpan<byte> jpeg, Span<byte> bgra, int width, int height, int stride)
        {
            for (int y = 0; y < height; y++) jpeg.Slice(y * width * 4, width * 4).CopyTo(bgra.Slice(y * stride));
        }
    }

    private sealed class Canvas : IFrameSink
    {
        public byte[] Pixels = [];
        private int _w;
        public void Reset(int width, int height) { _w = width; Pixels = new byte[width * height * 4]; }
        public void Blit(PxRect r, ReadOnlySpan<byte> bgra, int stride)
        {
            for (int y = 0; y < r.H; y++) bgra.Slice(y * stride, r.W * 4).CopyTo(Pixels.AsSpan(((r.Y + y) * _w + r.X) * 4));
        }
        public void Present() { }
    }

    [Fact]
    public void EncodedFramesDecodeToTheSamePixels()
    {
        // 192×70: a solid tile, a two-colour (flat) tile, a noisy (photo) tile, and a short bottom row.
        const int w = 192, h = 70;
        var frame = new RawFrame { Width = w, Height = h, Stride = w * 4, Pixels = new byte[w * h * 4] };
        var rnd = new Random(3);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var p = frame.Pixels.AsSpan((y * w + x) * 4, 4);
                if (x < 64) { p[0] = 10; p[1] = 20; p[2] = 30; }
                else if (x < 128) p[0] = p[1] = p[2] = (byte)((x + y) % 2 * 200);
                else rnd.NextBytes(p[..3]);
                p[3] = 255;
            }
        long now = 0;
        var encoder = new ScreenEncoder(new RawCodec(), () => now);
        var decoder = new ScreenDecoder(new RawCodec());
        var canvas = new Canvas();
        decoder.Configure(w, h);
        canvas.Reset(w, h);

        var key = encoder.Encode(frame, key: true, quality: 60, byteBudget: 1 << 20);
        Assert.True(ScreenFrame.TryParse(key.ToBytes(), out var parsed));
        Assert.True(parsed!.IsKey);
        Assert.Contains(parsed.Rects, r => r.Encoding == ScreenEncoding.Solid);
        Assert.Contains(parsed.Rects, r => r.Encoding == ScreenEncoding.ZRgb);
        decoder.Apply(parsed, canvas);
        Assert.Equal(frame.Pixels, canvas.Pixels);

        // Nothing changed: nothing to send, and nothing to refine before RefineAfterMs.
        Assert.Empty(encoder.Encode(frame, false, 60, 1 << 20).Rects);
        Assert.Null(encoder.Refine(1 << 20));
        now = ScreenEncoder.RefineAfterMs;
        var refine = encoder.Refine(1 << 20)!;
        Assert.True(refine.IsRefine);
        Assert.All(refine.Rects, r => Assert.Equal(ScreenEncoding.Jpeg, r.Encoding));
        Assert.True(ScreenFrame.TryParse(refine.ToBytes(), out parsed));
        decoder.Apply(parsed!, canvas);
        Assert.Equal(frame.Pixels, canvas.Pixels);
        Assert.Null(encoder.Refine(1 << 20));
    }

    [Fact]
    public void RateControllerWaitsForAcksAndBacksOffOnQueueing()
    {
        var rate = new ScreenRateController();
        int budget = rate.FrameBudgetBytes;
        // Two full frames fill the flight; the third waits for an ack.
        Assert.True(rate.CanSend(0));
        rate.OnSent(1, budget, 0);
        rate.OnSent(2, budget, 100);
        Assert.False(rate.CanSend(1000));
        // An ack for an unknown frame changes nothing; a real one frees the flight up to it.
        rate.OnAck(new ScreenAck(9, 0, 0), 150);
        Assert.Equal(2, rate.InFlight);
        rate.OnAck(new ScreenAck(2, 0, 0), 200);
        Assert.Equal(0, rate.InFlight);
        Assert.True(rate.CanSend(1000));

        // Round trips far above the best one seen read as congestion: the rate drops.
        int before = rate.BudgetBps;
        rate.OnSent(3, 1000, 2000);
        rate.OnAck(new ScreenAck(3, 0, 0), 2050);
        rate.OnSent(4, 1000, 3000);
        rate.OnAck(new ScreenAck(4, 0, 0), 3900);
        Assert.True(rate.BudgetBps < before);
    }
}
