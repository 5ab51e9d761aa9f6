using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>The public face of the backend over its Windows cores; off Windows nothing is touched.</summary>
internal sealed partial class Win32EvtezaBackend : IEvtezaBackend
{
    public IReadOnlyList<EvtezaDeviceNode> EnumerateDevices(CancellationToken ct)
        => OperatingSystem.IsWindows() ? EnumerateDevicesCore(ct) : [];

    public EvtezaJournalEntry? PrepareJournalEntry(string instanceId, string busId)
        => OperatingSystem.IsWindows() ? PrepareJournalEntryCore(instanceId, busId) : null;

    public EvtezaBindResult BindWinUsb(string instanceId, string expectedVid, string expectedPid, CancellationToken ct)
    {
        ThrowIfNotWindows();
        return BindWinUsbCore(instanceId, expectedVid, expectedPid, ct);
    }

    /// <summary>Runs the blocking SetupAPI restore on the thread pool; a failure surfaces in the task.</summary>
    public Task RestoreDriverAsync(string instanceId, string? originalService, string[]? previousInterfaceGuids,
        bool addedAny, CancellationToken ct)
        => OperatingSystem.IsWindows()
            ? Task.Run(() => RestoreDriverCore(instanceId, originalService, previousInterfaceGuids, addedAny, ct), ct)
            : Task.CompletedTask;

    public IEvtezaSession OpenSession(EvtezaDeviceNode device, CancellationToken ct)
    {
        ThrowIfNotWindows();
        return OpenSessionCore(device, ct);
    }

    public IEvtezaSession? RecoverSession(EvtezaDeviceNode device, CancellationToken ct)
        => OperatingSystem.IsWindows() ? RecoverSessionCore(device, ct) : null;

    public bool ReconnectPortAndWaitReady(string instanceId, CancellationToken ct)
        => OperatingSystem.IsWindows() && ReconnectPortAndWaitReadyCore(instanceId, ct);

    private static void ThrowIfNotWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("evteza: WinUSB solo existe en Windows.");
    }
}
