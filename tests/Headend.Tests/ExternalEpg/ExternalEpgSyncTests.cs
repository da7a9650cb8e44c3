/*
 * Drives ExternalEpgSync.SyncSourceAsync against fake guide sources and a real XMLTV file, then
 * reads the results back from ExternalEpgStore and the Jellyfin listings provider. Settings
 * enables only the source under test and maps channel N to source channel sN by hand. Source
 * builds a fake IEpgSource that records every directory and programme request with its elapsed
 * time, so tests can check which days were fetched and how far apart. ExternalEpgStore entries are
 * keyed by source id and outlive a single test. The tests therefore either clear the shared
 * "xmltv" entry or use a fresh random id from NewId.
 */
using System.Diagnostics;
using System.Globalization;
using Headend.Channels;
using Headend.Epg;
using Headend.Epg.External;
using Headend.LiveTv;
using Headend.Tests.Receiver;
using Headend.Tests.Support;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.LiveTv;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Headend.Tests.ExternalEpg;

/// <summary>The external guide sync behind the licence check: <c>ExternalEpgSync.SyncSourceAsync</c>.</summary>
public sealed class ExternalEpgSyncTests
{
    /// <summary>
    /// The calendar date in the EpgHttp.Romania zone, not in UTC. Requested days and FetchedDays
    /// keys are compared against it, so close to midnight it can differ from the UTC date by one
    /// day.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, EpgHttp.Romania).DateTime);

    /// <summary>
    /// The live TV manager is a fake with no set-up members, so the sync's results are observed
    /// only through the stores.
    /// </summary>
    private static ExternalEpgSync NewSync() => new(Fake<ILiveTvManager>.Of(), NullLoggerFactory.Instance);

    /// <summary>
    /// Each id becomes a receiver channel named "Canal " + id; for example "1" gives Id "1" and
    /// BoxName "Canal 1", the name that ProgramsFor is later queried with.
    /// </summary>
    private static List<ResolvedChannel> Channels(params string[] ids)
        => ids.Select(id => new ResolvedChannel(new BoxChannel { Id = id, BoxName = "Canal " + id })).ToList();

    // Only the source under test, every channel mapped by hand: no name matching, no iptv-org.
    private static PluginConfiguration Settings(string source, int delay = 0, string location = "", params string[] channels)
        => TestPlugin.Create(c =>
        {
            c.IptvEnabled = false;
            // The chained assignment turns all four built-in web guide sources off, leaving at
            // most the XMLTV source enabled.
            c.EpgProgrameTvEnabled = c.EpgCinemagiaEnabled = c.EpgEpgshare01Enabled = c.EpgOpenEpgEnabled = false;
            // XMLTV is enabled only when a location is passed, so the fake-source tests run with
            // no built-in source at all.
            c.EpgXmltvEnabled = location.Length > 0;
            c.EpgXmltvLocation = location;
            c.EpgExternalRequestDelaySeconds = delay;
            // Channel "1" maps to source channel "s1" of the given source, the same ids that
            // Source hands out.
            c.EpgChannelMappings = channels.Select(id => new EpgChannelMapping { ChannelId = id, Source = source, SourceChannelId = "s" + id }).ToArray();
        }).Configuration;

    /// <summary>A source of the test's own: channels s1..sN, one programme at noon of each day asked for.</summary>
    private static IEpgSource Source(string id, int daysPerRequest, List<(string Channel, DateOnly Day, TimeSpan At)> requests, int channels = 1, string? failOn = null)
    {
        // One stopwatch per fake source puts the At values of all its requests on one time base,
        // which lets the delay test subtract them.
        var clock = Stopwatch.StartNew();
        return Fake<IEpgSource>.Of(
            ("get_Id", _ => id),
            ("get_Name", _ => id),
            ("get_DaysPerRequest", _ => daysPerRequest),
            ("GetChannelsAsync", _ =>
            {
                // The directory request is logged with an empty channel. Filtering on Channel ==
                // "s1" therefore leaves it out, and a fresh directory adds no entry at all.
                requests.Add(("", Today, clock.Elapsed));
                return Task.FromResult(Enumerable.Range(1, channels).Select(i => new SourceChannel { Id = "s" + i, Name = "S" + i }).ToList());
            }),
            ("GetProgramsAsync", a =>
            {
                // The call's arguments arrive as an object array: index 0 is the source channel,
                // index 1 the first day asked for.
                var (channel, day) = (((SourceChannel)a[0]!).Id, (DateOnly)a[1]!);
                requests.Add((channel, day, clock.Elapsed));
                // Only the failOn channel faults. Its HttpRequestException message "HTTP 503" is
                // what the failing-source test expects to find in LastError.
                if (channel == failOn)
                {
                    return Task.FromException<List<ExternalProgram>>(new HttpRequestException("HTTP 503"));
                }

                // One hour-long programme at local noon of the first day asked for. A request
                // covering several days still yields exactly one programme: 7 days fetched 3 at a
                // time give 3 programmes.
                var start = EpgHttp.LocalToUnix(day, 12, 0);
                return Task.FromResult(new List<ExternalProgram> { new() { Start = start, End = start + 3600, Title = channel + " " + day } });
            }));
    }

