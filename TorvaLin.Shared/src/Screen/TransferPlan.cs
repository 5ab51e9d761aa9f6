namespace TorvaLin.Shared.Screen;

/// <summary>Per-file transfer events, fed to host callbacks.</summary>
public sealed record TransferInfo(uint Id, TransferPurpose Purpose, bool Outgoing,
                                  int FileCount, long TotalBytes, string Title, int TopLevelCount);
public readonly record struct TransferProgress(uint Id, long DoneBytes, long TotalBytes,
                                               int FileIndex, int FileCount, string FileName)
{
    /// <summary>
    /// TotalBytes of zero reads as 100%. Example: 512 of 2048 bytes gives 512*100/2048 = 25; the
    /// clamp holds a DoneBytes past TotalBytes or below zero inside 0..100.
    /// </summary>
    public int Percent => TotalBytes > 0 ? (int)Math.Clamp(DoneBytes * 100 / TotalBytes, 0, 100) : 100;
}
public readonly record struct TransferFileDone(uint Id, TransferPurpose Purpose, bool Outgoing, string Name, long Size, bool Ok);

/// <summary>A flattened transfer, built from the selected paths.
/// Names inside use unix separators so the wire manifest is platform-neutral.</summary>
public sealed class TransferPlan
{
    private TransferPlan(IReadOnlyList<TransferItem> items, long total, string title, int topLevel)
    {
        Items = items; TotalBytes = total; Title = title; TopLevelCount = topLevel;
    }

    public IReadOnlyList<TransferItem> Items { get; }
    public long TotalBytes { get; }
    public string? Title { get; }
    public int TopLevelCount { get; }

    public TransferManifest ToManifest(uint id, TransferPurpose purpose)
        => new(id, purpose, Items.Select(i => new TransferEntry(i.Name, i.Size)).ToList());

    /// <summary>
    /// Limits apply to the whole plan, across every selection.
    /// </summary>
    private const int MaxEntries = 2000;          // files in the whole plan
    private const int MaxDepth = 12;              // nested folder levels
    private const long MaxFileSize = 4L << 30;    // largest single file
    private const long MaxTotal = 8L << 30;       // largest transfer in all

    /// <summary>Bytes a sender may have unacknowledged when a transfer starts (see TransferWindow).</summary>
    public const int InitialWindow = 65536;

    public static TransferPlan? Build(ITransferFiles files, IReadOnlyList<string> paths,
                                      out TransferError error, out string? offending)
    {
        error = TransferError.None; offending = null;
        var items = new List<TransferItem>();
        // Top-level names share one case-insensitive set, so two selections that differ only by
        // case still land as distinct names side by side.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? title = null;
        long total = 0;
        var topLevel = 0;

        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            var clean = path.TrimEnd('/', '\\');
            if (clean.Length == 0)
                continue;
            // "C:" and "C:\" address a drive, not a file or folder inside one.
            if (clean.Length == 2 && clean[1] == ':' && char.IsAsciiLetter(clean[0]))
            { error = TransferError.BadName; offending = path; return null; }
            // The filesystem is read here, so it is guarded here too: a path that disappears or cannot be read is skipped.
            bool isDir, isFile;
            try
            {
                isDir = files.DirectoryExists(clean);
                // FileExists is asked only when the path is not a folder, so a path is never
                // treated as both.
                isFile = !isDir && files.FileExists(clean);
            }
            catch (Exception ex) when (IsDiskError(ex))
            {
                continue;   // unreadable — say nothing, push what the user did pick
            }
            if (!isDir && !isFile)
                continue;   // does not exist, nothing to send
            // A path whose leaf sanitizes to nothing cannot be made safe. Refuse it, and name it, like any other bad name.
            var leaf = TransferNames.SanitizeComponent(TransferNames.Leaf(clean));
            if (string.IsNullOrEmpty(leaf))
            { error = TransferError.BadName; offending = TransferNames.Leaf(clean); return null; }
            // Unique consults the names already taken and returns null when it cannot produce a
            // free one; that refuses the whole plan.
            var rel = TransferNames.Unique(leaf, isFile, used.Contains);
            if (rel is null)
            { error = TransferError.BadName; offending = leaf; return null; }
            used.Add(rel);
            // The first accepted selection names the whole transfer; title stays null only when no
            // selection was accepted, and then the plan is not built.
            title ??= rel;
            // The top-level count is what ended up next to each other in the destination, so it counts selections, not files.
            topLevel++;

            if (isFile)
            {
                // Any refusal inside Add or Walk has already set error and offending, so the plan
                // is abandoned as it stands.
                if (!Add(files, clean, rel, items, ref total, ref error, ref offending)) return null;
                continue;
            }
            if (!Walk(files, clean, rel, 1, items, ref total, ref error, ref offending)) return null;
        }

