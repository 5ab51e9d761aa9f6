using TorvaLin.Agent;
using TorvaLin.Agent.Customer;
using TorvaLin.Agent.Customer.Workspace;
using Xunit;

namespace TorvaLin.Tests.Agent;

public class CustomerRulesTests
{
    [Fact]
    public void LocalInputPolicyDecidesEachEvent()
    {
        Assert.Equal(LocalInputDisposition.PassThrough, LocalInputPolicy.ForMouse(true, LocalInputZone.Exit, true));
        Assert.Equal(LocalInputDisposition.ConsumeExit, LocalInputPolicy.ForMouse(false, LocalInputZone.Exit, true));
        Assert.Equal(LocalInputDisposition.ConsumeStopShare, LocalInputPolicy.ForMouse(false, LocalInputZone.StopShare, true));
        Assert.Equal(LocalInputDisposition.ConsumeIgnore, LocalInputPolicy.ForMouse(false, LocalInputZone.Exit, false));
        Assert.Equal(LocalInputDisposition.ConsumeArcade, LocalInputPolicy.ForMouse(false, LocalInputZone.Arcade, false));

        Assert.Equal(LocalInputDisposition.ConsumeExit, LocalInputPolicy.ForKey(false, LocalInputPolicy.VkEscape, true));
        Assert.Equal(LocalInputDisposition.ConsumeArcade, LocalInputPolicy.ForKey(false, LocalInputPolicy.VkEscape, false));
        Assert.Equal(LocalInputDisposition.ConsumeIgnore, LocalInputPolicy.ForKey(false, LocalInputPolicy.VkF8, false));

        // Exit wins an overlap, the right edge is outside, an empty zone never hits.
        var exit = new ScreenRect(0, 0, 100, 50);
        var arcade = new ScreenRect(0, 0, 1000, 1000);
        var none = new ScreenRect(10, 10, 10, 20);
        Assert.Equal(LocalInputZone.Exit, LocalInputPolicy.HitTest(99, 49, exit, none, arcade));
        Assert.Equal(LocalInputZone.Arcade, LocalInputPolicy.HitTest(100, 0, exit, none, arcade));
        Assert.Equal(LocalInputZone.None, LocalInputPolicy.HitTest(10, 15, none, none, none));
    }

    [Fact]
    public void TrafficMeterSamplesRatesAndKeepsAShortHistory()
    {
        var m = new TrafficMeter();
        m.In.Add(1000);
        m.Out.Add(500);
        m.Sample();
        Assert.InRange(m.InPerSecond, 1, 5000);   // at most 5x: the shortest counted interval is 0.2 s
        Assert.Equal(1500, m.Total);

        m.In.Add(-2000);   // a counter that drops never gives a negative rate
        m.Sample();
        Assert.Equal(0, m.InPerSecond);

        for (var i = 0; i < 50; i++) m.Sample();
        Assert.Equal(TrafficMeter.HistoryLength, m.History.Length);

        Assert.Equal(("230 B/s", "512 KB/s", "12 KB", "230 B"),
            (TrafficMeter.Rate(230), TrafficMeter.Rate(512 * 1024), TrafficMeter.Size(12 * 1024), TrafficMeter.Size(230)));
    }

    [Fact]
    public async Task UsbipdStateBecomesLocalDevicesThroughProcessRunner()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var exe = Path.Combine(dir, "usbipd");
        // A stand-in usbipd whose "state" prints a warning on stderr and the JSON state on stdout.
        File.WriteAllText(exe, """
            #!/bin/sh
            echo "warning: old version" >&2
            echo '{"Devices":[{"BusId":"1-2","InstanceId":"USB/VID_18D1&PID_4EE7/X","Description":"Pixel","PersistedGuid":"g","ClientIPAddress":"10.0.0.2","IsForced":true},{"BusId":"1-3","Description":""}]}'
            """);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var list = await new UsbipdWin(Path.Combine(dir, "journal.json"), exe).ListAsync();
        Assert.Equal(new LocalUsbDevice("1-2", "18d1", "4ee7", "Pixel", Bound: true, Attached: true, Forced: true), list[0]);
        Assert.Equal(new LocalUsbDevice("1-3", "", "", TorvaLin.Shared.Text.T("a.devicefallback"), false, false), list[1]);

        var slow = await ProcessRunner.RunAsync("sleep", ["5"], TimeSpan.FromMilliseconds(200));
        Assert.Equal((false, -1), (slow.Ok, slow.ExitCode));
        var failed = await ProcessRunner.RunAsync("sh", ["-c", "echo out; exit 3"], TimeSpan.FromSeconds(10));
        Assert.Equal((false, 3, "out"), (failed.Ok, failed.ExitCode, failed.Output.Trim()));
        Directory.Delete(dir, true);
    }
}
