using System.IO;
using System.Linq;

namespace TorvaLin.Shared.Screen;

/// <summary>
/// The real file access over <c>System.IO</c>. Received files get a Zone.Identifier mark (zone 3)
/// so the system treats what came from another PC as foreign.
/// </summary>
public sealed class DiskTransferFiles : ITransferFiles
{
    /// <summary>Zone.Identifier ADS content — Internet zone = 3: files that came from another PC
    /// are treated as downloaded.</summary>
    public const string ZoneMark = "[ZoneTransfer]\r\nZoneId=3\r\n";

    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public long FileLength(string path) => new FileInfo(path).Length;

    public IEnumerable<string> ListFiles(string directory) => Directory.EnumerateFiles(directory);

    public IEnumerable<string> ListDirectories(string directory)
    {
        foreach (var child in Directory.EnumerateDirectories(directory))
        {
            FileAttributes attr;
            try { attr = File.GetAttributes(child); }
            catch (Exception e) when (TransferPlan.IsDiskError(e)) { continue; }
            // Reparse point (junction/symlink): following it could escape the chosen subtree
            // or enter an unbounded plan.
            if ((attr & FileAttributes.ReparsePoint) == 0) yield return child;
        }
    }

    // shared reading: a file another program (editor, antivirus) holds open can still be sent
    public Stream OpenRead(string path) => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1, FileOptions.SequentialScan);
    /// <summary>
    /// Creates intermediate directories too and does nothing if the path already exists.
    /// </summary>
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    // CreateNew: an existing file is never overwritten
    public Stream CreateNew(string path) => new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1);

    public void DeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (TransferPlan.IsDiskError(e)) { }
    }

    public void DeleteDirectoryIfEmpty(string path)
    {
        try
        {
            // never recursive: only goes if it is completely empty
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
        }
        catch (Exception e) when (TransferPlan.IsDiskError(e)) { }
    }

    public long? FreeBytes(string directory)
    {
        try
        {
            var path = Path.GetFullPath(directory); // DriveInfo needs a path that exists
            while (path != null && !Directory.Exists(path)) path = Path.GetDirectoryName(path);
            if (path == null) return null;
            if (OperatingSystem.IsWindows()) path = Path.GetPathRoot(path) ?? path; // drive root
            return new DriveInfo(path).AvailableFreeSpace;
        }
        catch (Exception e) when (TransferPlan.IsDiskError(e)) { return null; }
    }

    public void MarkFromOtherPc(string path)
    {
        if (!OperatingSystem.IsWindows()) return; // NTFS ADS - Windows only
        // Written as the path's Zone.Identifier alternate data stream.
        try { File.WriteAllText(path + ":Zone.Identifier", ZoneMark); }
        catch (Exception e) when (TransferPlan.IsDiskError(e)) { } // a missing mark does not lose the file
    }
}
