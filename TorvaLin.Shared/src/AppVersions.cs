using System.Globalization;

namespace TorvaLin.Shared;

/// <summary>Versiones del producto ("1.14", "1.14.2", "1.18.0+sello") comparadas como números.</summary>
public static class AppVersions
{
    /// <summary>
    /// Major.Minor.Patch of <paramref name="s"/>; anything from a '+' on is ignored and missing
    /// parts count as 0, so "1.14" equals "1.14.0". Unreadable or empty gives 0.0.0.
    /// </summary>
    public static Version Parse(string? s)
    {
        var text = (s ?? "").Trim();
        var plus = text.IndexOf('+');
        if (plus >= 0) text = text[..plus];
        var parts = text.Split('.');
        if (parts.Length > 3) return new Version(0, 0, 0);
        var n = new int[3];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out n[i]))
                return new Version(0, 0, 0);
        return new Version(n[0], n[1], n[2]);
    }

    /// <summary>True when <paramref name="a"/> is an older version than <paramref name="b"/>.</summary>
    public static bool IsOlder(string? a, string? b) => Parse(a) < Parse(b);
}
