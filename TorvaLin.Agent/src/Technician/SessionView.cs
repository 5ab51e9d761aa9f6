using TorvaLin.Shared.Protocol;

namespace TorvaLin.Agent.Technician;

/// <summary>Read-model of a paired session for the Activity tab.</summary>
public sealed record SessionView(
    string Id,
    PeerInfo Peer,
    DateTimeOffset Started,
    int LocalPort,
    IReadOnlyList<DeviceView> Devices)
{
    /// <summary>Whether the Screen tab availability predicate is satisfied.</summary>
    public bool ScreenAllowed { get; init; }

    /// <summary>Whether the input-control path is permitted by the
    /// receiver-consent matrix.</summary>
    public bool ScreenControlAllowed { get; init; }

    /// <summary>Where the live-screen pane is right now.</summary>
    public ScreenPhase Screen { get; init; } = ScreenPhase.None;
}
