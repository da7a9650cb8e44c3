using System.Globalization;
using System.IO.Compression;
using System.Xml;

namespace Headend.Epg.External;

/// <summary>
/// An XMLTV feed over HTTP or from disk — the community guide format. One document covers many days, so
/// the source is downloaded once and serves every day from that. <see cref="Presets"/> catalogue the feeds worth
/// one click, each in the format the remote actually names: <c>.gz</c> means gzip.
/// </summary>
public sealed class XmltvSource : IEpgSource
{
    // The sizes are a safety net: they bound the channel and programme lists against a feed crafted to fill them cheaply.
    internal const int MaxChannels = 20_000;
    /// <summary>
    /// Counts every programme element, including ones later dropped as invalid. Passing either
    /// limit aborts the whole parse with InvalidDataException, so nothing partial reaches the
    /// cache.
    /// </summary>
    internal const int MaxPrograms = 2_000_000;

    /// <summary>The preset feeds as <c>(id, name, url)</c>, for the config page.</summary>
    public static readonly (string Id, string Name, string Url)[] Presets =
    [
        ("epgshare01-ro", "epgshare01 (România)", "https://epgshare01.online/epgshare01/epg_ripper_RO1.xml.gz"),
        ("openepg-ro1", "open-epg (România 1)", "https://open-epg.com/files/romania1.xml"),
        ("openepg-ro2", "open-epg (România 2)", "https://open-epg.com/files/romania2.xml"),
    ];

    private readonly string _location;
    /// <summary>
    /// Replaced as a whole after each load, so readers see either the previous parse or the new
    /// one.
    /// </summary>
    private (DateTimeOffset At, List<SourceChannel> Channels, Dictionary<string, List<ExternalProgram>> Programs)? _cache;

    public XmltvSource(string location) : this("xmltv", "XMLTV", location)
    {
    }

    public XmltvSource(string id, string name, string location)
    {
        Id = id;
        Name = name;
        // Trimmed so that a pasted location with stray spaces still parses as an absolute URI and
        // the ".gz" suffix test sees the real ending.
        _location = location.Trim();
    }

    /// <summary>
    /// <see cref="Presets"/> plus, while IPTV access is on, an epgshare01 feed per chosen country.
    /// <c>RO</c> is excluded: the presets already cover it.
    /// </summary>
    public static List<(string Id, string Name, string Url, string Provider)> PresetsFor(PluginConfiguration settings)
    {
        // The provider comes from the id prefix: ids starting "epgshare01" map to "epgshare01",
        // and every other preset maps to "openepg".
        var result = Presets.Select(p => (p.Id, p.Name, p.Url, Provider: p.Id.StartsWith("epgshare01", StringComparison.Ordinal) ? "epgshare01" : "openepg")).ToList();
        // Both switches must be on; with either off, only the fixed presets are offered.
        if (!settings.IptvEnabled || !settings.IptvOrgEnabled)
        {
            return result;
        }

        // CodeSet has already upper-cased the codes, so "ro" is excluded too. The ordinal sort
        // keeps the list in the same order on every call.
        foreach (var code in Headend.Iptv.IptvCatalog.CodeSet(settings.IptvOrgCountries).Where(c => c != "RO").OrderBy(c => c, StringComparer.Ordinal))
        {
            var country = CountryName(code);
            var lower = code.ToLowerInvariant();
            // The id uses the lower-case code and the URL the upper-case one; "MD" gives id
            // "epgshare01-md" and a URL ending "epg_ripper_MD1.xml.gz".
            result.Add(("epgshare01-" + lower, "epgshare01 (" + country + ")", "https://epgshare01.online/epgshare01/epg_ripper_" + code + "1.xml.gz", "epgshare01"));

            // open-epg names its feeds after the country
            var slug = new string(country.ToLowerInvariant().Where(Char.IsLetter).ToArray());
            // The slug keeps only letters, so "United Kingdom" becomes "unitedkingdom". A name
            // with no letters adds no open-epg entry.
            if (slug.Length > 0)
            {
                result.Add(("openepg-" + lower + "1", "open-epg (" + country + ")", "https://open-epg.com/files/" + slug + "1.xml", "openepg"));
            }
        }

        return result;
    }

