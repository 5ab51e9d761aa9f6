using System.Reflection;
using System.Text;
using TorvaLin.Shared;
using Xunit;

namespace TorvaLin.Tests.Shared;

public class NewsAndVersionTests
{
    [Fact]
    public void VersionsCompareAsNumbers()
    {
        Assert.True(AppVersions.IsOlder("1.9", "1.10"));
        Assert.False(AppVersions.IsOlder("1.14", "1.14.0"));
        Assert.Equal(new Version(1, 18, 0), AppVersions.Parse("1.18+abc"));
        Assert.Equal(new Version(0, 0, 0), AppVersions.Parse("v1.x"));
        var info = typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
        Assert.Equal(info.Split('+')[0], BuildInfo.Version);
    }

    [Fact]
    public void FeedParsesOnlyItsAudienceIntoItsList()
    {
        var json = Encoding.UTF8.GetBytes("""
            {"programa":"tecnico","entregas":[
              {"version":"1.20","fecha":"2026-01-02","revision":2,"novedades":[
                {"tipo":"mejora","icono":"usb","titulo_es":"Más\nrápido","titulo_en":"Faster"},
                {"tipo":"???","titulo_en":"Only English"},
                {"titulo_es":"","titulo_en":""}]},
              {"version":"nope","novedades":[]}]}
            """);
        Assert.True(NewsFeed.TryParse(json, NewsAudience.Technician, out var list));
        var r = Assert.Single(list);
        Assert.Equal(("1.20", 2, 0), (r.Version, r.Revision, r.Customer.Count));
        Assert.Equal(2, r.Technician.Count);
        Assert.Equal((NewsKind.Improved, "Usb", "Más rápido"), (r.Technician[0].Kind, r.Technician[0].Icon, r.Technician[0].TitleEs));
        Assert.Equal((NewsKind.Fixed, "Only English"), (r.Technician[1].Kind, r.Technician[1].Title(Lang.Es)));

        Assert.False(NewsFeed.TryParse(json, NewsAudience.Customer, out _));
        Assert.False(NewsFeed.TryParse("[]"u8.ToArray(), NewsAudience.Technician, out _));
    }

    [Fact]
    public void PendingSkipsSeenAndUnreleasedAndSeenNeverGoesBack()
    {
        NewsItem item = new(NewsKind.New, "Bolt", "t", "t", "d", "d");
        NewsRelease Rel(string v, int rev = 1) => new(v, null, [item], [], rev);
        IReadOnlyList<NewsRelease> all = [Rel("1.9"), Rel("1.10"), Rel("1.11", 2), Rel("2.0")];

        var pending = News.Pending(NewsAudience.Technician, "1.11", "1.10", all);
        Assert.Equal(["1.11"], pending.Select(r => r.Version));
        Assert.Empty(News.Pending(NewsAudience.Customer, "1.11", null, all));
        Assert.Equal("1.11+2", News.SeenAfter(pending, "1.10"));
        Assert.Empty(News.Pending(NewsAudience.Technician, "1.11", "1.11+2", all));
        Assert.Equal("1.11+3", News.SeenAfter([Rel("1.9")], "1.11+3"));
        // A first run of this build announces the built-in 1.15 note.
        Assert.Contains("1.15", News.Pending(NewsAudience.Technician, BuildInfo.Version, null).Select(r => r.Version));
    }
}
