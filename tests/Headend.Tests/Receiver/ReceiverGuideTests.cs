/*
 * Tests the guide path: syncing the receiver's EPG into EpgStore and reading it back through the
 * listings provider. It also merges receiver programmes with external sources in priority order
 * and derives a programme kind from its categories or its channel. The last test covers the
 * start-up hook that adds a headend listings provider for headend tuners.
 */
using Headend.Epg;
using Headend.Epg.External;
using Headend.LiveTv;
using Headend.Tests.Support;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.LiveTv;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Kind = Headend.Epg.ProgramCategories.Kind;

namespace Headend.Tests.Receiver;

public sealed class ReceiverGuideTests
{
    // Without a licence the sync reports the gate's reason; what follows the gate saves the guide that Jellyfin's guide refresh reads.
    [Fact]
    public async Task Guide_sync_saves_what_the_listings_provider_answers()
    {
        var tuner = Box.Tuner();
        // The stored guide starts empty. The first box sync reports a change, and the second, with
        // the same data, reports none.
        EpgStore.Save("t5", new TunerGuide());
        var sync = new EpgSync(Fake<ILiveTvManager>.Of(), Fake<ITaskManager>.Of(), NullLoggerFactory.Instance);

        Assert.False(await sync.SyncAsync(tuner, default));
        Assert.Equal(Headend.Licensing.LicenseGate.Reason, sync.LastError);
        // SyncFromBoxAsync succeeds here, though SyncAsync stopped at the licence gate.
        Assert.True(await sync.SyncFromBoxAsync(tuner, default));
        Assert.False(await sync.SyncFromBoxAsync(tuner, default)); // merged with the stored guide: no change
        Assert.Equal(["Matinal", "Drumul spre casă", "Jurnalul serii"], EpgStore.Get("t5")!.Channels[Box.Ids[1]].Select(p => p.Title));

        var programs = await new HeadendListingsProvider([Box.Host()], NullLogger<HeadendListingsProvider>.Instance)
            .GetProgramsAsync(new ListingsProviderInfo(), "headend_t5_" + Box.Ids[1], DateTime.UtcNow.AddHours(-3), DateTime.UtcNow.AddHours(5), default);
        var film = programs.Single(p => p.Name == "Drumul spre casă");
        Assert.Equal(("Un film despre întoarcere.", true, false), (film.Overview, film.IsMovie, film.IsNews));
    }

    [Fact]
    public void Merge_enriches_the_receiver_guide_and_fills_gaps_by_priority()
    {
        ExternalProgram[] first = [new() { Start = 60, End = 3700, Description = "Sinopsis" }, new() { Start = 3600, End = 5400, Title = "Stiri" }];
        ExternalProgram[] second = [new() { End = 3600, Description = "Alta", Year = 1999, Categories = ["Drama"] }, new() { Start = 3600, End = 5400, Title = "News" },
            new() { Start = 5300, End = 7200, Title = "Meteo" }];

        // Film, from 0 to 3600, stays. first's overlapping entry gives the description. second's
        // gives the year and Drama but not its own description. The gap is filled by first's Stiri
        // rather than second's News. Meteo, 5300–7200, is cut to start at 5400, where Stiri ends.
        var merged = EpgMerger.Merge([new StoredProgram { End = 3600, Title = "Film", Genre = "Movie" }], [("1", first), ("2", second)]).ToList();

        Assert.Equal(["Film 0-3600", "Stiri 3600-5400", "Meteo 5400-7200"], merged.Select(p => $"{p.Title} {p.Start}-{p.End}"));
        Assert.Equal(("Sinopsis", 1999, "Movie Drama"), (merged[0].Description, merged[0].Year, string.Join(' ', merged[0].Categories)));
    }

    [Theory]
    [InlineData("Movie/Drama", null, 7200, Kind.Movie)]
    [InlineData("Știri", "Sport", 1800, Kind.News)]
    [InlineData("Children's", null, 1800, Kind.Kids)]
    [InlineData("Show", "Seriale", 1800, Kind.Series)]
    [InlineData("", "Filme", 7200, Kind.Movie)]
    [InlineData("", "Filme", 1200, Kind.None)]
    public void Categories_come_from_programme_then_channel(string category, string? channel, long seconds, Kind expected)
    {
        // The programme's own categories decide first, so Știri wins over a Sport channel. Only on
        // None is the channel asked, and its Filme gives Movie at 7200 s but None at 1200 s.
        var program = new MergedProgram { End = seconds, Categories = [category] };
        var kind = ProgramCategories.FromProgram(program);
        Assert.Equal(expected, kind == Kind.None ? ProgramCategories.FromChannel(channel, program) : kind);
    }

    [Fact]
    public async Task Listings_setup_enables_the_provider_for_headend_tuners()
    {
        var options = new LiveTvOptions { TunerHosts = [new() { Id = "a", Type = "headend" }, new() { Id = "h", Type = "hdhomerun" }] };
        EventHandler<ConfigurationUpdateEventArgs>? updated = null;
        var saves = 0;
        // The fake keeps the handler the setup subscribes with, so the test can raise the update
        // itself.
        var config = Fake<IServerConfigurationManager>.Of(("GetConfiguration", _ => options), ("SaveConfiguration", _ => saves++), ("add_NamedConfigurationUpdated", a => updated = (EventHandler<ConfigurationUpdateEventArgs>)a[0]!));
        await new HeadendListingsSetup(config, NullLoggerFactory.Instance).StartAsync(default);
        options.TunerHosts = [.. options.TunerHosts, new() { Id = "b", Type = "headend" }];
        updated!(null, new("livetv", options));
        updated(null, new("livetv", options));

        var provider = Assert.Single(options.ListingProviders);
        // Over the start and two identical updates there are 2 saves. The single provider lists
        // only the headend tuners a and b, not h.
        Assert.Equal(("headend", false, 2, "a b"), (provider.Type, provider.EnableAllTuners, saves, string.Join(' ', provider.EnabledTuners)));
    }
}
