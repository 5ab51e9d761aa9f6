namespace TorvaLin.Shared;

/// <summary>
/// Statuses a USB/IP server returns for an URB: 0 or a negative Linux errno, as the Linux host
/// stack expects them.
/// </summary>
public static class UsbDescriptorConstants
{
    public const int LinuxErrnoPipe = -32;       // -EPIPE: stall
    public const int LinuxErrnoNoDev = -19;      // -ENODEV: device gone
    public const int LinuxErrnoInval = -22;      // -EINVAL
    public const int LinuxErrnoProto = -71;      // -EPROTO
    public const int LinuxErrnoOverflow = -75;   // -EOVERFLOW: more data than the buffer
    public const int LinuxErrnoConnReset = -104; // -ECONNRESET: cancelled
    public const int LinuxErrnoTimedOut = -110;  // -ETIMEDOUT
}
