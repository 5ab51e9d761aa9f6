using TorvaLin.Shared.Protocol;

namespace TorvaLin.Agent.Technician;

// ───────────────────────────────────────────── options / events / state ─────

// One hub's deliverable pending on this listener (Stage-2.md §3): who is knocking,
// and when the hub gives up on us. Id comes straight off the wire — unvalidated.
public sealed record IncomingRequest(string Id, PeerInfo Peer, DateTimeOffset Deadline);

// What the UI renders per discovered device (Stage-2.md §6 step 4). `Waiting`
// = server+device both selected but not yet connected; `Requested` = a §4.14 device
// request is pending for this device (no `device.open` ack or event yet — distinct
// from `Waiting`, which is "asking to connect", this is "asking the technician to mount");
// `NotShared` = present but `needsPermission` (not yet shared by its holder). Distinct from `Denied`.
public enum MountState { Offline, Waiting, Empty, Error, Mounting, Mounted, Available, NotShared, Requested, Denied }
