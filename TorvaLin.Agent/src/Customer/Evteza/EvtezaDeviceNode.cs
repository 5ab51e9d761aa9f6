using System;
using System.Collections.Generic;

namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>Full device descriptor plus the per-interface parent path needed for WinUSB composite binding.</summary>
public sealed record EvtezaDeviceNode(
    /// <summary>USB bus-port ID (e.g. "1-3.2") — the stable "busid" of usbip-win2&apos;s two-phase API.</summary>
    string BusId,

    uint BusNum,
    uint DevNum,

    /// <summary>usbip speed code: 1=LOW 2=FULL 3=HIGH 4=SUPER 5=SUPERPLUS.</summary>
    uint Speed,
    ushort VendorId,
    ushort ProductId,
    ushort BcdDevice,
    byte DeviceClass,
    byte DeviceSubClass,
    byte DeviceProtocol,
    byte ConfigurationValue,
    byte NumConfigurations,
    string InstanceId,

    /// <summary>Parent hub device path (e.g. USB#ROOT_HUB30#…) — the OPREQ_IMPORT target.</summary>
    string HubPath,

    /// <summary>Physical 1-based port on <see cref="HubPath"/> — part of synthetic bus/devid identity.</summary>
    uint HubPort,

    string Description,
    string CurrentService,
    bool IsAttached,

    /// <summary>Per-interface identity for WinUSB composite binding (is.c winusb_get_devinfo).</summary>
    IReadOnlyList<EvtezaInterfaceInfo> Interfaces,

    /// <summary>The composite device's child interfaces are already bound to WinUSB.</summary>
    bool CompositeChildrenBound = false)
{
    /// <summary>Four-digit lowercase VID, matching usbip-win2&apos;s <c>%04x</c> snprintf.</summary>
    public string Vid => $"{VendorId:x4}";

    /// <summary>Four-digit lowercase PID, matching usbip-win2&apos;s <c>%04x</c> snprintf.</summary>
    public string Pid => $"{ProductId:x4}";

    /// <summary>True when WinUSB is the device&apos;s current or composite-bound driver.</summary>
    public bool BoundToWinUsb =>
        CompositeChildrenBound || string.Equals(CurrentService, "WinUSB", StringComparison.OrdinalIgnoreCase);
}