    /// <summary>
    /// Eight hex characters of a new GUID give each test a store entry of its own.
    /// </summary>
    private static string NewId() => "t" + Guid.NewGuid().ToString("N")[..8];

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task OwnXmltvFillsTheGuideOfMatchedChannels(bool overHttp)
    {
        var now = DateTimeOffset.UtcNow;
        // Times relative to now, in XMLTV form with an explicit +0000 offset and seconds fixed at
        // 00.
        string Time(double hours) => now.AddHours(hours).ToString("yyyyMMddHHmm00 +0000", CultureInfo.InvariantCulture);
        // Only "s1" is mapped. The "other" channel and its programme must not reach the store.
        var xml = $"""
            <tv><channel id="s1"><display-name>Pro TV.ro</display-name></channel><channel id="other"><display-name>Alt</display-name></channel>
            <programme channel="s1" start="{Time(1)}" stop="{Time(2)}"><title>Stiri</title></programme>
            <programme channel="s1" start="{Time(2)}" stop="{Time(3)}"><title>Film</title></programme>
            <programme channel="other" start="{Time(1)}" stop="{Time(2)}"><title>Altceva</title></programme></tv>
            """;
        var file = Path.Combine(TestPlugin.Folder, "guide.xml");
        File.WriteAllText(file, xml);
        // The same XML is both written to disk and served over loopback HTTP, so the theory covers
        // a file path and a URL as location.
        using var http = new LocalHttp();
        http.Routes["/guide.xml"] = (200, "application/xml", System.Text.Encoding.UTF8.GetBytes(xml));
        var settings = Settings("xmltv", location: overHttp ? http.Url + "guide.xml" : file, channels: "1");
        // The "xmltv" entry is shared between tests. Clearing channels, guides and LastSync makes
        // the asserts see only this run.
        var stored = ExternalEpgStore.Get("xmltv");
        stored.Channels.Clear();
        stored.Guides.Clear();
        stored.LastSync = null;

        // With every other source disabled, EnabledSources is expected to yield the XMLTV source
        // alone, paired with the number of days to sync.
        var (source, days) = ExternalEpgSync.EnabledSources(settings).Single();
        var changed = await NewSync().SyncSourceAsync(source, days, Channels("1"), settings, CancellationToken.None);

        Assert.True(changed);
        Assert.Null(stored.LastError);
        Assert.NotNull(stored.LastSync);
        Assert.Equal(["Stiri", "Film"], stored.Guides["s1"].Programs.Select(p => p.Title));
        Assert.False(stored.Guides.ContainsKey("other"));
        // A sync that changed something is expected to persist the source as gzipped JSON in the
        // plugin's EPG directory.
        Assert.True(File.Exists(Path.Combine(Plugin.Instance!.EpgDirectory, "external-xmltv.json.gz")));
        // A window from now to four hours ahead covers both programmes, which run from hour 1 to
        // hour 3.
        var served = ExternalEpgSync.ProgramsFor(settings, "1", "Canal 1", now.ToUnixTimeSeconds(), now.AddHours(4).ToUnixTimeSeconds());
        Assert.Equal(2, served.Single(s => s.Source == "xmltv").Programs.Count);
    }

