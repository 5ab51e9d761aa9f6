using TorvaLin.Shared;
using TorvaLin.Shared.Net;
using TorvaLin.Shared.Screen;

namespace TorvaLin.Agent.Technician;

// unopinionated about paths, transport, etc. Defaults match an
// unconfigured appsettings: accept loop on, WS /hub discovery via ServerEndpoint,
// retry every 3 s, and WaitingEmpty/Empty flips after 90 s over still-empty
// listeners. UsbIp may be a NoopUsbIpClient on platforms without usbip.
public sealed record TechnicianOptions(
    IReadOnlyList<ServerEndpoint> Servers,
    string Token,
    string Hwid,
    IUsbIpClient UsbIp)
{
    /// <summary>
    /// Defaults to true, so the accept loop runs unless configuration turns it off.
    /// </summary>
    public bool Accepting { get; init; } = true;                             // watch-mode defines; polling
    public string ListenHost { get; init; } = "127.0.0.1";                   // a server runs on the same PC
    /// <summary>
    /// Each server takes its own port at an offset from this base; with the default, the first
    /// server listens on 32400.
    /// </summary>
    public int BasePort { get; init; } = 32400;                              // offsets 0/+1/+2 per server
    // A server that failed "retried exactly every 3 s", not reconnect-with-backoff.
    public TimeSpan RetryInterval { get; init; } = TimeSpan.FromSeconds(3);
    /// <summary>
    /// After this long with listeners still empty, Waiting rows flip to Empty.
    /// </summary>
    public TimeSpan EmptyWaitTimeout { get; init; } = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Every Hello and every watch beat sends this, so by default the agent reports the build's own
    /// version.
    /// </summary>
    public string AppVersion { get; init; } = BuildInfo.Version;             // sent in every Hello and every watch beat
    public IImageCodec? Codec { get; init; }                                 // forwarded into AgentSession for the embedded viewer
    public ITransferFiles? TransferFiles { get; init; }                      // ditto
    public IClipboardPort? Clipboard { get; init; }                          // ditto — see StreamEngine
    /// <summary>
    /// Null means the downloads go to $HOME/Downloads.
    /// </summary>
    public string? DownloadsFolder { get; init; }                            // null → $HOME/Downloads
}
