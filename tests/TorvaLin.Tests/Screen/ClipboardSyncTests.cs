using System.Buffers.Binary;
using TorvaLin.Shared.Screen;
using Xunit;

namespace TorvaLin.Tests.Screen;

public class ClipboardSyncTests
{
    private static (ClipboardSync Cust, ClipboardSync Tech) Pair()
        => (new ClipboardSync(TransferSide.Customer) { Enabled = true }, new ClipboardSync(TransferSide.Technician) { Enabled = true });

    // Hands every pending chunk of one end to the other; the last one gives the content.
    private static ClipboardSnapshot? Cross(ClipboardSync from, ClipboardSync to)
    {
        ClipboardSnapshot? got = null;
        while (from.TryTakeChunk(out var f)) got = to.OnRemoteChunk(f.Type, f.Payload) ?? got;
        return got;
    }

    // A PNG as PngInfo reads it: signature, IHDR, one IDAT of the given size, IEND.
    private static byte[] Png(int w, int h, int data)
    {
        var b = new byte[8 + 25 + 12 + data + 12];
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }.CopyTo(b, 0);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(8), 13);
        "IHDR"u8.CopyTo(b.AsSpan(12));
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(16), (uint)w);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(20), (uint)h);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(33), (uint)data);
        "IDAT"u8.CopyTo(b.AsSpan(37));
        new Random(2).NextBytes(b.AsSpan(41, data));
        "IEND"u8.CopyTo(b.AsSpan(41 + data + 8));
        return b;
    }

    [Fact]
    public void TextAndImageCrossBothWays()
    {
        var (cust, tech) = Pair();
        Assert.Equal(ClipAction.Send, cust.OnLocalChanged(ClipboardSnapshot.OfText("hola ñ")).Action);
        Assert.Equal("hola ñ", Cross(cust, tech)!.Text);

        var png = Png(3, 2, 70_000);   // three chunks
        Assert.Equal(ClipAction.Send, tech.OnLocalChanged(ClipboardSnapshot.OfImage(png)).Action);
        Assert.Equal(png, Cross(tech, cust)!.Png);
    }

    [Fact]
    public void EchoFilesAndOwnChunks()
    {
        var (cust, tech) = Pair();
        cust.OnLocalChanged(ClipboardSnapshot.OfText("a\r\nb"));
        var landed = Cross(cust, tech)!;
        // Reading back what just landed (even with other line ends) is not sent back.
        Assert.Equal(ClipSkip.Echo, tech.OnLocalChanged(ClipboardSnapshot.OfText("a\nb")).Skip);
        Assert.False(tech.HasPending);
        Assert.True(tech.IsShared(landed));

        // An end never takes its own chunks.
        tech.OnLocalChanged(ClipboardSnapshot.OfText("x"));
        Assert.True(tech.TryTakeChunk(out var own));
        Assert.Null(new ClipboardSync(TransferSide.Technician) { Enabled = true }.OnRemoteChunk(own.Type, own.Payload));

        // Files: the customer offers them, the technician holds them.
        var files = ClipboardSnapshot.OfFiles(["C:\\a.txt"]);
        Assert.Equal(ClipAction.OfferFiles, cust.OnLocalChanged(files).Action);
        Assert.Equal(ClipAction.HoldFiles, tech.OnLocalChanged(files).Action);
        Assert.Equal(ClipSkip.Echo, cust.OnLocalChanged(files).Skip);
        cust.ForgetOffered();
        Assert.Equal(ClipAction.OfferFiles, cust.OnLocalChanged(files).Action);
    }
}
