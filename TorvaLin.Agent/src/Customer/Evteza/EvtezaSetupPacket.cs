using System;

namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>An 8-byte USB setup packet carried in a USBIP URB_FUNCTION_CONTROL_TRANSFER_EX subcommand.</summary>
public readonly record struct EvtezaSetupPacket(
    byte RequestType,
    byte Request,
    ushort Value,
    ushort Index,
    ushort Length)
{
    /// <summary>True for a device-to-host (IN) transfer.</summary>
    public bool IsIn => (RequestType & 0x80) != 0;

    /// <summary>Low five bits of bmRequestType — Device(0), Interface(1), Endpoint(2), or Other(3).</summary>
    public byte Recipient => (byte)(RequestType & 0x1F);

    /// <summary>Bits 5-6 of bmRequestType — Standard(0), Class(1), Vendor(2), or Reserved(3).</summary>
    public byte RequestKind => (byte)((RequestType >> 5) & 0x03);

    /// <summary>Parse an 8-byte little-endian USBIP setup packet into typed fields.</summary>
    /// <param name="setup">The packet bytes (must be at least eight bytes).</param>
    public static EvtezaSetupPacket FromBytes(ReadOnlySpan<byte> setup)
    {
        // Only the first eight bytes are read, so a longer span is accepted and its extra bytes
        // are ignored; a shorter one fails before any indexing.
        if (setup.Length < 8)
        {
            throw new ArgumentException("USB setup packet must be 8 bytes.", nameof(setup));
        }

        // Fields are little-endian per the USB setup layout, so bytes 2-3 become Value as setup[2]
        // | setup[3] << 8; for example 0x00, 0x01 gives 0x0100.
        return new EvtezaSetupPacket(
            RequestType: setup[0],
            Request: setup[1],
            Value: (ushort)(setup[2] | (setup[3] << 8)),
            Index: (ushort)(setup[4] | (setup[5] << 8)),
            Length: (ushort)(setup[6] | (setup[7] << 8)));
    }
}
