using System.Net.Http.Json;
using System.Text.Json;

namespace TorvaLin.Shared;

/// <summary>Fetches the public news feed over HTTPS: <c>GET /api/publico/novedades?programa=&lt;code&gt;</c>
/// (no login). Never fails: network → cached copy
/// (<c>%AppData%\…\novedades-&lt;prog&gt;.json</c>) → the embedded stock list. Anything off-shape is rejected,
/// and text is clamped (XSS/size surface).</summary>
public static class NewsFeed
{
    public const string PublicPath = "/api/publico/novedades";
    public const int MaxBytes = 256 * 1024;
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3.0); // never stall the UI on the relay
    private const int MaxReleasesRead = 40, MaxItemsRead = 24;           // per audience (unknown keys ignored)

    /// <summary>Per-audience cache: one <c>novedades-&lt;code&gt;.json</c> per program, so separate installs
    /// do not clobber each other's entries.</summary>
    public static string DefaultCachePath(NewsAudience who) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "Dralavik", "TorvaLin", $"novedades-{News.ProgramCode(who)}.json");

    /// <summary>Where a <see cref="LoadAsync"/> result came from.</summary>
    public enum Source { Server, Cache, Embedded }

    /// <summary>Resolves the feed for <paramref name="who"/>: network (+refreshes the cache) → cached copy →
    /// the embedded stock list. <paramref name="who"/> also decides which list the server entries fill.
    /// Never throws. <paramref name="cachePath"/>/<paramref name="baseUrl"/>/<paramref name="http"/> exist for
    /// tests (a disposable cache and endpoint). Production: <c>https://www.product.example</c>.</summary>
    public static Task<IReadOnlyList<NewsRelease>> LoadAsync(NewsAudience who, string? cachePath = null,
        string? baseUrl = null, HttpClient? http = null, TimeSpan? timeout = null) =>
        Task.Run(async () => (await LoadWithSourceAsync(who, cachePath, baseUrl, http, timeout).ConfigureAwait(false)).releases);

    public static async Task<(IReadOnlyList<NewsRelease> releases, Source source)> LoadWithSourceAsync(
        NewsAudience who, string? cachePath = null, string? baseUrl = null, HttpClient? http = null, TimeSpan? timeout = null)
    {
        // Resolving the AppData folder can throw; a null path turns off both cache read and write
        // instead of aborting the load.
        try { cachePath ??= DefaultCachePath(who); }
        catch { cachePath = null; }
        try
        {
            // Any exception from the download or parse falls through to the cache; the cache is
            // rewritten only with a body that parsed for this audience, so a rejected response
            // never replaces a good copy.
            byte[]? body = await DownloadAsync(who, ResolveBaseUrl(baseUrl), http, timeout ?? Timeout).ConfigureAwait(false);
            if (body != null && TryParse(body, who, out var fresh)) { SaveCache(cachePath, body); return (fresh, Source.Server); }
        }
        catch { }
        try
        {
            // The length check runs before reading, so an oversized cache file is skipped without
            // being loaded into memory.
            if (cachePath != null && File.Exists(cachePath) && new FileInfo(cachePath).Length <= MaxBytes &&
                TryParse(File.ReadAllBytes(cachePath), who, out var cached)) return (cached, Source.Cache);
        }
        catch { }
        // Reached when both network and cache fail or are rejected; this path never throws, so
        // callers always get a list.
        return (News.Embedded, Source.Embedded);
    }

    private static string ResolveBaseUrl(string? explicitBaseUrl)
    {
        if (!string.IsNullOrWhiteSpace(explicitBaseUrl)) return explicitBaseUrl.Trim();
        // No explicit base → production. Dev/test servers go in per-call (tests) — no process-wide env var.
        return ServerConfig.Website;
    }

    private static async Task<byte[]?> DownloadAsync(NewsAudience who, string baseUrl, HttpClient? http, TimeSpan timeout)
    {
        string url = baseUrl.TrimEnd('/') + PublicPath + "?programa=" + News.ProgramCode(who);
        // Only a client created here is disposed; a caller-supplied client stays open for reuse.
        bool own = http == null; http ??= new HttpClient();
        try
        {
            // One token covers headers and body, so the 3 s default bounds the whole download, not
            // each read.
            using var cts = new CancellationTokenSource(timeout);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.UserAgent.ParseAdd("TorvaLin/" + BuildInfo.Version);
            req.Headers.Accept.ParseAdd("application/json");
            // ResponseHeadersRead lets the status and declared length be checked before any body
            // bytes are buffered.
            using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return null;
            // A declared length is only a first check; chunked or lying responses are still capped
            // by the read loop below.
            if (res.Content.Headers.ContentLength is long cl && cl > MaxBytes) return null;
            await using var stream = await res.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024]; int n;
            while ((n = await stream.ReadAsync(chunk, cts.Token).ConfigureAwait(false)) > 0)
            {
                // The total is checked before writing, so the buffer never exceeds MaxBytes (256
                // KiB); one byte over rejects the whole body rather than truncating it.
                if (buffer.Length + n > MaxBytes) return null;
                buffer.Write(chunk, 0, n);
            }
            return buffer.ToArray();
        }
        finally { if (own) http.Dispose(); }
    }

    private static void SaveCache(string? path, byte[] body)
    {
        if (path == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // Writing to a sibling temp file then moving it means a reader never sees a
            // half-written cache.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, body);
            File.Move(tmp, path, overwrite: true);
        }
        catch { }
    }

    /// <summary>Parses <paramref name="who"/>'s part of a feed document — the technician audience gets the entries
    /// in the technician list, customers in the customer list. Missing top-level <c>programa</c> is accepted.
    /// <c>true</c> iff the shape is usable; <paramref name="releases"/> may then still be empty.</summary>
    public static bool TryParse(ReadOnlyMemory<byte> json, NewsAudience who, out IReadOnlyList<NewsRelease> releases)
    {
        releases = Array.Empty<NewsRelease>();
        // Skip an optional UTF-8 BOM.
        if (json.Span.StartsWith("\uFEFF"u8)) json = json.Slice(3);
        // Checked after the BOM is removed, so a BOM-only body counts as empty and is rejected.
        if (json.Length == 0 || json.Length > MaxBytes) return false;
        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            string? top = Str(root, "programa");
            // An empty or absent programa is accepted; only a non-empty value naming another
            // audience rejects the document.
            if (top != null && top.Length > 0 && News.ParseProgram(top) != who) return false; // someone else's feed
            if (!root.TryGetProperty("entregas", out var arr) || arr.ValueKind != JsonValueKind.Array) return false;

            var list = new List<NewsRelease>();
            foreach (var el in arr.EnumerateArray())
            {
                if (list.Count >= MaxReleasesRead) break; // bound memory from a hostile oversize list; unknown keys ignored
                if (el.ValueKind != JsonValueKind.Object) continue;
                string version = Clean(Str(el, "version"), 20);
                // A version that parses to 0.0.0 drops only this entry; the rest of the feed is
                // kept.
                if (AppVersions.Parse(version) == new Version(0, 0, 0)) continue;   // bad/unknown → drop only this entry
                DateOnly? date = DateOnly.TryParseExact(Str(el, "fecha"), "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
                    ? d : null;
                // Missing, non-integer or out-of-range revisions become 1, and anything below 1 is
                // raised to 1, e.g. 0 or -5 gives 1.
                int revision = el.TryGetProperty("revision", out var rv) && rv.ValueKind == JsonValueKind.Number && rv.TryGetInt32(out int i) ? Math.Max(1, i) : 1;
                var items = new List<NewsItem>();
                if (el.TryGetProperty("novedades", out var novs) && novs.ValueKind == JsonValueKind.Array)
                    foreach (var it in novs.EnumerateArray())
                    {
                        if (items.Count >= MaxItemsRead) break;
                        if (it.ValueKind != JsonValueKind.Object) continue;
                        string te = Clean(Str(it, "titulo_es"), 90), ti = Clean(Str(it, "titulo_en"), 90);
                        if (te.Length == 0 && ti.Length == 0) continue;             // unusable item
                        // The Spanish title falls back to English, but not the reverse, so ti may
                        // stay blank while te is filled.
                        if (te.Length == 0) te = ti;                                // present it in EN, not blank
                        items.Add(new NewsItem(News.ParseKind(Str(it, "tipo")) ?? NewsKind.Fixed, News.IconOrDefault(Str(it, "icono")), te, ti,
                            Clean(Str(it, "detalle_es"), 240), Clean(Str(it, "detalle_en"), 240)));
                    }
                list.Add(who == NewsAudience.Technician        // the technician reads the technician list; customers read the customer list
                    ? new NewsRelease(version, date, Technician: items, Customer: Array.Empty<NewsItem>(), Revision: revision)
                    : new NewsRelease(version, date, Technician: Array.Empty<NewsItem>(), Customer: items, Revision: revision));
            }
            // Returns true even when every entry was dropped, so an empty list is still cached and
            // shown as a server result.
            releases = list; return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or ArgumentException)
        { // malformed body shape / numbers / odd chars → rejected silently
            releases = Array.Empty<NewsRelease>(); return false;
        }
    }

    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Single line, sane length. Line breaks / non-printables → space, runs of spaces collapsed.</summary>
    private static string Clean(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Control characters, including CR, LF and tab, become spaces so the split below collapses
        // them with ordinary spaces.
        char[] a = s.Select(c => char.IsControl(c) ? ' ' : c).ToArray();
        string one = string.Join(' ', new string(a).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Trimming after the cut can leave fewer than max characters, e.g. "ab cd" with max 3
        // gives "ab".
        return one.Length <= max ? one : one[..max].TrimEnd();
    }
}
