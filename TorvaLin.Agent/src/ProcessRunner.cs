using System.Diagnostics;

namespace TorvaLin.Agent;

/// <summary>Runs a command-line tool hidden and collects what it printed.</summary>
public static class ProcessRunner
{
    /// <summary>Ok is a zero exit code within the time limit; ExitCode is -1 when the limit ran out.</summary>
    public sealed record Result(bool Ok, string Output, int ExitCode);

    /// <summary>
    /// Runs <paramref name="exe"/> with <paramref name="args"/>. Output is what the tool wrote to
    /// stderr followed by stdout, so a warning comes before a JSON reply and the reply stays last.
    /// When <paramref name="timeout"/> runs out the process tree is killed and the result is not Ok;
    /// a cancelled <paramref name="ct"/> kills it too and throws. A tool that cannot start throws.
    /// </summary>
    public static async Task<Result> RunAsync(string exe, IEnumerable<string> args, TimeSpan timeout,
        CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var p = Process.Start(psi) ?? throw new InvalidOperationException("No se pudo iniciar " + exe);
        var stdout = p.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stderr = p.StandardError.ReadToEndAsync(CancellationToken.None);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        var timedOut = false;
        try { await p.WaitForExitAsync(limit.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch { /* already gone */ }
            ct.ThrowIfCancellationRequested();
            timedOut = true;
        }

        // Killed children may keep the pipes open a moment; the output read so far is enough then.
        var wait = Task.WhenAll(stdout, stderr);
        await Task.WhenAny(wait, Task.Delay(TimeSpan.FromSeconds(2), CancellationToken.None)).ConfigureAwait(false);
        var output = (stderr.IsCompletedSuccessfully ? stderr.Result : "") + (stdout.IsCompletedSuccessfully ? stdout.Result : "");
        if (timedOut) return new Result(false, output, -1);
        return new Result(p.ExitCode == 0, output, p.ExitCode);
    }
}
