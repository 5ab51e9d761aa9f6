namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>
/// The outcome of a control transfer: a status, the device's bytes for a successful IN,
/// the number of bytes transferred, and the Win32 error of a failed call.
/// </summary>
public sealed record EvtezaTransferResult(int Status, byte[]? Data, int ActualLength, int Win32Error = 0);
