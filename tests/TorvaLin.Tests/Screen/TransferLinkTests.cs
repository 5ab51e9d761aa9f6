using TorvaLin.Shared.Screen;
using Xunit;

namespace TorvaLin.Tests.Screen;

public sealed class TransferLinkTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("tl-").FullName;
    private readonly string _src, _dst;
    private readonly TransferLink _tech, _cust;
    private readonly List<TransferResult> _custDone = new(), _techDone = new();
    private readonly List<TransferRefusal> _refused = new();

    public TransferLinkTests()
    {
        _src = Directory.CreateDirectory(Path.Combine(_root, "src")).FullName;
        _dst = Path.Combine(_root, "dst");
        _tech = new TransferLink(TransferSide.Technician, new DiskTransferFiles(), null, _ => null);
        _cust = new TransferLink(TransferSide.Customer, new DiskTransferFiles(), null, _ => _dst);
        _tech.Finished += _techDone.Add;
        _cust.Finished += _custDone.Add;
        _cust.Refused += _refused.Add;
        // The customer announces clipboard and files; the technician enables both.
        _tech.SetPeerCapabilities(1 | 4 | 8);
        _tech.SetWanted(3);
        Pump();
    }

    public void Dispose() => Directory.Delete(_root, true);

    // Moves frames both ways through the screen channel's framing until both ends are idle.
    private void Pump(int maxFrames = int.MaxValue)
    {
        for (bool moved = true; moved && maxFrames > 0;)
        {
            moved = false;
            foreach (var (from, to) in new[] { (_tech, _cust), (_cust, _tech) })
                while (maxFrames > 0 && (from.TryTakeControl(out var f) || from.TryTakeBulk(out f)))
                {
                    var pipe = new MemoryStream();
                    ScreenWire.WriteAsync(pipe, f.Type, f.Payload, default).GetAwaiter().GetResult();
                    pipe.Position = 0;
                    var (type, payload) = ScreenWire.ReadAsync(pipe, default).GetAwaiter().GetResult()!.Value;
                    Assert.True(to.OnFrame(type, payload));
                    moved = true;
                    maxFrames--;
                }
        }
    }

    [Fact]
    public void DroppedFilesArriveWhole()
    {
        var big = new byte[200_000];
        new Random(1).NextBytes(big);
        Directory.CreateDirectory(Path.Combine(_src, "dir", "sub"));
        File.WriteAllBytes(Path.Combine(_src, "dir", "sub", "big.bin"), big);
        File.WriteAllText(Path.Combine(_src, "note.txt"), "hola");
        File.WriteAllText(Path.Combine(_src, "empty.txt"), "");

        var id = _tech.SendFiles([Path.Combine(_src, "dir"), Path.Combine(_src, "note.txt"), Path.Combine(_src, "empty.txt")],
            TransferPurpose.Drop, out var error, out _);
        Assert.Equal(TransferError.None, error);
        Pump();

        Assert.True(Assert.Single(_techDone).Complete);
        var got = Assert.Single(_custDone);
        Assert.True(got.Complete);
        Assert.Equal(id, got.Info.Id);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(_dst, "dir", "sub", "big.bin")));
        Assert.Equal("hola", File.ReadAllText(Path.Combine(_dst, "note.txt")));
        Assert.Equal(0, new FileInfo(Path.Combine(_dst, "empty.txt")).Length);
    }

    [Fact]
    public void ResumeWhileFilesAreOffStillFreesTheTechniciansSender()
    {
        _cust.Paused = true;
        Pump();
        Assert.True(_tech.PeerPaused);
        _tech.SetWanted(1);
        Pump();
        _cust.Paused = false;
        _tech.SetWanted(3);
        Pump();
        Assert.False(_tech.PeerPaused);
    }

    [Fact]
    public void UnsafeNameIsRefusedAndCancelDropsThePartialFile()
    {
        var bad = new TransferManifest(TransferIds.Make(TransferSide.Technician, 77), TransferPurpose.Drop,
            [new TransferEntry("../evil.txt", 1)]);
        _cust.OnFrame(TransferTypes.FileBegin(TransferSide.Technician), bad.ToBytes());
        Assert.Equal(TransferError.BadName, Assert.Single(_refused).Reason);
        Assert.True(_cust.TryTakeControl(out var reply));
        Assert.Equal(TransferTypes.FileCancel(TransferSide.Customer), reply.Type);
        Assert.True(FileCancel.TryParse(reply.Payload, out var cancel));
        Assert.Equal((77u | 0x80000000u, TransferError.BadName), (cancel.Id, cancel.Reason));

        File.WriteAllBytes(Path.Combine(_src, "big.bin"), new byte[1_000_000]);
        var id = _tech.SendFiles([Path.Combine(_src, "big.bin")], TransferPurpose.Drop, out _, out _);
        Pump(maxFrames: 6);
        Assert.NotNull(_cust.Incoming);
        Assert.True(_tech.Cancel(id));
        Pump();

        Assert.Equal(TransferError.Cancelled, Assert.Single(_techDone).Error);
        Assert.Equal(TransferError.Cancelled, Assert.Single(_custDone).Error);
        // The half-written file goes, and so does the destination folder the transfer created.
        Assert.False(Directory.Exists(_dst));
    }
}
