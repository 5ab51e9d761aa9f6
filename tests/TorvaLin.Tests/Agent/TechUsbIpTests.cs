using TorvaLin.Agent;
using TorvaLin.Agent.Technician;
using TorvaLin.Shared;
using Xunit;

namespace TorvaLin.Tests.Agent;

/// <summary>How the mount job reads usbip-win2's output.</summary>
public class TechUsbIpTests
{
    const string Ports = """
        Imported USB devices
        ====================
        Port 01: device in use at High Speed(480Mbps)
                 Google Inc. : Nexus/Pixel Device (18d1 : 4ee7)
                   -> usbip://10.1.1.9:3240/1-1
                   -> remote bus/dev 001/002
        Port 02: device in use at High Speed(480Mbps)
                 Samsung Electronics Co., Ltd : Galaxy (04e8 : 6860)
                   -> usbip://relay.local:3241/1-1
                   -> remote bus/dev 001/003
        """;

    [Theory]
    [InlineData("relay.local", 3241, "1-1", 2)]
    [InlineData("10.1.1.9", 3240, "1-1", 1)]
    [InlineData("relay.local", 3240, "1-1", null)]
    [InlineData("relay.local", 3241, "1-1.2", null)]
    public void FindsTheHubPortOfAnImport(string host, int port, string busId, int? hub) =>
        Assert.Equal(hub, UsbipWin2.FindPort(Ports, host, port, busId));

    [Theory]
    [InlineData("usbip: error: device not found by bus id: 1-1", 1, "t.err.notfound")]
    [InlineData("usbip: error: attach: No free port", 1, "t.err.ports")]
    [InlineData("usbip: error: VHCI device not found, driver not loaded?", 1, "t.err.driver")]
    [InlineData("", -1, "t.err.timeout")]
    [InlineData("usbip: error: something else", 1, "t.err.mount")]
    public void TellsTheToolsErrorInTheTechniciansWords(string output, int exitCode, string key) =>
        Assert.Equal(Text.T(key), UsbipWin2.ErrorText(new ProcessRunner.Result(false, output, exitCode)));
}
