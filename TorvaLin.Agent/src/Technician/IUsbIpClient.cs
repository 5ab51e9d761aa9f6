namespace TorvaLin.Agent.Technician;

/// <summary>
/// The local USB/IP client: imports a device that a local listener offers and lets it go again.
/// </summary>
public interface IUsbIpClient
{
    /// <summary>The client tool is present on this PC.</summary>
    bool IsInstalled { get; }

    /// <summary>Imports <paramref name="busId"/> from host:port; returns the virtual hub port when known.</summary>
    Task<int?> AttachAsync(string host, int port, string busId, CancellationToken ct);

    /// <summary>Releases the import, by its hub port when given, else found by host, port and bus id.</summary>
    Task DetachAsync(string host, int port, string busId, int? vhciPort);
}
