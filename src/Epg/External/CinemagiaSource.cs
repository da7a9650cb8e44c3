/*
 * Downloads one provider page per channel and turns its HTML into programmes using the compiled
 * regexes below, each limited to five seconds per match. GetChannelsAsync reads the station list
 * from a fixed channel page. GetProgramsAsync downloads a channel's page and passes it to Parse.
 * Parse splits the page into day periods, pairs day headers with event cells, and asks ParseRow
 * for each row. ParseRow receives the previous programme of the same day so that its start time
 * can be kept rising. Parse then sets each programme's end from the next start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MediaBrowser.Controller;

namespace Headend.Epg.External;

/// <summary>cinemagia.ro — per-channel weekly grid.
/// One page per channel covers the whole week (data-day-period).</summary>
public sealed class CinemagiaSource : IEpgSource
{
    /// <summary>
    /// Group 1 is the station slug, which becomes the channel id, and group 2 is its label.
    /// </summary>
    private static readonly Regex StationOption = new(
        @"<option value=""https://www\.cinemagia\.ro/program-tv/post/([a-z0-9-]+)/""[^>]*>([^<]+)</option>",
        RegexOptions.Compiled, TimeSpan.FromSeconds(5));
    private static readonly Regex DayHeader = new(
        @"<td class=""container_logo"" data-iso-date=""(\d{4}-\d{2}-\d{2})""",
        RegexOptions.Compiled, TimeSpan.FromSeconds(5));
    /// <summary>
    /// The lazy match stops at the first closing table and cell, so each match is one day's column
    /// and group 1 is its inner HTML.
    /// </summary>
    private static readonly Regex EventsCell = new(
        @"<td class=""container_events"">(.*?)</table>\s*</td>",
        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(5));
    /// <summary>
    /// Groups 1 and 2 are hour and minute, group 3 is the rest of the time cell, where the rating
    /// div sits, and group 4 is the event cell.
    /// </summary>
    private static readonly Regex Row = new(
        @"<td class=""ora""+>\s*<div>(\d{1,2}):(\d{2})</div>(.*?)</td>\s*<td class=""event"">(.*?)</td>\s*</tr>",
        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(5));
    private static readonly Regex Cna = new(
        @"<div class=""cna"">([^<]*)</div>",
        RegexOptions.Compiled, TimeSpan.FromSeconds(5));
    private static readonly Regex TitleBlock = new(
        @"<div class=""title"">(.*?)</div>", RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(5));
    private static readonly Regex LinkTitle = new(
        @"<a href=""([^""]+)""\s+title=""([^""]*)"">([^<]*)</a>",
        RegexOptions.Compiled, TimeSpan.FromSeconds(5));
    private static readonly Regex SubTitle = new(
        @"<span class=""sub_title"">\s*-?\s*([^<]*)</span>",
        RegexOptions.Compiled, TimeSpan.FromSeconds(5));
    private static readonly Regex Cast = new(
        @"<span class=""small"">\s*Cu:\s*([^<]*)</span>",
        RegexOptions.Compiled, TimeSpan.FromSeconds(5));
    private static readonly Regex Thumb = new(
        @"<div class=""thumb"">.*?<img src=""([^""]+)""",
        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(5));
    private static readonly Regex Tags = new(
        @"<[^>]+>", RegexOptions.Compiled, TimeSpan.FromSeconds(5));
    // Episode markers in sub-titles: "sezonul 2, episodul 5",
    // "Sez. 1, Ep. 3", bare "episodul 5".
    private static readonly Regex SeasonEpisode = new(
        @"(?:sezonul|sez\.?)\s*(\d+).*?(?:episodul|ep\.?)\s*(\d+)|(?:episodul|ep\.?)\s*(\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(5));

    public string Id => "cinemagia";
    public string Name => "cinemagia.ro";
    /// <summary>
    /// Seven days per request, because one channel page holds the whole week.
    /// </summary>
    public int DaysPerRequest => 7;

    public async Task<List<SourceChannel>> GetChannelsAsync(CancellationToken cancellationToken)
    {
        // Any channel page carries the full station list.
        string html = await EpgHttp.GetStringAsync(
            "https://www.cinemagia.ro/program-tv/post/pro-tv/", cancellationToken, 20 * 1024 * 1024).ConfigureAwait(false);
        // Duplicate options collapse to the first one seen for each slug.
        return StationOption.Matches(html).Select(m => new SourceChannel
        {
            Id = m.Groups[1].Value,
            Name = WebUtility.HtmlDecode(m.Groups[2].Value).Trim(),
        }).GroupBy(c => c.Id).Select(g => g.First()).ToList();
    }

    public async Task<List<ExternalProgram>> GetProgramsAsync(SourceChannel channel, DateOnly day, CancellationToken cancellationToken)
    {
        // The same URL serves every day, so the result spans every day on the page, whatever day
        // is passed.
        string html = await EpgHttp.GetStringAsync(
            "https://www.cinemagia.ro/program-tv/post/" + Uri.EscapeDataString(channel.Id) + "/",
            cancellationToken, 20 * 1024 * 1024).ConfigureAwait(false);
        return Parse(html);
    }

    /// <summary>Every day of the week is present on the page.</summary>
    internal static List<ExternalProgram> Parse(string html)
    {
        var byDay = new SortedDictionary<DateOnly, List<ExternalProgram>>();
        // Text before the first marker is dropped. A page without the marker gives an empty period
        // list and so an empty result.
        foreach (string period in html.Split("data-day-period=")[1..])
        {
            var days = DayHeader.Matches(period)
                .Select(m => DateOnly.ParseExact(m.Groups[1].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture)).ToList();
            var cells = EventsCell.Matches(period).Select(m => m.Groups[1].Value).ToList();
            // Headers and cells are paired by position, and any unpaired extras are ignored.
            int n = Math.Min(days.Count, cells.Count);
            for (int d = 0; d < n; d++)
            {
                var day = days[d];
                // A date seen in several periods shares one list, so later rows continue after the
                // earlier ones.
                if (!byDay.TryGetValue(day, out var list)) { byDay[day] = list = []; }
                foreach (Match row in Row.Matches(cells[d]))
                {
                    var program = ParseRow(row, day, list.Count > 0 ? list[^1] : null);
                    if (program != null) { list.Add(program); }
                }
            }
        }
        // Sorting by start across all days gives the order the end-time pass below relies on.
        var flat = byDay.Values.SelectMany(l => l).OrderBy(p => p.Start).ToList();
        for (int i = 0; i < flat.Count; i++)
        {
            // The page omits the closing time; a programme runs until the
            // next one.
            if (i + 1 < flat.Count && flat[i + 1].Start > flat[i].Start) { flat[i].End = flat[i + 1].Start; }
        }
        // The last programme, and any programme whose next start is not later, keeps End at 0 and
        // is dropped here.
        return flat.Where(p => p.End > p.Start).ToList();
    }

    private static ExternalProgram? ParseRow(Match row, DateOnly day, ExternalProgram? previous)
    {
        int hour = int.Parse(row.Groups[1].Value, CultureInfo.InvariantCulture);
        int minute = int.Parse(row.Groups[2].Value, CultureInfo.InvariantCulture);
        long start = EpgHttp.LocalToUnix(day, hour, minute);
        // A cell can straddle midnight; keep starts monotonic.
        while (previous != null && start <= previous.Start) { start += 86400; }
        // The rating is taken from the time cell (group 3), not from the event cell.
        var rating = Cna.Match(row.Groups[3].Value);

        string cell = row.Groups[4].Value;
        string titleHtml = TitleBlock.Match(cell).Groups[1].Value;
        string title;
        string? originalTitle = null;
        string? url = null;
        var anchor = LinkTitle.Match(titleHtml);
        if (anchor.Success)
        {
            url = anchor.Groups[1].Value;
            title = Text(anchor.Groups[3].Value);
            // The title attribute may hold two names separated by " / ".
            string[] parts = WebUtility.HtmlDecode(anchor.Groups[2].Value).Split(" / ", 2);
            if (parts.Length == 2 && !string.Equals(parts[0].Trim(), title, StringComparison.OrdinalIgnoreCase))
            {
                originalTitle = parts[0].Trim();
            }
        }
        else
        {
            // Without a programme link the title is the block minus its sub-title.
            title = Text(SubTitle.Replace(titleHtml, string.Empty));
        }
        // A row with no title text is skipped by returning null.
        if (title.Length == 0) { return null; }

        var sub = SubTitle.Match(titleHtml);
        string? subTitle = sub.Success ? Text(sub.Groups[1].Value) : null;
        // An empty sub-title, or one that only repeats the title, is discarded.
        if (subTitle is { Length: 0 } || string.Equals(subTitle, title, StringComparison.OrdinalIgnoreCase))
        {
            subTitle = null;
        }

        var program = new ExternalProgram
        {
            Start = start,
            Title = title,
            OriginalTitle = originalTitle,
            SubTitle = subTitle,
            Rating = rating.Success ? EpgHttp.NormalizeRating(rating.Groups[1].Value) : null,
        };
        var thumb = Thumb.Match(cell);
        program.ImageUrl = thumb.Success ? thumb.Groups[1].Value : null;
        program.Url = url;

        var cast = Cast.Match(cell);
        if (cast.Success)
        {
            // Names are split on commas and trimmed, and empty entries are dropped.
            program.Actors.AddRange(Text(cast.Groups[1].Value).Split(',').Select(a => a.Trim()).Where(a => a.Length > 0));
        }
        // Episode markers live in the sub-title
        // ("sezonul 1, episodul 2", "Sez. 1, Ep. 3").
        if (subTitle != null)
        {
            var episode = SeasonEpisode.Match(subTitle);
            if (episode.Success)
            {
                // The first branch of the pattern fills groups 1 and 2, and the bare-episode
                // branch fills only group 3. So "sezonul 2, episodul 5" gives season 2 and episode
                // 5, while "episodul 7" gives no season and episode 7.
                program.Season = episode.Groups[1].Success ? int.Parse(episode.Groups[1].Value, CultureInfo.InvariantCulture) : null;
                program.Episode = int.Parse(episode.Groups[2].Success ? episode.Groups[2].Value : episode.Groups[3].Value, CultureInfo.InvariantCulture);
            }
        }
        return program;
    }

    /// <summary>
    /// Tags become spaces, then entities are decoded, non-breaking spaces become spaces, and runs
    /// of spaces collapse. For example "&lt;b&gt;A&lt;/b&gt;&amp;amp;B" becomes "A &amp;B".
    /// </summary>
    private static string Text(string html)
        => Regex.Replace(WebUtility.HtmlDecode(Tags.Replace(html, " ")).Replace('\u00A0', ' ').Trim(), " {2,}", " ", RegexOptions.None, TimeSpan.FromSeconds(5));
}
