/*
 * Holds the customer agent's settings and a few small records for screen requests, local USB
 * devices and device requests. The server list and the USB/IP host are required constructor
 * arguments; every other setting is init-only and has a default or is null when not given.
 */
using TorvaLin.Agent.Customer.Screen;
using TorvaLin.Agent.Customer.Workspace;
using TorvaLin.Shared;
using TorvaLin.Shared.Net;
using TorvaLin.Shared.Screen;
using TorvaLin.Shared.UsbIp;

namespace TorvaLin.Agent.Customer;

public sealed record CustomerOptions(IReadOnlyList<ServerEndpoint> Servers, IUsbIpHost Host)
{
    /// <summary>
    /// Init-only properties mean a changed copy is made with a with-expression, and unset timings
    /// keep these defaults.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);
    public string MachineName { get; init; } = Environment.MachineName;
    public string AppVersion { get; init; } = BuildInfo.Version;
    public string? DeviceId { get; init; }
    public TimeSpan ReleaseGrace { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan EmptyPortGrace { get; init; } = TimeSpan.FromSeconds(90);
    public bool AutoSharePhones { get; init; } = true;
    /// <summary>
    /// The screen, input, workspace, clipboard and transfer services stay null unless the caller
    /// supplies them.
    /// </summary>
    public IScreenCapturer? Screen { get; init; }
    public IImageCodec? Codec { get; init; }
    public IInputInjector? Input { get; init; }
    public IWorkspaceSessionService? Maintenance { get; init; }
    public IScreenActions? Actions { get; init; }
    public IClipboardPort? Clipboard { get; init; }
    public ITransferFiles? TransferFiles { get; init; }
    public CustomerTransferFolders? TransferFolders { get; init; }
    public ITransferShell? TransferShell { get; init; }
    public TimeSpan ScreenAskTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan ScreenIdleTimeout { get; init; } = TimeSpan.FromSeconds(30);
}

public sealed record ScreenAsk(string Mode);

public sealed record LocalDeviceView(
    string BusId, string Vid, string Pid, string Description, bool Present, bool Shared,
    bool Phone, bool Working, bool InUse)
{
    /// <summary>
    /// An empty Vid gives "—"; otherwise Vid "1d6b" and Pid "0002" give "1D6B:0002".
    /// </summary>
    public string VidPid => Vid.Length > 0 ? (Vid + ":" + Pid).ToUpperInvariant() : "—";
}

public sealed record DeviceRequest(string BusId, string Vid, string Pid, string Description);
