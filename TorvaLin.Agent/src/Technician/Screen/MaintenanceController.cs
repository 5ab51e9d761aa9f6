namespace TorvaLin.Agent.Technician.Screen;

/// <summary>
/// El modo de espera del cliente tal como lo cuenta su puesto: si lo permite, si está puesto y si
/// su ventana queda fuera de la captura. El estado (mensaje 17) es un byte: 0 apagado, otro valor
/// encendido, y con el bit <see cref="Hidden"/> además oculto a la captura.
/// </summary>
public sealed class MaintenanceController
{
    public const byte Hidden = 2;

    public bool Allowed { get; private set; }
    public bool Active { get; private set; }
    public bool HiddenFromCapture { get; private set; }

    /// <summary>Sin permiso no queda nada puesto: una conexión nueva no hereda la anterior.</summary>
    public void SetAllowed(bool allowed)
    {
        Allowed = allowed;
        if (!allowed) Active = HiddenFromCapture = false;
    }

    /// <summary>El estado que manda el puesto; que lo mande ya dice que lo permite.</summary>
    public void Applied(byte state)
    {
        Allowed = true;
        Active = state != 0;
        HiddenFromCapture = Active && (state & Hidden) != 0;
    }
}
