namespace TorvaLin.Shared.Protocol;

/// <summary>Dispositivo expuesto (compartido con el usbipd vendorizado).</summary>
public sealed class DeviceInfo
{
    public string BusId { get; set; } = "";
    public string Vid { get; set; } = "";
    public string Pid { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Every field is compared in SameAs; a field added here must be added there as well.
    /// </summary>
    public bool Present { get; set; }
    public bool InUse { get; set; }
    /// <summary>El proceso no puede abrir el USB: falta el permiso
    /// de USB (Android lo da aparte del de root). Por eso no sale el móvil.</summary>
    public bool NeedsPermission { get; set; }
    /// <summary>Por qué el dispositivo no está utilizable, en una frase. Solo lo
    /// manda el agente Android —la única plataforma que no refleja el USB entero—:
    /// sin él, un cliente nuevo sabe que falla pero no dice por qué.</summary>
    public string? Issue { get; set; }

    /// <summary>Copia a usar en vistas: el listado de dispositivos se reutiliza como
    /// almacén y dos vistas con la misma referencia se contagian las selecciones.</summary>
    public DeviceInfo Clone() => (DeviceInfo)MemberwiseClone();

    /// <summary>Si dos mediciones son el mismo móvil en el mismo estado.</summary>
    public bool SameAs(DeviceInfo o) =>
        BusId == o.BusId && Vid == o.Vid && Pid == o.Pid && Description == o.Description
        && Present == o.Present && InUse == o.InUse
        && NeedsPermission == o.NeedsPermission && Issue == o.Issue;

    /// <summary>
    /// Both halves are upper-cased together, e.g. "18d1" and "4ee7" give "18D1:4EE7"; an empty Vid
    /// shows a dash.
    /// </summary>
    public string VidPid => Vid.Length > 0 ? (Vid + ":" + Pid).ToUpperInvariant() : "—";
}
