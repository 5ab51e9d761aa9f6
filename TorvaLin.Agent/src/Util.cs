namespace TorvaLin.Agent;

public static class Util
{
    /// <summary>
    /// First existing file among candidates; else the first match for
    /// fileName in the folders listed in PATH.
    /// </summary>
    public static string? FindExecutable(string fileName, params string[] candidates)
    {
        // Candidates win over PATH in the order given; null or empty entries are skipped.
        foreach (var c in candidates)
            if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c;
        foreach (var p in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator))
        {
            // PATH entries may be quoted, so quotes are trimmed before combining. A malformed
            // entry throws ArgumentException and is passed over rather than ending the search.
            try { var f = Path.Combine(p.Trim('"'), fileName); if (File.Exists(f)) return f; }
            catch (ArgumentException) { /* invalid PATH entry; skip */ }
        }
        return null;
    }

    /// <summary>Path under the 64-bit Program Files folder, built from its segments.</summary>
    public static string ProgramFiles(params string[] parts)
    {
        // ProgramW6432 points at the 64-bit folder even from a 32-bit process, where
        // SpecialFolder.ProgramFiles would give the x86 one.
        var root = Environment.GetEnvironmentVariable("ProgramW6432")
                   ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return Path.Combine([root, ..parts]);
    }

    public static async Task SafeDelay(TimeSpan t, CancellationToken ct)
    {
        // Cancellation just ends the wait early; the caller sees a normal return.
        try { await Task.Delay(t, ct).ConfigureAwait(false); } catch (OperationCanceledException) { }
    }
}
