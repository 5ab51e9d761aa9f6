using TorvaLin.Shared;

namespace TorvaLin.Agent.Customer.Workspace;

/// <summary>
/// Owns the single shared maintenance session's local presence: the visible agent
/// window. At most one is active per service, however many start requests arrive,
/// and every stop path closes it.
/// </summary>
public sealed class WorkspaceSessionService : IWorkspaceSessionService, IDisposable
{
    private readonly IWorkspaceOverlayHost? _host;
    private readonly object _gate = new();
    private bool _active;
    private bool _hidden;
    private bool _disposed;

    public WorkspaceSessionService(IWorkspaceOverlayHost? host = null)
    {
        _host = host;
        if (_host is not null) _host.Closed += OnHostClosed;
    }

    public bool IsMaintenanceActive { get { lock (_gate) return _active; } }
    public bool MaintenanceHiddenFromCapture { get { lock (_gate) return _active && _hidden; } }

    public event Action? Changed;

    /// <summary>
    /// Repeated starts while active return true without showing the window again.
    /// </summary>
    public bool StartMaintenanceSession()
    {
        IWorkspaceOverlayHost? host;
        lock (_gate)
        {
            if (_disposed) return false;
            if (_active) return true;
            host = _host;
        }

        // No host in a headless build: there is nothing to show.
        if (host is null) return false;

        bool shown;
        try { shown = host.Show(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Diag.Note($"Espera: no se pudo abrir la ventana ({e.GetType().Name})"); shown = false; }
        // Active is set only after Show succeeds; a failed Show leaves the service inactive.
        if (!shown) return false;

        bool hidden;
        // A failure reading the capture-exclusion state is treated as not hidden.
        try { hidden = host.HiddenFromCapture; }
        catch { hidden = false; }

        lock (_gate)
        {
            _active = true;
            _hidden = hidden;
        }
        Raise();
        return true;
    }

    public void SuspendMaintenanceSession()
    {
        IWorkspaceOverlayHost? host; bool wasActive;
        // State is cleared before Hide so concurrent readers see inactive immediately; Changed
        // fires only if a session was actually active.
        lock (_gate) { host = _host; wasActive = _active; _active = false; _hidden = false; }
        try { host?.Hide(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Diag.Note($"Espera: no se pudo ocultar la ventana ({e.GetType().Name})"); }
        if (wasActive) Raise();
    }

    public void StopMaintenanceSession()
    {
        IWorkspaceOverlayHost? host; bool wasActive;
        // Close runs even when inactive, so a stray window is still closed.
        lock (_gate) { host = _host; wasActive = _active; _active = false; _hidden = false; }
        try { host?.Close(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Diag.Note($"Espera: no se pudo cerrar la ventana ({e.GetType().Name})"); }
        if (wasActive) Raise();
    }

    // The operator closed the window another way: the session may not stay claimed.
    private void OnHostClosed()
    {
        bool wasActive;
        lock (_gate) { wasActive = _active; _active = false; _hidden = false; }
        if (wasActive) Raise();
    }

    private void Raise()
    {
        // A subscriber's exception is logged so it cannot break a start or stop path.
        try { Changed?.Invoke(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Diag.Note($"Espera: {e.GetType().Name}"); }
    }

    public void Dispose()
    {
        // Setting disposed first prevents a concurrent start from reopening the window during
        // teardown.
        lock (_gate) _disposed = true;
        // Unsubscribing before the close keeps the host's Closed event from raising Changed a
        // second time.
        if (_host is not null) _host.Closed -= OnHostClosed;
        StopMaintenanceSession();
    }
}
