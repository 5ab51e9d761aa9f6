using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>
/// The customer USB engine's access to this machine's devices: enumeration, WinUSB binding and
/// restore, and sessions that carry the transfers. Windows only (<see cref="Win32EvtezaBackend"/>).
/// </summary>
public interface IEvtezaBackend
{
    IReadOnlyList<EvtezaDeviceNode> EnumerateDevices(CancellationToken ct);

    /// <summary>The snapshot to journal before the driver is touched; null when the device cannot be read.</summary>
    EvtezaJournalEntry? PrepareJournalEntry(string instanceId, string busId);

    EvtezaBindResult BindWinUsb(string instanceId, string expectedVid, string expectedPid, CancellationToken ct);

    Task RestoreDriverAsync(string instanceId, string? originalService, string[]? previousInterfaceGuids,
        bool addedAny, CancellationToken ct);

    IEvtezaSession OpenSession(EvtezaDeviceNode device, CancellationToken ct);

    /// <summary>Hard recovery of a failing session; null when not allowed or the device is gone.</summary>
    IEvtezaSession? RecoverSession(EvtezaDeviceNode device, CancellationToken ct);

    /// <summary>Cycles the device's USB port and waits until it is back with WinUSB.</summary>
    bool ReconnectPortAndWaitReady(string instanceId, CancellationToken ct);

    Task<int> StopLocalAdbAsync(CancellationToken ct);

    Task PurgeAllAsync(IReadOnlyList<EvtezaJournalEntry> pendingJournalEntries, CancellationToken ct);

    /// <summary>Like <see cref="PurgeAllAsync"/>, returning the journal entries that could not be restored.</summary>
    Task<IReadOnlyList<EvtezaJournalEntry>> PurgeAllReportAsync(IReadOnlyList<EvtezaJournalEntry> pendingJournalEntries,
        CancellationToken ct);
}

/// <summary>An open WinUSB session on one device; statuses are USB/IP ones (0 or a negative errno).</summary>
public interface IEvtezaSession : IAsyncDisposable
{
    string BusId { get; }

    /// <summary>The interfaces were opened as the usbccgp MIxx children.</summary>
    bool IsCompositeChildren { get; }

    Task<EvtezaTransferResult> ControlTransferAsync(EvtezaSetupPacket setup, byte[] outData, uint transferFlags,
        CancellationToken ct);

    Task<EvtezaTransferResult> BulkOrInterruptTransferAsync(uint endpointNumber, bool isIn, byte[] outData, int length,
        uint transferFlags, CancellationToken ct);

    bool TryGetBulkInMaxPacketSize(uint endpointNumber, out int maxPacketSize);

    bool HasPipe(uint endpointNumber, bool isIn);

    void AbortPipe(uint endpointNumber, bool isIn);

    /// <summary>0 or a Win32 error code.</summary>
    int ResetPipe(uint endpointNumber, bool isIn);

    SessionHealth CheckHealth(byte hubConfiguration);

    /// <summary>0 or a Win32 error code.</summary>
    int SetConfigurationOnDevice(byte configurationValue);
}
