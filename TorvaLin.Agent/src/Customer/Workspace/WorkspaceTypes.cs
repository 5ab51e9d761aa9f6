namespace TorvaLin.Agent.Customer.Workspace;

/// <summary>The maintenance session's local presence (<see cref="WorkspaceSessionService"/>).</summary>
public interface IWorkspaceSessionService
{
    bool IsMaintenanceActive { get; }
    bool MaintenanceHiddenFromCapture { get; }
    event Action? Changed;
    bool StartMaintenanceSession();
    void SuspendMaintenanceSession();
    void StopMaintenanceSession();
}

/// <summary>The visible agent window of a maintenance session; the UI provides it.</summary>
public interface IWorkspaceOverlayHost
{
    /// <summary>Raised when the window closed other than through <see cref="Close"/>.</summary>
    event Action? Closed;
    /// <summary>True once the window shows.</summary>
    bool Show();
    void Hide();
    void Close();
    /// <summary>True when the window is excluded from screen capture.</summary>
    bool HiddenFromCapture { get; }
}

/// <summary>Where a local mouse event falls on the workspace overlay.</summary>
public enum LocalInputZone { None, Exit, StopShare, Arcade }

/// <summary>What the capture hook does with a local input event.</summary>
public enum LocalInputDisposition { PassThrough, ConsumeExit, ConsumeStopShare, ConsumeArcade, ConsumeIgnore }