        // Every selection skipped or empty after walking ends as Empty, not as success with
        // nothing to send.
        if (items.Count == 0)
        { error = TransferError.Empty; return null; }
        return new TransferPlan(items, total, title, topLevel);
    }

    // Walk one folder of a selection: its files first, then its subfolders, each in a stable order.
    // A name found during the walk is sanitised and made unique within its own folder.
    private static bool Walk(ITransferFiles files, string dir, string relative, int depth,
                             List<TransferItem> items, ref long total, ref TransferError error, ref string? offending)
    {
        List<string> filesHere, dirsHere;
        try
        {
            // Sorting ordinal ignore-case gives the same order on every run and platform, so the
            // same folder always yields the same names and uniqueness suffixes.
            filesHere = files.ListFiles(dir).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            dirsHere = files.ListDirectories(dir).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex) when (IsDiskError(ex))
        {
            // One folder that cannot be read must not fail the rest of a selection.
            return true;
        }

        // One set serves both files and subfolders of this folder, so a file and a folder can
        // never take the same name in the destination.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in filesHere)
        {
            var finalName = Child(TransferNames.Leaf(file), true, used);
            if (finalName is null)
            { error = TransferError.BadName; offending = TransferNames.Leaf(file); return false; }
            if (!Add(files, file, relative + "/" + finalName, items, ref total, ref error, ref offending)) return false;
        }
        foreach (var sub in dirsHere)
        {
            // The top selection walks at depth 1, so a subfolder is refused once it would reach
            // depth 12; the whole transfer fails and names that folder rather than cutting it off
            // quietly.
            if (depth + 1 >= MaxDepth)
            { error = TransferError.BadName; offending = TransferNames.Leaf(sub); return false; }
            var finalName = Child(TransferNames.Leaf(sub), false, used);
            if (finalName is null)
            { error = TransferError.BadName; offending = TransferNames.Leaf(sub); return false; }
            if (!Walk(files, sub, relative + "/" + finalName, depth + 1, items, ref total, ref error, ref offending)) return false;
        }
        return true;
    }

    // Sanitise one name found during a walk and make it unique within its folder; null when nothing usable is left.
    private static string? Child(string leaf, bool isFile, HashSet<string> used)
    {
        var name = TransferNames.SanitizeComponent(leaf);
        if (name.Length == 0) return null;
        var unique = TransferNames.Unique(name, isFile, used.Contains);
        if (unique is not null) used.Add(unique);
        return unique;
    }

    // Add one file. Name and size are validated here too, so every way of growing the plan is held to the same rules.
    private static bool Add(ITransferFiles files, string path, string name, List<TransferItem> items,
                            ref long total, ref TransferError error, ref string? offending)
    {
        long size;
        try { size = files.FileLength(path); }
        catch (Exception ex) when (IsDiskError(ex))
        { return true; }   // file vanished or unreadable since enumeration — drop it
        // The relative name is held to 150 characters and 600 UTF-8 bytes, and must already be sanitized.
        if (name.Length > 150 || System.Text.Encoding.UTF8.GetByteCount(name) > 600 || TransferNames.Sanitize(name) != name)
        { error = TransferError.BadName; offending = TransferNames.Leaf(name); return false; }
        // The size checks come before the entry count, so an oversized file reports TooBig even
        // when the list is also full. Example: 3 GiB already planned plus a 6 GiB file passes the
        // 4 GiB single-file check only if under it; here 6 GiB fails as TooBig, and 5 GiB + 4 GiB
        // also fails, over the 8 GiB total.
        if (size > MaxFileSize || total + size > MaxTotal)
        { error = TransferError.TooBig; offending = TransferNames.Leaf(name); return false; }
        if (items.Count >= MaxEntries)
        { error = TransferError.TooMany; return false; }
        // A negative length from the filesystem counts as zero, so it can neither shrink the total
        // nor go out as a negative size.
        items.Add(new TransferItem(path, name, Math.Max(0, size)));
        total += Math.Max(0, size);
        return true;
    }

    // A path that exists when listed can be gone or unreadable by the time it is read, or carry a reserved or invalid name.
    internal static bool IsDiskError(Exception ex)
        => ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException;
}
