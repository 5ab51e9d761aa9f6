using System;
using System.IO;
using System.Linq;
using TorvaLin.Shared;

namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>Settings and rules of the customer USB engine shared by its parts.</summary>
public static class EvtezaHost
{
    /// <summary>The journal of devices whose driver was changed, read back by the purge.</summary>
    public static string DefaultJournalPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dralavik", "TorvaLin", "evteza-usb.json");

    /// <summary>
    /// An Android device that talks ADB (an ff/42/01 interface, or detected as ADB) needs a clean
    /// bus state for the remote adb: a session that does not open healthy may be recovered by
    /// restarting its node or cycling its port. Other devices are left alone.
    /// </summary>
    public static bool NeedsCleanAdbBusReset(EvtezaDeviceNode device)
        => device.Interfaces.Any(i => i.Class == 0xFF && i.SubClass == 0x42 && i.Protocol == 0x01)
           || UsbModes.Detect(device.Vid, device.Pid, device.Description).Kind == UsbKind.Adb;
}
