using System.Text.Json.Serialization;

// DTOs del canal nube de telemetría. Van en Shared —igual que el resto de DTOs— para que
// orquestador, cliente y técnico usen contratos idénticos sin duplicar serialización. Sólo
// tienen **primitivas .NET** como miembros: string y listas.
namespace TorvaLin.Shared;

/// <summary>
/// Ts is a string, so the timestamp format is whatever the producer chooses; System.Text.Json
/// writes it unchanged.
/// </summary>
public sealed record DiagLineDto(
    [property: JsonPropertyName("ts")] string Ts,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("session_id")] string? SessionId = null);

/// <summary>
/// Nullable members identify the sender per role; with default options, null values are written as
/// JSON null rather than omitted.
/// </summary>
public sealed record DiagBatchDto(
    [property: JsonPropertyName("stream_id")] string StreamId,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("tech_username")] string? TechUsername,
    [property: JsonPropertyName("client_name")] string? ClientName,
    [property: JsonPropertyName("client_id")] string? ClientId,
    [property: JsonPropertyName("session_id")] string? SessionId,
    [property: JsonPropertyName("machine")] string Machine,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("os_version")] string OsVersion,
    [property: JsonPropertyName("engine")] string Engine,
    [property: JsonPropertyName("lines")] System.Collections.Generic.IReadOnlyList<DiagLineDto> Lines);
