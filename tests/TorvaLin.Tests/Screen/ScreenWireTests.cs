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
        Assert.True(type == 131 && ScreenSet.TryParse(payload, out var set) && set == new ScreenSet(1, 1920, 1080, false));
        Assert.Null(await ScreenWire.ReadAsync(pipe, default));

        await Assert.ThrowsAsync<EndOfStreamException>(() => ScreenWire.ReadAsync(new MemoryStream([2, 0, 0]), default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => ScreenWire.ReadAsync(new MemoryStream([2, 0, 0, 0, 9, 1]), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => ScreenWire.ReadAsync(new MemoryStream([2, 0xFF, 0, 0, 0]), default));
    }
}
