using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvaLin.Shared;

/// <summary>Una guía paso a paso para resolver un caso cotidiano.</summary>
public sealed record Guide(string Id, UsbKind Icon, int StepCount, IReadOnlyList<UsbKind> Done)
{
    /// <summary>
    /// Text keys follow "guide.{Id}.title", "guide.{Id}.short" and "guide.{Id}.{n}", so Id must
    /// match the translation keys.
    /// </summary>
    public string Title => Text.T($"guide.{Id}.title");

    /// <summary>Título traducido a un idioma concreto.</summary>
    public string TitleFor(Lang lang) => Text.For(lang, $"guide.{Id}.title");
    public string Short => Text.T($"guide.{Id}.short");
    /// <summary>
    /// Steps are numbered from 1 to StepCount; StepCount must match the keys that exist, for
    /// example 3 gives keys .1, .2 and .3.
    /// </summary>
    public IReadOnlyList<string> Steps => [.. Enumerable.Range(1, StepCount)
        .Select(i => Text.T($"guide.{Id}.{i}"))];

    /// <summary>Si aparece conectado alguno de estos se da por hecho y la guía deja de molestar.</summary>
    public bool IsDoneBy(UsbKind kind) => Done.Contains(kind);
}

public static class Guides
{
    /// <summary>
    /// Any of these modes shows a phone is connected, so the connect guide counts as done.
    /// </summary>
    private static readonly UsbKind[] AnyPhone =
    {
        UsbKind.Adb, UsbKind.Fastboot, UsbKind.Mtp, UsbKind.Phone,
        UsbKind.Apple, UsbKind.QualcommEdl, UsbKind.QualcommDiag,
        UsbKind.MediaTekBrom, UsbKind.MediaTekPreloader, UsbKind.MediaTekDownload, UsbKind.MediaTekMeta,
        UsbKind.SamsungDownload, UsbKind.UnisocDownload, UsbKind.AppleDfu, UsbKind.AppleRecovery,
    };

    /// <summary>La primera: conectar el teléfono; cualquier modo de teléfono la da por hecha.</summary>
    public static readonly Guide Connect = new("conectar", UsbKind.Phone, 3, AnyPhone);

    /// <summary>Activar la depuración USB; queda hecha al aparecer ADB.</summary>
    public static readonly Guide Debugging = new("depuracion", UsbKind.Adb, 4, [UsbKind.Adb]);

    /// <summary>Confirmación del teléfono tras activar depuración (ningún modo la da por hecha).</summary>
    public static readonly Guide AcceptAdb = new("aceptar-adb", UsbKind.Adb, 3, Array.Empty<UsbKind>());

    public static readonly Guide Fastboot = new("fastboot", UsbKind.Fastboot, 4, [UsbKind.Fastboot]);
    public static readonly Guide SamsungDownload = new("download-samsung", UsbKind.SamsungDownload, 3, [UsbKind.SamsungDownload]);

    /// <summary>Entrar en modo BROM; también la dan por hecha preloader y download.</summary>
    public static readonly Guide MediaTekBrom = new("brom-mtk", UsbKind.MediaTekBrom, 4,
        [UsbKind.MediaTekBrom, UsbKind.MediaTekPreloader, UsbKind.MediaTekDownload]);

    public static readonly Guide QualcommEdl = new("edl", UsbKind.QualcommEdl, 3, [UsbKind.QualcommEdl]);
    public static readonly Guide AppleDfu = new("dfu-iphone", UsbKind.AppleDfu, 4, [UsbKind.AppleDfu]);

    /// <summary>Aviso mientras hay un equipo en modo de servicio: no desconectarlo.</summary>
    public static readonly Guide KeepConnected = new("no-desconectar", UsbKind.Usb, 3, Array.Empty<UsbKind>());

    /// <summary>
    /// Order of guides in this list; Get returns the first with a matching Id, so ids must stay
    /// unique.
    /// </summary>
    public static readonly IReadOnlyList<Guide> All =
    [
        Connect, Debugging, AcceptAdb, Fastboot, SamsungDownload, MediaTekBrom, QualcommEdl, AppleDfu, KeepConnected,
    ];

    public static Guide? Get(string id) => All.FirstOrDefault(g => g.Id == id);

    /// <summary>
    /// La guía correcta según lo que hay enchufado ahora mismo: con un equipo en modo de servicio,
    /// no desconectar; con ADB, aceptar la depuración; si no, ninguna.
    /// </summary>
    public static Guide? ForDevices(IEnumerable<(UsbKind Kind, bool Connected)> devices)
    {
        // The sequence is read once into a list because it is tested twice.
        var all = devices.ToList();
        // A device in service mode takes precedence over ADB, since unplugging it is the bigger
        // risk; disconnected entries are ignored.
        if (all.Any(d => d.Connected && UsbModes.IsService(d.Kind))) return KeepConnected;
        if (all.Any(d => d.Connected && d.Kind == UsbKind.Adb)) return AcceptAdb;
        return null;
    }
}
