namespace TorvaLin.Shared.Net;

/// <summary>The server list the client uses.</summary>
public static class ServerList
{
    /// <summary>
    /// The built-in entries only, in order. Nothing is read from disk or the environment, so no
    /// file or variable can redirect the client (see ServerConfig).
    /// </summary>
    public static IReadOnlyList<ServerEndpoint> Load(IEnumerable<ServerEndpoint> builtIn) => [.. builtIn];
}
