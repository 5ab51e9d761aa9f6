/*
 * Holds one image as a raw pixel buffer with its dimensions.
 */
using System;

namespace TorvaLin.Shared.Screen;

public sealed class RawFrame
{
    /// <summary>
    /// Starts as an empty array, not null.
    /// </summary>
    public byte[] Pixels = Array.Empty<byte>();
    public int Width, Height, Stride;
}
