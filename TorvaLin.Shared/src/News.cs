using System.Globalization;

namespace TorvaLin.Shared;

/// <summary>
/// One entry of a release's "what's new". It carries both languages so every
/// app can localise an item whatever the local UI language is.
/// <para>
/// <see cref="Icon"/> is a bare glyph tag (<c>Bolt</c>, <c>Copy</c>,
/// &#8230;) that each UI resolves on its own. An unknown tag falls back to
/// <see cref="News.DefaultIcon"/> rather than to an empty box.
/// </para>
/// </summary>
public sealed record NewsItem(
    NewsKind Kind,
    string Icon,
    string TitleEs,
    string TitleEn,
    string DetailEs,
    string DetailEn)
{
    public string KindKey => Kind switch
    {
        NewsKind.Improved => "n.kind.improved",
        NewsKind.Fixed => "n.kind.fixed",
        _ => "n.kind.new",
    };

    /// <summary>
    /// An empty English text falls back to the Spanish one, so an item missing its translation
    /// still shows something.
    /// </summary>
    public string Title(Lang lang) => lang == Lang.En && TitleEn.Length > 0 ? TitleEn : TitleEs;
    public string Detail(Lang lang) => lang == Lang.En && DetailEn.Length > 0 ? DetailEn : DetailEs;
}

/// <summary>
/// One app version's "what's new", split by who it is for.
/// <para>
/// <see cref="Version"/> is the semantic <c>Major.Minor.Patch</c> this version
/// IS. It is compared as a real <see cref="System.Version"/>, which is why
/// <c>1.10</c> is newer than <c>1.9</c>.
/// </para>
/// </summary>
public sealed record NewsRelease(
    string Version,
    DateOnly? Date,
    IReadOnlyList<NewsItem> Technician,
    IReadOnlyList<NewsItem> Customer,
    int Revision = 1)
{
    public IReadOnlyList<NewsItem> For(NewsAudience who) =>
        who == NewsAudience.Customer ? Customer : Technician;
}

/// <summary>
/// Release notes for the audience apps.
/// <para>
/// <see cref="Embedded"/> is the fallback used when no release list is passed in.
/// </para>
/// </summary>
public static class News
{
    /// <summary><see cref="Pending"/> returns at most this many releases.</summary>
    public const int MaxReleases = 3;

    /// <summary>
    /// Length limits for an item's title and detail text.
    /// </summary>
    public const int MaxTitle = 90;
    public const int MaxDetail = 240;

    /// <summary>Shown when an item does not name a known glyph.</summary>
    public const string DefaultIcon = "Bolt";

    /// <summary>
    /// Glyph tags an item may name.
    /// </summary>
    public static IReadOnlyList<string> Icons { get; } =
    [
        "Bolt", "Usb", "Phone", "Monitor", "Keyboard", "Chip", "Shield", "Download",
        "Refresh", "Copy", "Paste", "Folder", "Save", "Disk", "Pulse", "Link",
        "Chat", "Send", "Eye", "Key", "User", "Sound", "Terminal", "Check", "Warn",
    ];

    /// <summary>Built-in release notes, newest first.</summary>
    public static IReadOnlyList<NewsRelease> Embedded { get; } =
    [
        new NewsRelease("1.15", new DateOnly(2026, 11, 24),
            [
                Item(NewsKind.New, "Copy", "n.115.t.clipboard"),
                Item(NewsKind.New, "Folder", "n.115.t.drop"),
            ],
            [
                Item(NewsKind.New, "Folder", "n.115.c.transfer"),
            ]),
        new NewsRelease("1.14", new DateOnly(2026, 11, 24),
            [
                Item(NewsKind.New, "Monitor", "n.114.t.screen"),
                Item(NewsKind.New, "Chip", "n.114.t.devmgr"),
                Item(NewsKind.New, "Keyboard", "n.114.t.keys"),
                Item(NewsKind.Improved, "Usb", "n.114.t.usb"),
            ],
            [
                Item(NewsKind.New, "Shield", "n.114.c.screen"),
                Item(NewsKind.Improved, "Download", "n.114.c.update"),
            ]),
    ];

    /// <summary><c>"tecnico"</c> / <c>"cliente"</c> — the code of an audience.</summary>
    public static string ProgramCode(NewsAudience who) =>
        who == NewsAudience.Customer ? "cliente" : "tecnico";

    /// <summary>
    /// Trims and lower-cases first, so " Cliente " maps to Customer; anything else, including null,
    /// gives null.
    /// </summary>
    public static NewsAudience? ParseProgram(string? code) => (code ?? "").Trim().ToLowerInvariant() switch
    {
        "tecnico" => NewsAudience.Technician,
        "cliente" => NewsAudience.Customer,
        _ => null,
    };

    public static string KindCode(NewsKind kind) => kind switch
    {
        NewsKind.Improved => "mejora",
        NewsKind.Fixed => "arreglo",
        _ => "nuevo",
    };

    /// <summary>
    /// Same normalisation as ParseProgram: " MEJORA " gives Improved, unknown codes give null.
    /// </summary>
    public static NewsKind? ParseKind(string? code) => (code ?? "").Trim().ToLowerInvariant() switch
    {
        "nuevo" => NewsKind.New,
        "mejora" => NewsKind.Improved,
        "arreglo" => NewsKind.Fixed,
        _ => null,
    };

