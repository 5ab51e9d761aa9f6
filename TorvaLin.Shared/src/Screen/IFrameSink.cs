namespace TorvaLin.Shared.Screen;

/// <summary>
/// Destination for completed remote frames. Decoded tiles are blitted into it;
/// Present publishes a snapshot the renderer draws.
/// </summary>
public interface IFrameSink
{
    /// <summary>
    /// Reset sets the frame size; later Blit rectangles are expected to fit inside it.
    /// </summary>
    void Reset(int width, int height);

    /// <summary>Copy a BGRA tile (stride = row bytes of the source buffer) into r.</summary>
    void Blit(PxRect r, ReadOnlySpan<byte> bgra, int stride);

    /// <summary>
    /// Blits stay invisible until Present publishes the snapshot.
    /// </summary>
    void Present();
}
