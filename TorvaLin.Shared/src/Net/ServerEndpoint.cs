namespace TorvaLin.Shared.Net;

/// <summary>
/// A server to connect to, pinned by the SHA-256 fingerprint of its certificate (64 hex digits).
/// </summary>
public sealed record ServerEndpoint(string Host, int Port, string Fingerprint)
{
    /// <summary>Display name such as NODO-01; ServerConfig assigns it by position.</summary>
    public string Name { get; init; } = "";

    /// <summary>The label shown in logs and on the login screen: the name, or host:port without one.</summary>
    public override string ToString() => Name.Length > 0 ? Name : $"{Host}:{Port}";
}
