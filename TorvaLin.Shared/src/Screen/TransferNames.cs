using System.Text;

namespace TorvaLin.Shared.Screen;

/// <summary>
/// Names of transferred files: what is safe to create on Windows, names made unique, and sizes
/// as shown in the log. Relative names use '/' between folders.
/// </summary>
public static class TransferNames
{
    /// <summary>Highest "(n)" suffix tried before giving up on a free name.</summary>
    private const int MaxSuffix = 999;

    private static readonly string[] Reserved =
    [
        "CON", "PRN", "AUX", "NUL",
        "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
        "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9"
    ];

    /// <summary>The last part of a path, after its last '/' or '\'.</summary>
    public static string Leaf(string path) => path[(path.LastIndexOfAny(['/', '\\']) + 1)..];

    /// <summary>The first folder of a relative name, or the name itself when it has none.</summary>
    public static string Top(string name)
    {
        int slash = name.IndexOf('/');
        return slash < 0 ? name : name[..slash];
    }

    /// <summary>
    /// One file or folder name made safe for Windows: control characters dropped, characters
    /// Windows refuses (separators included) replaced by '_', leading spaces and trailing spaces
    /// and dots trimmed, device names prefixed with '_'. Empty when nothing usable is left.
    /// </summary>
    public static string SanitizeComponent(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            if (char.IsControl(c)) continue;
            sb.Append(c is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*' ? '_' : c);
        }
        var clean = sb.ToString().TrimStart(' ').TrimEnd(' ', '.');
        if (clean.Length == 0) return "";
        // "CON", "con.txt" and "Com1.log" all open a device on Windows.
        int dot = clean.IndexOf('.');
        var stem = (dot < 0 ? clean : clean[..dot]).TrimEnd(' ');
        return Array.Exists(Reserved, r => r.Equals(stem, StringComparison.OrdinalIgnoreCase)) ? "_" + clean : clean;
    }

    /// <summary>
    /// A relative name from the other side, each part sanitized; null when it is empty, absolute
    /// or has a part that leaves nothing ("", ".", "..").
    /// </summary>
    public static string? Sanitize(string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var parts = name.Split('/');
        for (int i = 0; i < parts.Length; i++)
        {
            parts[i] = SanitizeComponent(parts[i]);
            if (parts[i].Length == 0) return null;
        }
        return string.Join('/', parts);
    }

    /// <summary>
    /// The name itself when <paramref name="taken"/> says it is free, otherwise "name (2)",
    /// "name (3)"… (a file keeps its extension last); null when none is free.
    /// </summary>
    public static string? Unique(string name, bool isFile, Func<string, bool> taken)
    {
        if (!taken(name)) return name;
        int dot = isFile ? name.LastIndexOf('.') : -1;
        // ".profile" has no extension: the dot is the whole start of the name.
        var (stem, ext) = dot > 0 ? (name[..dot], name[dot..]) : (name, "");
        for (int n = 2; n <= MaxSuffix; n++)
        {
            var candidate = $"{stem} ({n}){ext}";
            if (!taken(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>A short size in the language's number format: "230 B", "12 KB", "320 MB", "1.4 GB".</summary>
    public static string Size(long bytes, Lang lang)
    {
        var culture = Text.Culture(lang);
        return bytes >= 1024L * 1024 * 1024 ? string.Format(culture, "{0:0.0} GB", bytes / (1024d * 1024 * 1024))
            : bytes >= 1024L * 1024 ? string.Format(culture, "{0:0} MB", bytes / (1024d * 1024))
            : bytes >= 1024 ? string.Format(culture, "{0:0} KB", bytes / 1024d)
            : string.Format(culture, "{0} B", bytes);
    }
}
