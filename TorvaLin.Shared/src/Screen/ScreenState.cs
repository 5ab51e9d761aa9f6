namespace TorvaLin.Shared.Screen;

/// <summary>Estado de pantalla remota en bruto — payload binario, no JSON.</summary>
public readonly record struct ScreenState(byte Code, byte Aux = 0)
{
    public const byte Live = 0;
    public const byte SecurePause = 1;   // cara de UAC / pantalla protegida
    public const byte ControlOn = 3;
    public const byte ControlOff = 4;
    public const byte Ending = 5;

    public const int Size = 2;
    public byte[] ToBytes() => [Code, Aux];
    /// <summary>
    /// Needs at least Size bytes; any extra bytes after the first two are ignored, and on failure
    /// the out value is the default (Code 0, Aux 0).
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> p, out ScreenState s)
    {
        s = default;
        if (p.Length < Size) return false;
        s = new(p[0], p[1]);
        return true;
    }
}
