namespace TorvaLin.Agent.Technician;

// A VID this agent watches and the
// modes it programs — the standard SoC brands (MediaTek 0e8d / Unisoc 1782 / Qualcomm 05c6).
public sealed record WatchBrand(string Vid, string Name, string Modes)
{
    /// <summary>
    /// The fixed set of vendor IDs watched, each with its name and the modes shown for it.
    /// </summary>
    public static readonly IReadOnlyList<WatchBrand> All =
    [
        new("0e8d", "MediaTek", "BROM · Preloader · META · DA"),
        new("1782", "Unisoc", "Download"),
        new("05c6", "Qualcomm", "EDL 9008"),
    ];
}
