using TorvaLin.Shared;
using Xunit;

namespace TorvaLin.Tests.Shared;

public class TextAndModesTests
{
    [Fact]
    public void CatalogGivesBothLanguagesWithPlaceholdersAndKeepsUnknownKeys()
    {
        Assert.Equal("Your technician sent you log.txt (3 MB).", Text.For(Lang.En, "a.file.in", "name", "log.txt", "size", "3 MB"));
        Assert.Equal("Tu técnico te envió log.txt (3 MB).", Text.For(Lang.Es, "a.file.in", "name", "log.txt", "size", "3 MB"));
        Assert.Equal("no.such.key", Text.For(Lang.En, "no.such.key", "x", 1));
        Assert.Equal(Lang.Es, Text.Parse(" ES-mx "));
        Assert.Equal(Lang.En, Text.Parse("esp"));
        // Every embedded news item resolves its texts (a missing key would throw here).
        Assert.NotEmpty(News.Embedded);
    }

    [Theory]
    [InlineData("05C6", "9008", "", UsbKind.QualcommEdl)]
    [InlineData("05c6", "9008", "Android ADB Interface", UsbKind.QualcommEdl)] // known id beats the description
    [InlineData("1234", "0001", "Android Bootloader Interface", UsbKind.Fastboot)]
    [InlineData("1234", "0001", "Qualcomm HS-USB QDLoader 9008", UsbKind.QualcommEdl)]
    [InlineData("05ac", "12a8", "Apple Mobile Device USB Driver", UsbKind.Apple)]
    [InlineData("04e8", "1234", "USB Mass Storage Device", UsbKind.Storage)]
    [InlineData("1a86", "7523", "USB-SERIAL CH340", UsbKind.Serial)]
    [InlineData("2717", "1234", "", UsbKind.Phone)]
    [InlineData("9999", "0001", "", UsbKind.Usb)]
    public void DetectsModeFromIdsAndDescription(string vid, string pid, string description, UsbKind kind)
        => Assert.Equal(kind, UsbModes.Detect(vid, pid, description).Kind);

    [Fact]
    public void PrivacyRules()
    {
        Assert.True(UsbModes.IsPrivate("04e8", "1234", "USB Mass Storage Device"));
        Assert.True(UsbModes.IsPrivate("80ee", "0021", "Android ADB Interface"));   // hypervisor
        Assert.False(UsbModes.IsPrivate("18d1", "4ee7", "Android ADB Interface"));
        Assert.True(UsbModes.IsPrivate("1a86", "7523", "USB-SERIAL CH340 camera"));
        Assert.Equal(Guides.KeepConnected, Guides.ForDevices([(UsbKind.Adb, true), (UsbKind.QualcommEdl, true)]));
        Assert.Null(Guides.ForDevices([(UsbKind.QualcommEdl, false)]));
    }
}
