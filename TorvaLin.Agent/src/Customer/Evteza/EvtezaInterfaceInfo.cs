using System.Collections.Generic;

namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>One interface (alternate setting 0) of the active configuration, with its endpoints.</summary>
public sealed record EvtezaInterfaceInfo(
    byte InterfaceNumber,
    byte AlternateSetting,
    byte Class,
    byte SubClass,
    byte Protocol,
    IReadOnlyList<EvtezaEndpointInfo> Endpoints);

/// <summary>An endpoint descriptor: bEndpointAddress, bmAttributes, wMaxPacketSize and bInterval.</summary>
public readonly record struct EvtezaEndpointInfo(byte Address, byte Attributes, ushort MaxPacketSize, byte Interval);
