/*
 * Holds the host clipboard as one record whose Kind says which payload is set: text, file paths or
 * PNG bytes. The factories return the shared Empty instance for empty input, and null payloads are
 * left out of the JSON.
 */
using System.Text.Json.Serialization;

namespace TorvaLin.Shared.Screen;

/// <summary>Snapshot del portapapeles del host: texto, rutas o una imagen ya codificada.</summary>
public sealed record ClipboardSnapshot(
    [property: JsonPropertyName("kind")] ClipboardKind Kind,
    [property: JsonPropertyName("text"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Text = null,
    [property: JsonPropertyName("files"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Files = null,
    [property: JsonPropertyName("png"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] byte[]? Png = null)
{
    /// <summary>
    /// Every payload here is null; the factories return this instance rather than building a new
    /// empty snapshot.
    /// </summary>
    public static readonly ClipboardSnapshot Empty = new(ClipboardKind.Empty);

    /// <summary>
    /// Null and empty text both map to Empty.
    /// </summary>
    public static ClipboardSnapshot OfText(string text)
        => string.IsNullOrEmpty(text) ? Empty : new(ClipboardKind.Text, Text: text);

    /// <param name="png">Imagen ya en formato PNG.</param>
    public static ClipboardSnapshot OfImage(byte[] png)
        => png.Length == 0 ? Empty : new(ClipboardKind.Image, Png: png);

    /// <summary>
    /// An empty list maps to Empty; otherwise the list is stored as passed.
    /// </summary>
    public static ClipboardSnapshot OfFiles(IReadOnlyList<string> paths)
        => paths.Count == 0 ? Empty : new(ClipboardKind.Files, Files: paths);
}
