namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>The outcome of binding WinUSB to a device, with what is needed to restore it.</summary>
public sealed class EvtezaBindResult
{
    public EvtezaBindResult(bool wasAlreadyWinUsb, string? originalService, string[]? previousInterfaceGuids,
        bool addedInterfaceGuids, bool restored = false)
    {
        WasAlreadyWinUsb = wasAlreadyWinUsb;
        OriginalService = originalService;
        PreviousInterfaceGuids = previousInterfaceGuids;
        AddedInterfaceGuids = addedInterfaceGuids;
        Restored = restored;
    }

    /// <summary>WinUSB was already the device's service before binding.</summary>
    public bool WasAlreadyWinUsb { get; }

    /// <summary>The service to restore; null when unknown or not restorable (VBoxUSB).</summary>
    public string? OriginalService { get; }

    public string[]? PreviousInterfaceGuids { get; }

    /// <summary>The agent's interface GUID was written to the device key.</summary>
    public bool AddedInterfaceGuids { get; }

    /// <summary>
    /// The devnode went away after the driver was put in place: not an error, WinUSB takes effect
    /// when the device reconnects.
    /// </summary>
    public bool Restored { get; }
}
