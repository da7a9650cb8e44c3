/*
 * Tests the iptv-org catalogue using data sets written straight into its cache, so
 * RefreshIfStaleAsync finds them fresh and reads them without fetching. The first test checks
 * which streams survive the country, category, language, NSFW and blocklist filters, and how a
 * feed's title is built. The second checks that receiver channel names mark internet channels as
 * duplicates through alternative names. WriteCache is internal so other test classes can reuse it.
 */
using Headend.Channels;
using Headend.Iptv;
using Headend.Tests.Support;
using Xunit;

namespace Headend.Tests.Iptv;

public class IptvOrgCatalogTests
{
    /// <summary>The iptv-org data sets as the cache keeps them: fresh, so nothing is fetched.</summary>
    internal static void WriteCache(string channels, string streams = "[]", string blocklist = "[]", string guides = "[]")
    {
        // All five data sets are written; countries is always an empty array.
        foreach (var (name, json) in new[] { ("channels", channels), ("streams", streams), ("blocklist", blocklist), ("countries", "[]"), ("guides", guides) })
        {
            // PathOf is nullable; the null-forgiving operator asserts these names have a path.
            var path = IptvOrgApi.PathOf(name)!;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, json);
        }
    }

    /// <summary>
    /// One channel as JSON. The name is the id minus its last three characters ("ProTV.ro" gives
    /// "ProTV"), and alt is spliced in raw, so callers pass quoted JSON strings.
    /// </summary>
    private static string Channel(string id, string country = "RO", string category = "general", string language = "ron", bool nsfw = false, string alt = "")
        => $$"""{"id":"{{id}}","name":"{{id[..^3]}}","alt_names":[{{alt}}],"country":"{{country}}","categories":["{{category}}"],"languages":["{{language}}"],"is_nsfw":{{(nsfw ? "true" : "false")}}}""";

    [Fact]
    public async Task Streams_AreFilteredByCountryCategoryLanguageNsfwAndBlocklist()
    {
        // Filter lists are comma-separated and may include spaces.
        var settings = TestPlugin.Create(c => { c.IptvOrgCountries = "RO, MD"; c.IptvOrgCategories = "general"; c.IptvOrgLanguages = "ron"; }).Configuration;
        string[] ids = ["ProTV.ro", "Moldova.md", "France.fr", "Kids.ro", "Magyar.ro", "Adult.ro", "Blocked.ro"];
        WriteCache(
            "[" + string.Join(",", Channel("ProTV.ro"), Channel("Moldova.md", country: "MD"), Channel("France.fr", country: "FR"),
                Channel("Kids.ro", category: "kids"), Channel("Magyar.ro", language: "hun"), Channel("Adult.ro", nsfw: true), Channel("Blocked.ro")) + "]",
            "[" + string.Join(",", ids.Select(id => $$"""{"channel":"{{id}}","url":"http://x/{{id}}"}""")) + ","
                + """{"channel":"ProTV.ro","feed":"HD","url":"http://x/hd","quality":"1080p","labels":["Geo-blocked"],"referrer":"http://r/","user_agent":"UA"}]""",
            """[{"channel":"Blocked.ro","reason":"dmca"}]""",
            """[{"channel":"ProTV.ro","site":"programetv.ro","site_id":"pro-tv"}]""");
        await IptvOrgCatalog.RefreshIfStaleAsync(CancellationToken.None);

        using var streams = IptvOrgApi.Open("streams")!;
        using var blocklist = IptvOrgApi.Open("blocklist");
        var entries = IptvCatalog.EntriesFromApi(settings, IptvOrgCatalog.Data.Channels, streams.RootElement, blocklist?.RootElement);

        // Expected to survive: ProTV.ro and Moldova.md, plus ProTV's HD feed with TvgId
        // channel@feed. The other five fail, in order, on country, category, language, NSFW and
        // the blocklist.
        Assert.Equal(["ProTV.ro", "Moldova.md", "ProTV.ro@HD"], entries.Select(e => e.TvgId));
        // The feed title is the channel name, then the quality in parentheses, then the labels in
        // brackets.
        Assert.Equal(("ProTV (1080p) [Geo-blocked]", "http://r/", "UA"), (entries[2].Title, entries[2].Referrer, entries[2].UserAgent));
        // Get is queried with a lower-cased id, and guides map a site to its site_id.
        Assert.Equal("pro-tv", IptvOrgCatalog.Get("protv.ro")!.Guides["programetv.ro"]);
    }

    [Fact]
    public void ReceiverChannels_MarkInternetDuplicates_ByAltNames()
    {
        TestPlugin.Create();
        WriteCache("[" + Channel("TVR1.ro", alt: "\"TVR Unu\"") + "]");
        List<IptvChannel> channels = [new() { Id = "iptv_tvr1_ro", TvgId = "TVR1.ro", Name = "TVR 1" }, new() { Id = "iptv_other", Name = "Other" }];

        // The receiver channel "TVR Unu" matches TVR1.ro through its alternative name. A channel
        // without a TvgId stays unmarked.
        IptvCatalog.MarkDuplicates(channels, ["TVR Unu"], IptvOrgCatalog.Match);

        Assert.Equal(["TVR Unu", null], channels.Select(c => c.DuplicateOf));
    }
}
