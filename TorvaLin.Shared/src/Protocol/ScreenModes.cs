namespace TorvaLin.Shared.Protocol;

/// <summary>
/// Valores del campo <c>mode</c> de la petición de pantalla.
/// </summary>
public static class ScreenModes
{
    public const string View = "view";

    /// <summary>Control remoto: el técnico teclea y pincha dentro del stream.</summary>
    public const string Control = "control";

    /// <summary>
    /// Case-sensitive and null-rejecting: any value other than these two is invalid.
    /// </summary>
    public static bool IsValid(string? mode) => mode == View || mode == Control;
}
