using TorvaLin.Shared;

namespace TorvaLin.Agent.Customer;

public static class CustomerClient
{
    /// <summary>
    /// A phone or tablet in any of its USB modes (<see cref="UsbModes"/>) that
    /// <see cref="UsbModes.IsPrivate"/> does not call private. Serial is such a mode, so an adapter
    /// like "USB-SERIAL CH340 (COM3)" passes unless its description has a private word.
    /// </summary>
    public static bool LooksLikePhone(string? vid, string? pid, string? description) =>
        UsbModes.IsPhoneMode(UsbModes.Detect(vid, pid, description).Kind) && !UsbModes.IsPrivate(vid, pid, description);
}
