using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Headend.Epg.External;

/// <summary>
/// <c>programetv.ro</c> — the classic Romanian TV guide. Full-schedule pages embed the complete day's programme in a
/// server-rendered <c>var pageData = {...};</c> JSON blob, which makes this a regex
/// extraction plus a <see cref="JsonDocument"/> parse — no HTML parser needed.
/// </summary>
public sealed class ProgrameTvSource : IEpgSource
{
    /// <summary>
    /// Multiline makes $ match at line ends, so the blob must end its line with ";". A match longer
    /// than five seconds throws RegexMatchTimeoutException, which the sync records as a source
    /// error.
    /// </summary>
    private static readonly Regex PageData = new(@"var pageData = (\{.+?\});\s*$", RegexOptions.Multiline | RegexOptions.Compiled, TimeSpan.FromSeconds(5));

    /// <summary>
    /// The array is indexed by DayOfWeek, which numbers Sunday as 0.
    /// </summary>
    private static readonly string[] DaySlugs = ["duminica", "luni", "marti", "miercuri", "joi", "vineri", "sambata"];

    public string Id => "programetv";
    public string Name => "programetv.ro";

    // A day's full-schedule page ships the whole day, so each request buys a complete data set.
    public int DaysPerRequest => 1;

    public async Task<List<SourceChannel>> GetChannelsAsync(CancellationToken cancellationToken)
    {
        using var doc = JsonDocument.Parse(await EpgHttp.GetStringAsync("https://www.programetv.ro/api/station/index/", cancellationToken, 20 * 1024 * 1024).ConfigureAwait(false));
        // Stations without a slug or display name are dropped, because the slug becomes the
        // channel id used in programme URLs.
        return doc.RootElement.EnumerateArray()
            .Select(s => new SourceChannel { Id = Str(s, "slug") ?? String.Empty, Name = Str(s, "displayName") ?? String.Empty, Category = Str(s, "domain") })
            .Where(c => c.Id.Length > 0 && c.Name.Length > 0)
            .ToList();
    }

    public async Task<List<ExternalProgram>> GetProgramsAsync(SourceChannel channel, DateOnly day, CancellationToken cancellationToken)
    {
        // The path segment selects the day to show, and the bare URL means today.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, EpgHttp.Romania).DateTime);
        // The segment names only a weekday, so the page for a day a week or more away is the same
        // URL as this week's. The date check in Parse rejects a page for the wrong day.
        var segment = day == today ? String.Empty : DaySlugs[(int)day.DayOfWeek] + "/";
        return Parse(
            await EpgHttp.GetStringAsync("https://www.programetv.ro/program-tv/" + Uri.EscapeDataString(channel.Id) + "/" + segment, cancellationToken, 20 * 1024 * 1024).ConfigureAwait(false),
            day);
    }

    /// <summary>Extracts the embedded <c>pageData</c> blob and flattens its shows.</summary>
    internal static List<ExternalProgram> Parse(string html, DateOnly? expectedDay = null)
    {
        var match = PageData.Match(html);
        if (!match.Success)
        {
            return [];
        }

        using var doc = JsonDocument.Parse(match.Groups[1].Value);
        var root = doc.RootElement;

        // A day's page can end up holding a different day's listing; reject the mismatch.
        if (expectedDay is not null && Str(root, "date") is { } page
            && DateOnly.TryParse(page, CultureInfo.InvariantCulture, out var actual) && actual != expectedDay)
        {
            return [];
        }

        if (!root.TryGetProperty("shows", out var shows) || shows.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var result = new List<ExternalProgram>();
        foreach (var show in shows.EnumerateArray())
        {
            if (!DateTimeOffset.TryParse(Str(show, "start"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
            {
                continue;
            }

            // A missing or unparseable stop leaves the default value, which is stored as End 0.
            DateTimeOffset.TryParse(Str(show, "stop"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var stop);

            var title = Clean(Str(show, "title"));
            if (String.IsNullOrEmpty(title))
            {
                continue;
            }

            var program = new ExternalProgram
            {
                Start = start.ToUnixTimeSeconds(),
                End = stop == default ? 0 : ((stop.ToUnixTimeSeconds() + 59) / 60) * 60,
                Title = title,
                OriginalTitle = Clean(Str(show, "titleOriginal")) is { } original && !String.Equals(original, title, StringComparison.OrdinalIgnoreCase) ? original : null,
                SubTitle = Clean(Str(show, "subTitle")),
                Description = Clean(Str(show, "desc")),
                Season = Int(show, "season"),
                Episode = Int(show, "episode"),
                Year = Int(show, "date"),
                Rating = EpgHttp.NormalizeRating(Str(show, "rating")),
                CommunityRating = Single.TryParse(Str(show, "movieImdbRating"), NumberStyles.Float, CultureInfo.InvariantCulture, out var imdb) && imdb > 0f ? imdb : null,
                ImageUrl = Str(show, "icon"),
                Url = Str(show, "url"),
            };

            if (show.TryGetProperty("categories", out var categories) && categories.ValueKind == JsonValueKind.Array)
            {
                program.Categories.AddRange(categories.EnumerateArray().Select(c => c.GetString()).OfType<string>().Select(c => c.Trim()).Where(c => c.Length > 0));
            }

            if (show.TryGetProperty("credits", out var credits) && credits.ValueKind == JsonValueKind.Object)
            {
                program.Directors.AddRange(Names(credits, "director"));
                program.Actors.AddRange(Names(credits, "actor"));
            }

            result.Add(program);
        }

        return result;
    }

    private static IEnumerable<string> Names(JsonElement credits, string name) =>
        credits.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(v => v.GetString()).OfType<string>().Where(v => v.Length > 0)
            : [];

    /// <summary>A JSON field as text, tolerating the guide mixing numbers and strings for the same property.</summary>
    private static string? Str(JsonElement element, string name) => element.TryGetProperty(name, out var value)
        ? value.ValueKind switch { JsonValueKind.String => value.GetString(), JsonValueKind.Number => value.GetRawText(), _ => null }
        : null;

    private static int? Int(JsonElement element, string name) =>
        Int32.TryParse(Str(element, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;

    private static string? Clean(string? value)
    {
        // The guide serves HTML entities in its text; decode them once.
        var text = WebUtility.HtmlDecode(value ?? String.Empty).Trim();
        // Empty or whitespace-only text becomes null.
        return text.Length > 0 ? text : null;
    }
}
