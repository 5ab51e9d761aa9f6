using TorvaLin.Shared;

namespace TorvaLin.Agent.Customer;

public static class CustomerClient
{
    /// <summary>
    /// A phone or tablet in any of its USB modes (<see cref="UsbModes"/>), and not a private
    /// device such as a serial adapter outside the phone makers.
    /// </summary>
    public static bool LooksLikePhone(string? vid, string? pid, string? description) =>
        UsbModes.IsPhoneMode(UsbModes.Detect(vid, pid, description).Kind) && !UsbModes.IsPrivate(vid, pid, description);
}
