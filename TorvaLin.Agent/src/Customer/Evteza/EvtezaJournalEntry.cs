namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>
/// What a device had before WinUSB was bound to it, saved before the driver is touched so a
/// later purge can put it back: the original service (null when unknown) and the interface GUIDs.
/// </summary>
/// <param name="AddedInterfaceGuids">The agent's interface GUID was (or will be) written, so the
/// previous GUIDs are written back on restore.</param>
/// <param name="DriverSnapshotFresh">The snapshot was read from the untouched device just now.</param>
public sealed record EvtezaJournalEntry(
    string InstanceId,
    string BusId,
    string? OriginalService,
    string[]? PreviousInterfaceGuids,
    bool AddedInterfaceGuids = true,
    bool DriverSnapshotFresh = false);