    /// <summary>
    /// A country's English name from iptv-org's catalogue. The code itself when the catalogue cannot answer.
    /// </summary>
    internal static string CountryName(string code)
    {
        // Only IO and JSON failures fall back to the code; any other exception propagates to the
        // caller.
        try
        {
            using var countries = Headend.Iptv.IptvOrgApi.Open("countries");
            if (countries is not null)
            {
                foreach (var c in countries.RootElement.EnumerateArray())
                {
                    if (String.Equals(Headend.Iptv.IptvOrgApi.Str(c, "code"), code, StringComparison.OrdinalIgnoreCase))
                    {
                        return Headend.Iptv.IptvOrgApi.Str(c, "name") ?? code;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
        }

        return code;
    }

    public string Id { get; }
    public string Name { get; }

    // One document serves every day — after the first fetch, every further day costs nothing.
    public int DaysPerRequest => 31;

    public async Task<List<SourceChannel>> GetChannelsAsync(CancellationToken cancellationToken) =>
        (await LoadAsync(cancellationToken).ConfigureAwait(false)).Channels;

    public async Task<List<ExternalProgram>> GetProgramsAsync(SourceChannel channel, DateOnly day, CancellationToken cancellationToken)
    {
        var (_, _, programs) = await LoadAsync(cancellationToken).ConfigureAwait(false);
        return programs.TryGetValue(channel.Id, out var list) ? list : [];
    }

    private async Task<(DateTimeOffset At, List<SourceChannel> Channels, Dictionary<string, List<ExternalProgram>> Programs)> LoadAsync(CancellationToken cancellationToken)
    {
        // A load is reused for one hour. A failed load throws before assigning, so the last good
        // cache stays and the next call retries.
        if (_cache is { } cache && DateTimeOffset.UtcNow - cache.At < TimeSpan.FromHours(1))
        {
            return cache;
        }

        // A remote URI when there is one, the disk otherwise — pointing the feed at a local XMLTV file is supported.
        Stream stream;
        // Only http and https count as remote. Any other scheme or a relative string is opened as
        // a file path.
        if (Uri.TryCreate(_location, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            // Headers first, body streamed; the size limit counts the body after decompression.
            var response = await EpgHttp.Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            // The empty result is cached like a real one, so a missing feed is not requested again
            // for an hour.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                response.Dispose();

                // A missing feed means no data rather than an error: cache it as empty.
                return (_cache = (DateTimeOffset.UtcNow, [], new Dictionary<string, List<ExternalProgram>>(StringComparer.OrdinalIgnoreCase))).Value;
            }

            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
            }

            // Any other failing status throws here and leaves the cache as it was.
            response.EnsureSuccessStatusCode();
            stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // A missing file throws instead of being cached as empty the way a 404 is.
            stream = File.OpenRead(_location);
        }

        await using (stream)
        {
            // Gzip is chosen by the location's suffix, not by headers or content. The limit is 300
            // × 1024 × 1024 = 314,572,800 bytes.
            var parsed = Parse(new Headend.Net.LimitedStream(
                _location.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? new GZipStream(stream, CompressionMode.Decompress) : stream,
                300L * 1024 * 1024));
            return (_cache = (DateTimeOffset.UtcNow, parsed.Channels, parsed.Programs)).Value;
        }
    }

    /// <summary>
    /// XMLTV calls a Romanian feed's channel <c>X.ro</c>. Drop that country suffix so a feed channel lands on the
    /// provider's entry.
    /// </summary>
    internal static string CleanName(string name)
    {
        // The lookbehind needs a non-space character before the dot, so a bare ".ro" stays.
        // "Sport.Plus.1.ro" → "Sport.Plus.1", which has no space, so it becomes "Sport Plus 1".
        var cleaned = System.Text.RegularExpressions.Regex.Replace(name, @"(?<=\S)\.(ro|md|hu|bg|rs|uk|us|de|fr|it|es|pl)$", String.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // a name without spaces that still carries dots is a dotted channel id showing, not a spelling someone
        // would put on screen
        return cleaned.Contains(' ', StringComparison.Ordinal) ? cleaned : cleaned.Replace('.', ' ');
    }

    /// <summary>
    /// Parses an XMLTV document. Detail elements are name-matched descendants because the format repeats some of
    /// them (<c>&lt;desc&gt;</c> per language, several <c>&lt;icon&gt;</c>s) and takes the first.
    /// </summary>
    internal static (List<SourceChannel> Channels, Dictionary<string, List<ExternalProgram>> Programs) Parse(Stream input)
    {
        var channels = new List<SourceChannel>();
        var programs = new Dictionary<string, List<ExternalProgram>>(StringComparer.OrdinalIgnoreCase);
        var count = 0;
        // Parse is synchronous, so the reader is too.
        var settings = new XmlReaderSettings
        {
            // EPG documents need nothing DTD-shaped. DtdProcessing.Ignore (not Prohibit) keeps a
            // declared DOCTYPE tolerable while refusing to resolve what it names.
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            Async = false,
        };
        using var reader = XmlReader.Create(input, settings);
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            // Checked before handling each element, so the limit applies to what has already been
            // collected.
            if (channels.Count > MaxChannels || count > MaxPrograms)
            {
                throw new InvalidDataException("XMLTV: prea multe canale sau emisiuni (limita " + MaxChannels + " / " + MaxPrograms + ")");
            }

            if (reader.Name == "channel")
            {
                var id = reader.GetAttribute("id") ?? String.Empty;
                var name = String.Empty;
                using (var sub = reader.ReadSubtree())
                {
                    while (sub.Read())
                    {
                        // Only the first non-empty display-name is used; an empty one does not
                        // block later ones.
                        if (sub.NodeType == XmlNodeType.Element && sub.Name == "display-name" && name.Length == 0)
                        {
                            name = sub.ReadElementContentAsString().Trim();
                        }
                    }
                }

                if (id.Length > 0)
                {
                    // Without a display-name the id is used, and it still goes through CleanName.
                    channels.Add(new SourceChannel { Id = id, Name = CleanName(name.Length > 0 ? name : id) });
                }

                continue;
            }

            if (reader.Name == "programme")
            {
                var channelId = reader.GetAttribute("channel") ?? String.Empty;
                // A missing or unparseable start becomes 0, which the filter below rejects. A
                // missing stop becomes 0 and is filled in from the next programme.
                var program = new ExternalProgram { Start = ParseTime(reader.GetAttribute("start")) ?? 0, End = ParseTime(reader.GetAttribute("stop")) ?? 0 };
                // Counted before validation, so dropped programmes also count toward MaxPrograms.
                count++;

                using (var sub = reader.ReadSubtree())
                {
                    while (sub.Read())
                    {
                        if (sub.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }

                        switch (sub.Name)
                        {
                            case "title" when program.Title.Length == 0:
                                program.Title = sub.ReadString().Trim();
                                break;
                            case "sub-title":
                                // Sub-title has no guard, so the last one in the element wins.
                                program.SubTitle = sub.ReadString().Trim();
                                break;
                            case "desc" when program.Description is null:
                                program.Description = sub.ReadString().Trim();
                                break;
                            case "category":
                                program.Categories.Add(sub.ReadString().Trim());
                                break;
                            case "director":
                                program.Directors.Add(sub.ReadString().Trim());
                                break;
                            case "actor":
                                program.Actors.Add(sub.ReadString().Trim());
                                break;
                            case "date":
                                var date = sub.ReadString().Trim();
                                // The year comes from the first four characters: "20190315" →
                                // 2019. A shorter or non-numeric date gives null, and a later date
                                // element overwrites an earlier one.
                                program.Year = date.Length >= 4 && Int32.TryParse(date.AsSpan(0, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out var year) ? year : null;
                                break;
                            case "icon" when program.ImageUrl is null:
                                program.ImageUrl = sub.GetAttribute("src");
                                break;
                            // Example: "2.4/10." splits into "2", "4/10" and "", giving season 3
                            // and episode 5. A blank season part leaves Season null.
                            case "episode-num" when sub.GetAttribute("system") == "xmltv_ns":
                                var parts = sub.ReadString().Split('.');
                                if (parts.Length >= 2)
                                {
                                    // xmltv_ns is zero-based, "/N" the part count
                                    program.Season = Int32.TryParse(parts[0].Split('/')[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var season) ? season + 1 : null;
                                    program.Episode = Int32.TryParse(parts[1].Split('/')[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var episode) ? episode + 1 : null;
                                }

                                break;
                            // Matching is by name at any depth, so the first value element in
                            // document order wins, whatever element encloses it.
                            case "value" when program.Rating is null:
                                // the certification sits in the rating's <value>; the first one wins
                                program.Rating = EpgHttp.NormalizeRating(sub.ReadString());
                                break;
                        }
                    }
                }

                // Programmes without a channel, a title or a positive start are dropped.
                if (channelId.Length > 0 && program.Title.Length > 0 && program.Start > 0)
                {
                    if (!programs.TryGetValue(channelId, out var list))
                    {
                        programs[channelId] = list = [];
                    }

                    list.Add(program);
                }
            }
        }

        foreach (var list in programs.Values)
        {
            // Sorting first makes list[i + 1] the next programme in time for the gap fill below.
            list.Sort((a, b) => a.Start.CompareTo(b.Start));
            for (var i = 0; i < list.Count - 1; i++)
            {
                // A missing end takes the next programme's start: start 1000, end 0, next start
                // 1800 gives end 1800. Two programmes with the same start get a zero length and
                // are removed below.
                if (list[i].End <= list[i].Start)
                {
                    list[i].End = list[i + 1].Start;
                }
            }

            // The last programme is never gap-filled, so it is dropped here if its end is not
            // after its start.
            list.RemoveAll(p => p.End <= p.Start);
        }

        // A feed can name programme channels that its <channel> block never declares; without this they are invisible
        foreach (var id in programs.Keys.Where(id => channels.All(c => !String.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))))
        {
            // Undeclared channels keep their raw id as name, without CleanName.
            channels.Add(new SourceChannel { Id = id, Name = id });
        }

        return (channels, programs);
    }

    /// <summary>
    /// <c>yyyyMMddHHmmss ±HHmm</c> → unix time. The signed offset matters — UTC feeds say <c>+0000</c>,
    /// local feeds write their own offset such as <c>+0300</c>/<c>+0200</c>.
    /// </summary>
    internal static long? ParseTime(string? value)
    {
        // Fewer than 12 characters is rejected. With exactly 12, the seconds are padded as "00":
        // "202403151930" → 19:30:00.
        var text = (value ?? String.Empty).Trim();
        if (text.Length < 12 ||
            !DateTime.TryParseExact(text.Length >= 14 ? text[..14] : text[..12] + "00", "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
        {
            return null;
        }

        var offset = TimeSpan.Zero;
        var zone = text.Length > 14 ? text[14..].Trim() : String.Empty;
        // Anything other than exactly five characters of ±HHmm leaves the time as UTC.
        // "20240315193000 +0200" gives 17:30 UTC.
        if (zone.Length == 5 && (zone[0] == '+' || zone[0] == '-') &&
            Int32.TryParse(zone.AsSpan(1, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours) &&
            Int32.TryParse(zone.AsSpan(3, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
        {
            // The sign applies to the whole offset, so "-0130" is minus 1 h 30 min.
            offset = new TimeSpan(hours, minutes, 0) * (zone[0] == '-' ? -1 : 1);
        }

        // DateTimeStyles.None gives an Unspecified kind, which the DateTimeOffset constructor
        // accepts with any offset.
        return new DateTimeOffset(local, offset).ToUnixTimeSeconds();
    }
}
