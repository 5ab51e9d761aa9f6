namespace TorvaLin.Agent.Customer;

/// <summary>
/// The local USB/IP service this machine exports its devices through: usbipd-win
/// (<see cref="UsbipdWin"/>) or the in-memory <see cref="DemoUsbIpHost"/>.
/// </summary>
public interface IUsbIpHost
{
    /// <summary>"host:port" where the service listens.</summary>
    string Address { get; }
    Task<HostStatus> CheckAsync();
    Task<List<LocalUsbDevice>> ListAsync();
    Task BeginSessionAsync(bool fastEngine = true);
    Task ShareAsync(string busId);
    Task UnshareAsync(string busId);
    Task EnsureBoundAsync(LocalUsbDevice device);
    Task<bool> CaptureAsync(string busId, string vid, string pid);
    Task EndSessionAsync();
    /// <summary>Stops the adb processes of this machine; returns how many were stopped.</summary>
    Task<int> StopLocalAdbAsync();
}

public enum HostStatus { Ready, NotInstalled, NotRunning }

/// <summary>
/// A USB device of this machine as the service sees it. Vid and Pid are four lowercase hex digits,
/// or empty when unknown. Bound: shared (bound) in the service; Attached: a client has it
/// imported; Forced: taken from its Windows driver (bind --force).
/// </summary>
public sealed record LocalUsbDevice(
    string BusId, string Vid, string Pid, string Description, bool Bound, bool Attached, bool Forced = false);
