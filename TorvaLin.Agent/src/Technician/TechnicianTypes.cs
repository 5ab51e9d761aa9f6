using TorvaLin.Shared.Protocol;

namespace TorvaLin.Agent.Technician;

// ───────────────────────────────────────────── options / events / state ─────

// One hub's deliverable pending on this listener: who is knocking,
// and when the hub gives up on us. Id comes straight off the wire — unvalidated.
public sealed record IncomingRequest(string Id, PeerInfo Peer, DateTimeOffset Deadline);

// What the UI renders per discovered device. `WaitingForDevice`
// = server+device both selected but not yet connected; `Queued` = a device
// request is pending for this device (no `device.open` ack or event yet — distinct
// from `WaitingForDevice`, which is "asking to connect", this is "asking the technician to mount");
// `NotShared` = present but `needsPermission` (not yet shared by its holder). Distinct from `Denied`.
public enum MountState { Offline, WaitingForDevice, Empty, Failed, Mounting, Mounted, Available, NotShared, Queued, Denied }

// State of the link to the server.
public enum LinkState { Disconnected, Connecting, Online }

// Where a session's live-screen pane is: nothing, asked and waiting for the customer, accepted
// and dialling the channel, or showing the picture.
public enum ScreenPhase { None, Asking, Opening, Viewing }

// Which local tool the console runs.
public enum ConsoleTool { Adb, Fastboot }

// Why a console command may or may not run; only Ready starts the tool.
public enum ConsolePlanStatus { Ready, Empty, Busy, BlockedTool, BlockedShell, BlockedLogcat, NoTarget, AmbiguousTarget, DaemonFailed }
