using TorvaLin.Agent;
using TorvaLin.Agent.Technician;
using Xunit;

namespace TorvaLin.Tests.Agent;

/// <summary>The ADB / Fastboot terminal with the real Debian adb and fastboot.</summary>
public class TechConsoleTests
{
    static async Task<(ConsoleRunResult Result, List<(LogKind Kind, string Text)> Lines)> Run(
        string command, ConsoleTool tool, ConsoleTargetHint? target = null)
    {
        using var console = new AdbFastbootConsole();
        var lines = new List<(LogKind, string)>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var r = await console.RunAsync(command, tool, (k, l) => { lock (lines) lines.Add((k, l)); }, cts.Token, target);
        return (r, lines);
    }

    [Fact]
    public async Task RunsTheRealToolsOnAHarmlessCommand()
    {
        // The leading word picks the tool, whatever the prompt says.
        var (fb, fbLines) = await Run("fastboot --version", ConsoleTool.Adb);
        Assert.True(fb.Ok, string.Join('\n', fbLines));
        // The terminal draws a "$ " line as the typed command.
        Assert.Equal("$ fastboot --version", fbLines[0].Text);
        Assert.Contains(fbLines, l => l.Text.StartsWith("fastboot version", StringComparison.Ordinal));

        var (adb, adbLines) = await Run("version", ConsoleTool.Adb);
        Assert.True(adb.Ok, string.Join('\n', adbLines));
        Assert.Contains(adbLines, l => l.Text.StartsWith("Android Debug Bridge", StringComparison.Ordinal));
    }

    [Theory]
    [InlineData("adb shell", ConsolePlanStatus.BlockedShell, null)]
    [InlineData("adb logcat", ConsolePlanStatus.BlockedLogcat, null)]
    [InlineData("cmd /c del x", ConsolePlanStatus.BlockedTool, null)]
    [InlineData("adb -d reboot", ConsolePlanStatus.NoTarget, null)]
    // With a mounted device named but none listed by the real fastboot, nothing runs.
    [InlineData("fastboot reboot", ConsolePlanStatus.NoTarget, "18d1")]
    public async Task RefusedCommandsNeverRun(string command, ConsolePlanStatus status, string? vid)
    {
        var (r, lines) = await Run(command, ConsoleTool.Adb, vid is null ? null : new ConsoleTargetHint(vid, "4ee0", "1-1"));
        Assert.Equal(status, r.Status);
        Assert.False(r.Ok);
        Assert.Equal(LogKind.Warning, lines[^1].Kind);
        Assert.DoesNotContain(lines, l => l.Text.Contains("Rebooting", StringComparison.OrdinalIgnoreCase));
    }

    [Theory]
    // Listed serials; mounted devices as serial/vid/pid and their interfaces (a = adb, f = fastboot).
    [InlineData("MINE OWN", "mine:18d1:4ee7:a", ConsolePlanStatus.Ready, "MINE")]
    [InlineData("OWN", "mine:18d1:4ee7:a", ConsolePlanStatus.NoTarget, null)]
    [InlineData("MINE OTHER", "mine:18D1:4EE7:a other:18d1:4ee7:a", ConsolePlanStatus.AmbiguousTarget, null)]
    [InlineData("MINE", "mine:18d1:4ee7:f", ConsolePlanStatus.NoTarget, null)]
    [InlineData("MINE", "mine:18d1:4ee0:a", ConsolePlanStatus.NoTarget, null)]
    public void OnlyTheMountedDeviceOfTheHintIsPicked(string listed, string mounted, ConsolePlanStatus status, string? serial)
    {
        var targets = mounted.Split(' ').Select(m => m.Split(':'))
            .Select(m => new TechUsbPnp.VirtualUsbTarget(m[1], m[2], m[0], m[3] == "a", m[3] == "f")).ToList();
        var r = AdbFastbootConsole.PickDevice(ConsoleTool.Adb, listed.Split(' '), new ConsoleTargetHint("18d1", "4ee7", "1-1"), targets);
        Assert.Equal((status, serial), r);
    }
}
