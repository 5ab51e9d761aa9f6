using TorvaLin.Shared.Net;

namespace TorvaLin.Shared;

/// <summary>
/// The fixed operator control plane: the servers the client connects to, presented as NODO-01, NODO-02, ….
///
/// <para><b>The server endpoints are hard-wired</b> (cert-pin lock — no reading from disk, no writable
/// field); each one is pinned by the SHA-256 fingerprint of its certificate.</para>
/// </summary>
public static class ServerConfig
{
    /// <summary>The product website — the default base address of the news feed.</summary>
    public const string Website = "https://www.product.example";

    // The built-in server, with its pinned certificate fingerprint.
    public static readonly ServerEndpoint[] BuiltIn = new ServerEndpoint[]
    {
        new("relay.product.example", 7443, "1ca2f4b46334443efb1c964e3c73adf6891533f17dbb4e8f25581ae0edafae58"),
    };

    /// <summary>
    /// The configured servers, named NODO-01, NODO-02, … in order. There is no environment override:
    /// a mistyped or typo-squat env var must not silently redirect the client.
    /// </summary>
    public static IReadOnlyList<ServerEndpoint> Servers
    {
        get
        {
            ServerEndpoint? env = FromEnvironment();
            // FromEnvironment always returns null, so the list always comes from ServerList.Load
            // over the built-in entries.
            ServerEndpoint[] list = env != null ? new[] { env } : ServerList.Load(BuiltIn).ToArray();
            // Names are reassigned by position, so any name loaded with an entry is replaced; the
            // first becomes NODO-01.
            for (int i = 0; i < list.Length; i++) list[i] = list[i] with { Name = $"NODO-{i + 1:00}" };
            return list;
        }
    }

    /// <summary>
    /// Always null; this keeps environment variables from ever supplying a server.
    /// </summary>
    private static ServerEndpoint? FromEnvironment() => null;

    /// <summary>True when every configured server still has a placeholder address or key
    /// (not substituted before distribution).</summary>
    public static bool IsPlaceholder => Servers.All(s =>
        s.Host.StartsWith("TU_", StringComparison.Ordinal) || (s.Fingerprint ?? "").StartsWith("PEGA_", StringComparison.Ordinal));
}