    /// <summary>
    /// Case-insensitive match that returns the canonical spelling from Icons, so "usb" becomes
    /// "Usb"; null or unknown gives DefaultIcon.
    /// </summary>
    public static string IconOrDefault(string? icon) =>
        icon is not null &&
        Icons.FirstOrDefault(i => string.Equals(i, icon.Trim(), StringComparison.OrdinalIgnoreCase))
            is { } known
            ? known
            : DefaultIcon;

    /// <summary>Both-language item, built from the text table's <c>.title</c> and <c>.text</c> keys.</summary>
    private static NewsItem Item(NewsKind kind, string icon, string key)
    {
        // Both keys must exist in Text.All; a missing key throws while Embedded is built.
        var (title, titleEn) = Text.All[key + ".title"];
        var (detail, detailEn) = Text.All[key + ".text"];
        return new NewsItem(kind, icon, title, titleEn, detail, detailEn);
    }

    /// <summary>
    /// Parses <see cref="AppSettings.NewsSeen"/>. <c>"0.2.0"</c> → v0.2.0
    /// revision 1; <c>"0.2.0+3"</c> → v0.2.0 revision 3; unreadable / empty →
    /// version 0.0.0, revision 0 ("nothing seen yet" — everything is unread).
    /// </summary>
    public static (Version Seen, int Revision) ParseSeen(string? seen)
    {
        var s = (seen ?? "").Trim();
        var version = AppVersions.Parse(s);
        // Unreadable or empty input parses to 0.0.0, and revision 0 then makes every release with
        // revision 1 or more count as unread.
        if (version == new Version(0, 0, 0))
        {
            return (version, 0);
        }
        var plus = s.IndexOf('+');
        // NumberStyles.None rejects signs and spaces, so "+-2" or "+ 2" fall back to revision 1; a
        // parsed "+0" is raised to 1.
        var revision = plus >= 0 && int.TryParse(s.AsSpan(plus + 1),
            NumberStyles.None, CultureInfo.InvariantCulture, out var r)
            ? Math.Max(1, r)
            : 1;
        return (version, revision);
    }

    /// <summary>
    /// The releases a user has not yet seen — a release counts when its version
    /// is <b>greater than</b> the one recorded, <b>or</b> its
    /// <see cref="NewsRelease.Revision"/> is higher than the recorded one
    /// (a <c>+N</c> in the seen marker).
    /// <para>
    /// Releases newer than the running build are skipped too: the user has not
    /// received them, so announcing one would make the notice a little lie. Newest
    /// first, and at most <see cref="MaxReleases"/> of them — on the first run that
    /// is the recent changes, but never an unbounded wall of text.
    /// </para>
    /// </summary>
    public static IReadOnlyList<NewsRelease> Pending(
        NewsAudience who, string? running, string? seen, IReadOnlyList<NewsRelease>? releases = null)
    {
        var now = AppVersions.Parse(running);
        var (last, lastRevision) = ParseSeen(seen);
        // A release counts only when it has items for this audience and is not newer than the
        // running build; past that, either a higher version or a higher revision than the seen
        // marker makes it unread, so a republished +N note resurfaces even at an already-seen
        // version.
        IReadOnlyList<NewsRelease> pending =
        [
            .. (releases ?? Embedded)
                .Where(r => r.For(who).Count > 0)
                .Select(r => (Release: r, Version: AppVersions.Parse(r.Version)))
                .Where(x => x.Version <= now && (x.Version > last || x.Release.Revision > lastRevision))
                .OrderByDescending(x => x.Version)
                .ThenByDescending(x => x.Release.Revision)
                .Take(MaxReleases)
                .Select(x => x.Release),
        ];
        return pending;
    }

    /// <summary>
    /// What <see cref="AppSettings.NewsSeen"/> becomes once the shown releases are
    /// on screen — the newest shown release and its <see cref="NewsRelease.Revision"/>,
    /// as <c>version</c> or <c>version+rev</c>. Never moves backwards, so nothing
    /// already announced is un-announced.
    /// </summary>
    public static string? SeenAfter(IReadOnlyList<NewsRelease> shown, string? seen = null)
    {
        if (shown.Count == 0)
        {
            return null;
        }
        var (lastSeen, lastRevision) = ParseSeen(seen);
        // Versions are compared numerically rather than as text, so "1.10" beats "1.9" here too.
        var newest = shown.MaxBy(r => AppVersions.Parse(r.Version))!;
        // If the newest shown release is older than the seen marker, the recorded version is kept
        // so the marker never moves backwards; the +N suffix is stripped here and rebuilt from the
        // larger revision below.
        var version = AppVersions.Parse(newest.Version) >= lastSeen
            ? newest.Version.Trim()
            : (seen ?? "").Trim().Split('+')[0];
        // The revision only ever grows: seen "1.14+3" and shown revision 1 gives "1.14+3", not
        // "1.14".
        var revision = Math.Max(lastRevision, shown.Max(r => r.Revision));
        // Revision 1 is the implied default, so it is written without a suffix; ParseSeen reads a
        // bare version back as revision 1.
        return revision <= 1 ? version : version + "+" + revision.ToString(CultureInfo.InvariantCulture);
    }
}
