using TorvaLin.Shared.Net;

namespace TorvaLin.Shared.Protocol;

/// <summary>
/// Nodo de datos del panel principal: el servidor le pasa identidad, llamada y
/// los accesos, y le abre el túnel.
/// </summary>
public sealed class DataNode
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    /// <summary>
    /// 7443 is the default whenever the port is not given.
    /// </summary>
    public int Port { get; set; } = 7443;
    /// <summary>
    /// Passed through to ServerEndpoint unchanged along with host and port.
    /// </summary>
    public string Fingerprint { get; set; } = "";

    /// <summary>Como cualquier otro servidor: el mismo cliente le conecta.</summary>
    public ServerEndpoint ToEndpoint() => new(Host, Port, Fingerprint) { Name = Name };
}
