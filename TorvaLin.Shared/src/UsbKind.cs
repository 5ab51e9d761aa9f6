namespace TorvaLin.Shared;

/// <summary>Clase o modo de un USB según UsbModes.Detect.</summary>
public enum UsbKind
{
    Unknown,
    /// <summary>USB genérico: no es un teléfono ni otra clase conocida.</summary>
    Usb,
    Adb,
    Fastboot,
    Mtp,
    /// <summary>Teléfono por su VID de fabricante, sin un modo más concreto.</summary>
    Phone,
    Apple,
    AppleDfu,
    AppleRecovery,
    QualcommEdl,
    QualcommDiag,
    MediaTekBrom,
    MediaTekPreloader,
    MediaTekDownload,
    MediaTekMeta,
    SamsungDownload,
    UnisocDownload,
    Serial,
    Input,
    Storage,
}
