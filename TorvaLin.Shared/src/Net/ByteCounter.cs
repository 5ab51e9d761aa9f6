namespace TorvaLin.Shared.Net;

/// <summary>Thread-safe running count of bytes carried.</summary>
public sealed class ByteCounter
{
    private long _value;

    public long Value => Interlocked.Read(ref _value);

    public void Add(long bytes) => Interlocked.Add(ref _value, bytes);
}
