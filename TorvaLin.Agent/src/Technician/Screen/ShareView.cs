namespace TorvaLin.Agent.Technician.Screen;

/// <summary>Lo que la ventana ofrece con lo que se suelta encima.</summary>
public enum ShareDropState
{
    /// <summary>Sin enlace o sin permiso del cliente: no se ofrece nada.</summary>
    Unavailable,
    /// <summary>Solo se mira: se avisa de que hace falta el control.</summary>
    WatchingOnly,
    /// <summary>Con el control activo: lo soltado se envía.</summary>
    Ready,
}

/// <summary>Qué muestra la franja de archivos de la ventana.</summary>
public enum ShareViewKind { Hidden, Preparing, Sending, Receiving, Asking, WaitingApproval, Received }

/// <summary>
/// La franja de archivos ya redactada: su texto, si se puede cancelar y, para un aviso
/// (<see cref="ShareViewKind.Received"/>), la carpeta de lo recibido y su serie para retirarlo.
/// </summary>
public sealed record ShareView(ShareViewKind Kind, string Text, bool CanCancel = false, string? Folder = null, int Serial = 0)
{
    public static readonly ShareView None = new(ShareViewKind.Hidden, "");
}
