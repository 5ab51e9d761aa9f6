using TorvaLin.Shared.Protocol;

namespace TorvaLin.Agent.Technician;

// One row in the device list, at any device state — USB-Sharing server-watch passive listing —
// not requiring a `device.open` ("polling `device.list`
// every ~2 s" + "a client `device.request` from the 'Available' device distinct from 'Mounted', opening it").
// The panel renders `Want`/`Requested`/`Error` as asserted state
// — never `opening…`/`attached` (unmounted ≠ detached). `Requested` is per-device: a `device.request`
// (with an optional Sunshine/Moonlight request id) is sent that row stays `Available`
// with a control disabled until a `state.changed` (the server's denial — its own, relayed)
// or the holder's grant — after which the streaming session (our own connection) establishes (`'Mounting'`) the
// same way a `device.open` declaration would.
public sealed record DeviceView(
    DeviceInfo Info, bool Want, bool Mounted, bool Mounting, string? Error,
    bool Requested = false, bool Denied = false)
{
    // `MountState.Queued` — "a client `device.request` is pending for this device" in the spec's words —
    // is what the button reads instead of greying on any unmodelled reason (without
    // this an older server just greys).
    public MountState State => Mounted ? MountState.Mounted
        : Want && Requested && Info.NeedsPermission ? MountState.Queued
        : Want && !Info.Present ? MountState.WaitingForDevice // PC selected but device gone private
        : Want && Error is { } && !Mounting ? MountState.Failed // failed attempt, not "still mounting"
        : Want ? MountState.Mounting
        : !Info.NeedsPermission && !Info.Present ? MountState.Empty
        : !Info.NeedsPermission ? MountState.Available
        : !Denied ? MountState.NotShared : MountState.Denied;
}