    // Jellyfin's guide after both syncs: the receiver's programmes, enriched by the XMLTV file, which fills the gap after them.
    [Fact]
    public async Task OwnXmltvMergesWithTheReceiverGuideInJellyfinsGuide()
    {
        // The channel and its receiver programmes come from the test box, while the XMLTV file is
        // written only after the receiver sync.
        var (channel, file) = (Box.Ids[1], Path.Combine(TestPlugin.Folder, "receiver-guide.xml")); // Alfa TV HD: Matinal, Drumul spre casă, Jurnalul serii
        var tuner = Box.Tuner(c =>
        {
            (c.EpgXmltvEnabled, c.EpgXmltvLocation) = (true, file);
            c.EpgChannelMappings = [new EpgChannelMapping { ChannelId = channel, Source = "xmltv", SourceChannelId = "alfa" }];
        });
        // The receiver sync has to run first: the XMLTV programmes below take their times from the
        // programme it stores in EpgStore.
        await new EpgSync(Fake<ILiveTvManager>.Of(), Fake<ITaskManager>.Of(), NullLoggerFactory.Instance).SyncFromBoxAsync(tuner, default);
        var provider = new HeadendListingsProvider([Box.Host()], NullLogger<HeadendListingsProvider>.Instance);
        await provider.GetChannels(new ListingsProviderInfo(), default); // Jellyfin reads the channels first
        // The receiver's evening programme supplies the times. The first XMLTV programme overlaps
        // it exactly, and the second starts at its end.
        var evening = EpgStore.Get("t5")!.Channels[channel].Single(p => p.Title == "Jurnalul serii");
        string Time(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).ToString("yyyyMMddHHmmss +0000", CultureInfo.InvariantCulture);
        // Expected result: the overlapping XMLTV programme keeps the receiver's title but adds its
        // sub-title, description and category. The later one fills the gap after the receiver's
        // last programme.
        File.WriteAllText(file, $"""
            <tv><channel id="alfa"><display-name>Alfa</display-name></channel>
            <programme channel="alfa" start="{Time(evening.Start)}" stop="{Time(evening.End)}"><title>Jurnal</title><sub-title>Ediția de seară</sub-title><desc>Știrile zilei.</desc><category>Actualitati</category></programme>
            <programme channel="alfa" start="{Time(evening.End)}" stop="{Time(evening.End + 3600)}"><title>Noapte de film</title></programme></tv>
            """);
        ExternalEpgStore.Get("xmltv").Channels.Clear();
        ExternalEpgStore.Get("xmltv").Guides.Clear();
        var (settings, sync) = (Plugin.Instance!.Configuration, NewSync());
        var (source, days) = ExternalEpgSync.EnabledSources(settings).Single();
        // TargetChannels builds the channel list from the configuration, instead of the hand-made
        // list used by the other tests.
        Assert.True(await sync.SyncSourceAsync(source, days, sync.TargetChannels(settings), settings, default));

        // Jellyfin addresses the channel as "headend_t5_" + the channel id. The window from three
        // hours back to six ahead spans all four expected programmes.
        var programs = (await provider.GetProgramsAsync(new ListingsProviderInfo(), "headend_t5_" + channel, DateTime.UtcNow.AddHours(-3), DateTime.UtcNow.AddHours(6), default)).ToList();

        Assert.Equal(["Matinal", "Drumul spre casă", "Jurnalul serii", "Noapte de film"], programs.Select(p => p.Name));
        // The genre string holds a mapped genre followed by the raw XMLTV category.
        Assert.Equal(("Știrile zilei.", "Ediția de seară", "News/Current Affairs Actualitati"), (programs[2].Overview, programs[2].EpisodeTitle, string.Join(' ', programs[2].Genres)));
        // The added programme starts exactly where the receiver's evening programme ends, with no
        // gap or overlap.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(evening.End).UtcDateTime, programs[3].StartDate);
    }

