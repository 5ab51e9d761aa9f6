using System.Buffers.Binary;
using System.Text;
using TorvaLin.Agent.Customer.Evteza;
using Xunit;

namespace TorvaLin.Tests.Agent.Evteza;

public class EvtezaRulesTests
{
    static EvtezaInterfaceInfo If(byte number, byte cls, byte sub, byte proto) => new(number, 0, cls, sub, proto, []);

    static readonly EvtezaInterfaceInfo[] Phone =
        [If(0, 0x06, 0x01, 0x01), If(3, 0xFF, 0x42, 0x03), If(1, 0xFF, 0x42, 0x01), If(2, 0xFF, 0xFF, 0x00)];

    static EvtezaDeviceNode Node(ushort vid, ushort pid, string description, params EvtezaInterfaceInfo[] interfaces)
        => new("1-2", 1, 2, 3, vid, pid, 0x0100, 0, 0, 0, 1, 1, @"USB\VID_X", @"\\?\hub", 2,
            description, "WinUSB", false, interfaces);

    [Fact]
    public void String0xEEFollowsTheMsOs10LayoutAndIsReadBack()
    {
        var d = Win32EvtezaBackend.BuildMsOsString0xEEDescriptor(255, 0xA5);

        Assert.Equal(18, d.Length);
        Assert.Equal((byte)18, d[0]);
        Assert.Equal((byte)0x03, d[1]);
        Assert.Equal("MSFT100", Encoding.Unicode.GetString(d, 2, 14));
        Assert.Equal((0xA5, 0), (d[16], d[17]));
        Assert.True(Win32EvtezaBackend.TryExtractMsOsVendorCodeFromString0xEE(d, out var code));
        Assert.Equal(0xA5, code);
        // A host asking for the 2-byte header gets only that.
        Assert.Equal(new byte[] { 18, 3 }, Win32EvtezaBackend.BuildMsOsString0xEEDescriptor(2, 0xA5));
    }

    [Fact]
    public void CompatIdListsEachAdbAndFastbootInterfaceAsWinUsbInOrder()
    {
        var d = Win32EvtezaBackend.BuildMsOsAdbExtendedCompatIdDescriptor(Phone, 255);

        // 16-byte header (length, bcdVersion 1.00, wIndex 4, count) plus two 24-byte functions.
        Assert.Equal(64, d.Length);
        Assert.Equal(64u, BinaryPrimitives.ReadUInt32LittleEndian(d));
        Assert.Equal(0x0100, BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(4)));
        Assert.Equal(0x0004, BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(6)));
        Assert.Equal(2, d[8]);
        Assert.True(Win32EvtezaBackend.IsValidMsOsExtendedCompatId(d));
        for (var i = 0; i < 2; i++)
        {
            var f = d.AsSpan(16 + i * 24, 24);
            Assert.Equal(i == 0 ? 1 : 3, f[0]);      // bFirstInterfaceNumber, sorted
            Assert.Equal(1, f[1]);                   // reserved, 0x01
            Assert.Equal("WINUSB\0\0", Encoding.ASCII.GetString(f.Slice(2, 8)));
            Assert.True(f[10..].ToArray().All(b => b == 0)); // sub-compatible ID and reserved
        }

        // Cut to the request; the length field still gives the full size.
        var head = Win32EvtezaBackend.BuildMsOsAdbExtendedCompatIdDescriptor(Phone, 16);
        Assert.Equal(16, head.Length);
        Assert.Equal(64u, BinaryPrimitives.ReadUInt32LittleEndian(head));
        Assert.Empty(Win32EvtezaBackend.BuildMsOsAdbExtendedCompatIdDescriptor([If(0, 0x06, 0x01, 0x01)], 255));
    }

    [Fact]
    public void MergeKeepsTheDeviceIdsAndFillsOnlyBlankAdbEntries()
    {
        var device = new byte[16 + 2 * 24];
        BinaryPrimitives.WriteUInt32LittleEndian(device, (uint)device.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(device.AsSpan(4), 0x0100);
        BinaryPrimitives.WriteUInt16LittleEndian(device.AsSpan(6), 0x0004);
        device[8] = 2;
        device[16] = 2;                                   // vendor interface with its own ID
        Encoding.ASCII.GetBytes("MTP").CopyTo(device, 18);
        device[40] = 1;                                   // ADB interface, blank ID

        var m = Win32EvtezaBackend.MergeMsOsAdbExtendedCompatIdDescriptor(device, Phone);

        Assert.Equal(3, m[8]);
        Assert.Equal(16 + 3 * 24, (int)BinaryPrimitives.ReadUInt32LittleEndian(m));
        Assert.Equal("MTP", Encoding.ASCII.GetString(m, 18, 3));
        Assert.Equal((1, "WINUSB"), (m[40], Encoding.ASCII.GetString(m, 42, 6)));
        Assert.Equal((3, "WINUSB"), (m[64], Encoding.ASCII.GetString(m, 66, 6)));
    }

    [Fact]
    public void CandidateGuidsPutTheAgentsFirstAndSkipRepeatsAndJunk()
    {
        var agent = Guid.Parse("9B4F2C10-5E7A-4D3B-8F12-706E64736D68");
        var adb = Guid.Parse("F72FE0D4-CBCB-407D-8814-9ED673D0DD6B");

        Assert.Equal([agent, adb], Win32EvtezaBackend.MergeCandidateInterfaceGuids(
            ["{F72FE0D4-CBCB-407D-8814-9ED673D0DD6B}", "no-guid", agent.ToString("B"), "{f72fe0d4-cbcb-407d-8814-9ed673d0dd6b}"]));
        Assert.Equal([agent], Win32EvtezaBackend.MergeCandidateInterfaceGuids(null));
    }

    [Fact]
    public void OnlyAdbDevicesMayBeRecoveredByABusReset()
    {
        Assert.True(EvtezaHost.NeedsCleanAdbBusReset(Node(0x1234, 0x0001, "Phone", Phone)));
        Assert.True(EvtezaHost.NeedsCleanAdbBusReset(Node(0x1234, 0x0002, "Android ADB Interface")));
        Assert.False(EvtezaHost.NeedsCleanAdbBusReset(Node(0x1234, 0x0003, "Android Bootloader Interface", If(0, 0xFF, 0x42, 0x03))));
        Assert.False(EvtezaHost.NeedsCleanAdbBusReset(Node(0x05AC, 0x12A8, "Apple iPhone", If(1, 0xFF, 0xFE, 0x02))));
    }
}
