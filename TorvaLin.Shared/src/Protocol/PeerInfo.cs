namespace TorvaLin.Shared.Protocol;

/// <summary>Datos de un cliente conectado que el servidor expone.</summary>
public sealed class PeerInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Nota al cliente (al técnico se la puede editar). Vacía si no hay.</summary>
    public string Note { get; set; } = "";
    public string Host { get; set; } = "";
    /// <summary>
    /// Left out of ForTechnician along with Host.
    /// </summary>
    public string Address { get; set; } = "";   // HOST:PUERTO

    /// <summary>
    /// La ficha que ve un técnico: sin la IP ni la dirección de red de quien
    /// tiene delante.
    /// </summary>
    public PeerInfo ForTechnician() =>
        new() { Id = Id, Name = Name, Note = Note };

    /// <summary>
    /// Identidad corta del cliente para presentación operativa. No es seguridad ni
    /// una licencia: solo agrupa al mismo interlocutor dentro de la misma instalación.
    /// </summary>
    public static string NewClientId() =>
        "CLT-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(2));

    /// <summary>Mismo origen lógico → el mismo identificador durante la instalación.</summary>
    public static string ClientIdFrom(string seed)
    {
        // A null seed hashes like an empty string, so it always yields the same id.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(seed ?? ""));
        // The first 4 hex characters of the SHA-256 hash (2 bytes), in the same CLT-XXXX form as
        // NewClientId.
        return "CLT-" + Convert.ToHexString(hash)[..4];
    }
}
