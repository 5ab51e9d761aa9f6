namespace TorvaLin.Shared.Screen;

/// <summary>
/// JPEG for screen tiles — platform-specific codec. Input/output
/// BGRA with a byte stride; a bad frame throws and the tile is simply dropped.
/// </summary>
public interface IImageCodec
{
    /// <summary>bgra is BGRA rows of width with the given stride; quality 1..100.</summary>
    byte[] EncodeJpeg(ReadOnlySpan<byte> bgra, int width, int height, int stride, int quality);

    /// <summary>Decode into a caller-provided BGRA buffer (width*height*4).</summary>
    void DecodeJpeg(ReadOnlySpan<byte> jpeg, Span<byte> bgra, int width, int height, int stride);
}