    [Fact]
    public async Task FetchesOnlyTheDaysThatNeedIt()
    {
        var id = NewId();
        var settings = Settings(id, channels: "1");
        var requests = new List<(string Channel, DateOnly Day, TimeSpan At)>();
        var guide = ExternalEpgStore.Get(id);
        guide.Channels.Add(new SourceChannel { Id = "s1", Name = "S1" });
        // A directory fetched just now counts as fresh, so GetChannelsAsync is expected not to be
        // called.
        guide.ChannelsFetched = DateTimeOffset.UtcNow;
        var days = new ExternalChannelGuide();
        guide.Guides["s1"] = days;
        // FetchedDays is keyed by the local date in yyyy-MM-dd form.
        string Key(int d) => Today.AddDays(d).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The rule these three entries test: a fetched today is fetched again if the fetch
        // happened on an earlier day, while later days that are already fetched are kept whenever
        // they were fetched.
        days.FetchedDays[Key(0)] = DateTimeOffset.UtcNow.AddDays(-1); // today, fetched yesterday: again
        days.FetchedDays[Key(1)] = DateTimeOffset.UtcNow.AddSeconds(-1); // tomorrow, fetched today: kept
        days.FetchedDays[Key(2)] = DateTimeOffset.UtcNow.AddDays(-1); // after tomorrow: never again

        // Four days means Today to Today+3. Only Today (stale) and Today+3 (never fetched) should
        // be requested.
        await NewSync().SyncSourceAsync(Source(id, 1, requests), 4, Channels("1"), settings, CancellationToken.None);

        // The directory is fresh (not asked for); today and the missing fourth day are.
        Assert.Equal([Today, Today.AddDays(3)], requests.Select(r => r.Day));
    }

    [Fact]
    public async Task OneRequestCoversDaysPerRequestDays()
    {
        var id = NewId();
        var settings = Settings(id, channels: "1");
        var requests = new List<(string Channel, DateOnly Day, TimeSpan At)>();

        // Three days per request over seven days: requests start at days 0, 3 and 6, and the last
        // one covers only day 6 inside the range.
        await NewSync().SyncSourceAsync(Source(id, 3, requests), 7, Channels("1"), settings, CancellationToken.None);

        Assert.Equal([Today, Today.AddDays(3), Today.AddDays(6)], requests.Where(r => r.Channel == "s1").Select(r => r.Day));
        // Every day a request covered is marked fetched, not just its first day, so all 7 days
        // have entries.
        Assert.Equal(7, ExternalEpgStore.Get(id).Guides["s1"].FetchedDays.Count);
        Assert.Equal(3, ExternalEpgStore.Get(id).Guides["s1"].Programs.Count);
    }

    [Fact]
    public async Task WaitsTheConfiguredDelayBetweenRequests()
    {
        var id = NewId();
        // A one-second delay between requests; the 950 ms bound below leaves room for timer
        // imprecision.
        var settings = Settings(id, delay: 1, channels: "1");
        var requests = new List<(string Channel, DateOnly Day, TimeSpan At)>();

        await NewSync().SyncSourceAsync(Source(id, 1, requests), 1, Channels("1"), settings, CancellationToken.None);

        Assert.Equal(2, requests.Count); // the directory, then the day
        Assert.True(requests[1].At - requests[0].At >= TimeSpan.FromMilliseconds(950));
    }

    [Fact]
    public async Task FailingSourceKeepsWhatItHadAndLeavesTheOthers()
    {
        var (bad, good) = (NewId(), NewId());
        var requests = new List<(string Channel, DateOnly Day, TimeSpan At)>();
        var sync = NewSync();

        var settings = Settings(bad, channels: ["1", "2"]);
        // The bad source has two channels and fails on s2, after s1 has already been stored.
        var changed = await sync.SyncSourceAsync(Source(bad, 1, requests, channels: 2, failOn: "s2"), 1, Channels("1", "2"), settings, CancellationToken.None);
        // Settings is rebuilt for the good source, because each configuration maps channels to one
        // source only.
        settings = Settings(good, channels: "1");
        await sync.SyncSourceAsync(Source(good, 1, requests), 1, Channels("1"), settings, CancellationToken.None);

        var failed = ExternalEpgStore.Get(bad);
        Assert.True(changed); // s1 came in before s2 failed, and stays
        Assert.Equal("HTTP 503", failed.LastError);
        // No LastSync because the run did not complete, though s1's programmes stay stored and
        // changed is true.
        Assert.Null(failed.LastSync);
        Assert.Single(failed.Guides["s1"].Programs);
        // The same ExternalEpgSync instance still syncs another source normally after one failed.
        Assert.NotNull(ExternalEpgStore.Get(good).LastSync);
        Assert.Single(ExternalEpgStore.Get(good).Guides["s1"].Programs);
    }
}
