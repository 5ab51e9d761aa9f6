using System.Text.RegularExpressions;
using TorvaLin.Shared;

namespace TorvaLin.Agent.Technician;

/// <summary>
/// USB/IP client over the usbip-win2 command-line tool (the USB Engine the technician installs):
/// "usbip --tcp-port P attach --remote H --bus-id B" prints the hub port, "usbip detach --port N"
/// lets it go, and "usbip port" lists the imports when the port is not known.
/// </summary>
public sealed class UsbipWin2 : IUsbIpClient
{
    private static readonly TimeSpan AttachTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan DetachTimeout = TimeSpan.FromSeconds(20);

    /// <summary>The tool, in the engine's install folder or on PATH; null when absent.</summary>
    public static string? ExePath => Util.FindExecutable("usbip.exe", Util.ProgramFiles("USBip", "usbip.exe"));

    public bool IsInstalled => OperatingSystem.IsWindows() && ExePath is not null;

    public async Task<int?> AttachAsync(string host, int port, string busId, CancellationToken ct)
    {
        var r = await RunAsync(AttachTimeout, ct, "--tcp-port", port.ToString(), "attach", "--remote", host, "--bus-id", busId).ConfigureAwait(false);
        if (!r.Ok) throw new InvalidOperationException(ErrorText(r));
        // "succesfully attached to port 3" (or the bare number): the last number is the hub port.
        var m = Regex.Match(r.Output, @"(\d+)\s*$");
        return m.Success && int.TryParse(m.Groups[1].Value, out var hub) ? hub : null;
    }

    public async Task DetachAsync(string host, int port, string busId, int? vhciPort)
    {
        var hub = vhciPort ?? await FindPortAsync(host, port, busId).ConfigureAwait(false);
        if (hub is null) return;   // nothing imported from there: already gone
        var r = await RunAsync(DetachTimeout, default, "detach", "--port", hub.Value.ToString()).ConfigureAwait(false);
        if (!r.Ok) throw new InvalidOperationException(ErrorText(r));
    }

    /// <summary>The hub port holding usbip://host:port/busId, from "usbip port".</summary>
    private async Task<int?> FindPortAsync(string host, int port, string busId)
    {
        var r = await RunAsync(DetachTimeout, default, "port").ConfigureAwait(false);
        if (!r.Ok) return null;
        return FindPort(r.Output, host, port, busId);
    }

    /// <summary>
    /// Reads "Port 01: device in use at …" headers, each followed by its "-> usbip://host:port/busid"
    /// line; the port whose location matches is returned.
    /// </summary>
    internal static int? FindPort(string listing, string host, int port, string busId)
    {
        int? current = null;
        var location = $"usbip://{host}:{port}/{busId}";
        foreach (var raw in listing.Split('\n'))
        {
            var line = raw.Trim();
            var head = Regex.Match(line, @"^Port\s+(\d+):");
            if (head.Success) current = int.Parse(head.Groups[1].Value);
            else if (current is not null && line.EndsWith(location, StringComparison.OrdinalIgnoreCase)) return current;
        }
        return null;
    }

    private static async Task<ProcessRunner.Result> RunAsync(TimeSpan timeout, CancellationToken ct, params string[] args)
    {
        var exe = ExePath ?? throw new InvalidOperationException(Text.T("t.err.notinstalled"));
        return await ProcessRunner.RunAsync(exe, args, timeout, ct).ConfigureAwait(false);
    }

    /// <summary>The tool's English error (or the time limit running out), as the technician's text.</summary>
    internal static string ErrorText(ProcessRunner.Result r)
    {
        if (r.ExitCode == -1) return Text.T("t.err.timeout");
        var output = r.Output;
        bool Has(string s) => output.Contains(s, StringComparison.OrdinalIgnoreCase);
        if (Has("not found by bus id")) return Text.T("t.err.notfound");
        if (Has("Device busy")) return TechnicianClient.DeviceBusyText;
        if (Has("error state")) return Text.T("t.err.reply", ["status", Text.T("t.usbip.deverr")]);
        if (Has("VHCI device not found")) return Text.T("t.err.driver");
        if (Has("No free port")) return Text.T("t.err.ports");
        if (Has("Network error") || Has("connection")) return Text.T("t.err.reset");
        return Text.T("t.err.mount");
    }
}
