namespace TorvaLin.Shared.Protocol;

/// <summary>
/// Lectura de la calidad del enlace, ya lista para enseñar: un texto y su tono.
/// Es lo que todas las interfaces pintan igual (el punto de color de la union,
/// el desplegable del login, los mensajes de trabajo).
/// </summary>
public sealed record LinkSnapshot(int? LatencyMs, int JitterMs, int LossPercent, int Level, string Text, string Tone)
{
    /// <summary>
    /// Built anew on each access so the text follows the current language.
    /// </summary>
    public static LinkSnapshot None => new(null, 0, 0, 0, Shared.Text.T("link.nodata"), "idle");

    /// <summary>"12 ms" o "—" si no hay lectura aún. Lo pinta la interfaz, no se guarda.</summary>
    public string LatencyText => LatencyMs is int ms ? $"{ms} ms" : "—";
}
