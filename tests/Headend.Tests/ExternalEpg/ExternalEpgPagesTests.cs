/*
 * Tests two TV listing parsers against saved HTML pages. ProgrameTvSource.Parse returns only the
 * shows of the day it is given. CinemagiaSource.Parse reads a week, and each show ends where the
 * next one starts.
 */
using Headend.Epg.External;
using Xunit;

namespace Headend.Tests.ExternalEpg;

/// <summary>programetv.ro and cinemagia.ro cannot be reached here: their parsers read saved sample pages.</summary>
public sealed class ExternalEpgPagesTests
{
    private static string Sample(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ExternalEpg", "Samples", name));

    [Fact]
    public void ProgrameTvPageGivesTheDaysShows()
    {
        var day = new DateOnly(2025, 3, 3);

        var show = Assert.Single(ProgrameTvSource.Parse(Sample("programetv.html"), day));

        // Start and End are Unix seconds.
        Assert.Equal(DateTimeOffset.Parse("2025-03-03T18:00:00Z").ToUnixTimeSeconds(), show.Start);
        Assert.Equal(DateTimeOffset.Parse("2025-03-03T19:30:00Z").ToUnixTimeSeconds(), show.End);
        Assert.Equal(("Știri & sport", "News", 2, 3, "AP-12"), (show.Title, show.OriginalTitle, show.Season, show.Episode, show.Rating));
        Assert.Equal(["Ana Pop"], show.Actors);
        Assert.Empty(ProgrameTvSource.Parse(Sample("programetv.html"), day.AddDays(1))); // another day's page
    }

    [Fact]
    public void CinemagiaPageGivesTheWeek()
    {
        var day = new DateOnly(2025, 3, 3);

        var shows = CinemagiaSource.Parse(Sample("cinemagia.html"));

        // The last show has no successor to end it and is dropped.
        Assert.Equal(2, shows.Count);
        // Expected times come from EpgHttp.LocalToUnix, which turns a local date and hour and
        // minute into Unix seconds.
        Assert.Equal((EpgHttp.LocalToUnix(day, 20, 0), EpgHttp.LocalToUnix(day, 23, 30)), (shows[0].Start, shows[0].End));
        Assert.Equal(("Filmul", "The Film", "AP-12"), (shows[0].Title, shows[0].OriginalTitle, shows[0].Rating));
        Assert.Equal(["Ana Pop", "Ion Ion"], shows[0].Actors);
        // Season and episode are read from the subtitle text, so "sezonul 2, episodul 5" gives 2
        // and 5.
        Assert.Equal(("Serial", "sezonul 2, episodul 5", 2, 5), (shows[1].Title, shows[1].SubTitle, shows[1].Season, shows[1].Episode));
        // The second show crosses midnight and ends at 01:00 on the next day.
        Assert.Equal(EpgHttp.LocalToUnix(day.AddDays(1), 1, 0), shows[1].End);
    }
}
