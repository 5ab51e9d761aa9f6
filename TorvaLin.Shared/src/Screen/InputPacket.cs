namespace TorvaLin.Shared.Screen;

// Un toque de ratón o una tecla de la pantalla mandada.
public readonly record struct MouseInput(byte Kind, byte Button, ushort X, ushort Y,
    short Delta)
{
    /// <summary>
    /// Values for Kind; Delta only carries meaning for the two wheel kinds.
    /// </summary>
    public const byte Move = 0, Down = 1, Up = 2, Wheel = 3, HWheel = 4;
}

/// <summary>
/// Vk and Scan both travel; Extended marks the extended-key form of the key.
/// </summary>
public readonly record struct KeyInput(bool Down, bool Extended, ushort Vk, ushort Scan);
