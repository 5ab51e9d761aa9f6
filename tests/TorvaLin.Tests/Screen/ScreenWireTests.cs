using TorvaLin.Shared.Screen;
using Xunit;

namespace TorvaLin.Tests.Screen;

public class ScreenWireTests
{
    [Fact]
    public async Task ReadEndsCleanlyOnlyBetweenMessages()
    {
        var pipe = new MemoryStream();
        await ScreenWire.WriteAsync(pipe, 131, new ScreenSet(1, 1920, 1080, false).ToBytes(), default);
        pipe.Position = 0;
        var (type, payload) = (await ScreenWire.ReadAsync(pipe, default))!.Value;
        Assert.Equal(131, type);
        Assert.Equal([1, 0x07, 0x80, 0x04, 0x38, 0], payload);   // [0] Monitor, [1..2] MaxW, [3..4] MaxH, [5] Paused
        Assert.Null(await ScreenWire.ReadAsync(pipe, default));

        await Assert.ThrowsAsync<EndOfStreamException>(() => ScreenWire.ReadAsync(new MemoryStream([2, 0, 0]), default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => ScreenWire.ReadAsync(new MemoryStream([2, 0, 0, 0, 9, 1]), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => ScreenWire.ReadAsync(new MemoryStream([2, 0xFF, 0, 0, 0]), default));
    }
}
