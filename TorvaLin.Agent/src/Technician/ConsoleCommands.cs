/*
 * Immutable records carry a planned console command, a target hint and a run's outcome, and Ok
 * folds every failure signal into one check.
 */
namespace TorvaLin.Agent.Technician;

// Value objects for the Agent's terminal-only console command surface.

public sealed record ConsoleCommandPlan(
    ConsolePlanStatus Status,
    ConsoleTool      Tool,
    IReadOnlyList<string> Arguments,
    string           DisplayCommand,
    bool             IsDeviceInfo = false);

public sealed record ConsoleTargetHint(
    string  Vid,
    string  Pid,
    string? BusId = null);

public sealed record ConsoleRunResult(
    ConsolePlanStatus Status,
    int               ExitCode,
    bool              TimedOut,
    bool              Cancelled,
    string?           MissingToolName = null)
{
    /// <summary>
    /// An exit code of 0 alone is not success: a timeout, a cancellation, a non-Ready status or a
    /// named missing tool each makes Ok false.
    /// </summary>
    public bool Ok =>
        Status == ConsolePlanStatus.Ready
        && ExitCode == 0
        && !TimedOut
        && !Cancelled
        && MissingToolName is null;
}
