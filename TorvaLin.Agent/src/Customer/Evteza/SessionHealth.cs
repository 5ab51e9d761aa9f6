namespace TorvaLin.Agent.Customer.Evteza;

/// <summary>Health of a freshly opened WinUSB session (see Win32EvtezaSession.CheckHealth).</summary>
public enum SessionHealth
{
    Healthy,
    /// <summary>The device answers GET_CONFIGURATION with 0.</summary>
    Unconfigured,
    /// <summary>The device's configuration differs from the one the hub reports.</summary>
    ConfigurationMismatch,
    /// <summary>At least one pipe failed its reset.</summary>
    PipesFailing,
}
