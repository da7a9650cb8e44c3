/*
 * Keeps the catalog of internet TV channels in a JSON file. Entries come from the configured M3U
 * lists (PlaylistUrls) or from iptv-org API data (EntriesFromApi). Build groups them into one
 * IptvChannel per channel, keeping the best stream, MarkDuplicates tags channels the receiver
 * already carries, and Save stores the result. The Data property loads the file lazily once and
 * caches it in a static field that Save also replaces, so later readers see the last saved state.
 * Resolve turns the stored channels into box channels of the Internet bouquet, applies the shared
 * channel rules, then hides duplicates and dead streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Headend.Channels;
using Headend.Epg.External;

namespace Headend.Iptv;

public sealed class IptvChannel
{
    public string    Id        { get; set; } = string.Empty;
    public string    Name      { get; set; } = string.Empty;
    public string    Url       { get; set; } = string.Empty;
    public string?   TvgId     { get; set; }
    public string?   Referrer  { get; set; }
    public string?   UserAgent { get; set; }
    public int       Height    { get; set; }
    public bool      NotAlwaysOn { get; set; }
    public string?   LogoUrl   { get; set; }

    /// <summary>Numele canalului de pe receptor pe care acesta îl dublează, dacă există.</summary>
    public string?   DuplicateOf { get; set; }

    /// <summary>
    /// Three states: null means the stream was never checked, and Resolve hides a channel only when
    /// this is exactly false.
    /// </summary>
    public bool?     Alive     { get; set; }
    public DateTimeOffset? CheckedAt { get; set; }
    public string?   LastError { get; set; }

    public List<string> Categories { get; set; } = new();
}

/// <summary>
/// Starea persistentă a listei IPTV, păstrată în <c>iptv-channels.json</c>.
/// </summary>
public sealed class IptvData
{
    public DateTimeOffset? Fetched   { get; set; }
    public DateTimeOffset? CheckedAt { get; set; }
    public string?         Signature { get; set; }
    public string?         SettingsSignature { get; set; }
    public string?         LastError { get; set; }
    public List<IptvChannel> Channels { get; set; } = new();
}

public static class IptvCatalog
{
    public const string DefaultPlaylist = "https://raw.githubusercontent.com/iptv-org/iptv/master/streams/ro.m3u";
    public const string Bouquet = "Internet";

    /// <summary>
    /// Cache shared by Data and Save; once set, Data never reads the file again.
    /// </summary>
    private static IptvData? _data;
    private static readonly object FileLock = new();

    /// <summary>
    /// Matches an optional run of whitespace, then a parenthesised height of three or four digits
    /// ending in p or i, such as " (720p)"; group 1 holds the digits.
    /// </summary>
    private static readonly Regex QualityTag = new(@"\s*\((\d{3,4})[pi]\)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex BracketTag = new(@"\s*\[[^\]]*\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// Null while the plugin instance is not available; Data then caches an empty state and Save
    /// only updates memory.
    /// </summary>
    private static string? FilePath => Plugin.Instance is { } plugin
        ? Path.Combine(plugin.DataFolderPath, "iptv-channels.json")
        : null;

    public static string? LogoDirectory => Plugin.Instance is { } plugin
        ? Path.Combine(plugin.PiconsDirectory, "iptv")
        : null;

    public static IptvData Data
    {
        get
        {
            // Fast path without the lock; the check is repeated inside the lock so two first
            // callers load the file only once.
            if (_data != null)
            {
                return _data;
            }

            lock (FileLock)
            {
                if (_data != null)
                {
                    return _data;
                }

                IptvData data = new();
                string? path = FilePath;
                if (path != null && File.Exists(path))
                {
                    try
                    {
                        // A null result keeps the empty data. IO and JSON errors also leave it
                        // empty, and that empty state is cached, so the file is not read again.
                        data = JsonSerializer.Deserialize<IptvData>(File.ReadAllText(path), Json) ?? data;
                    }
                    catch (Exception ex) when (ex is IOException or JsonException)
                    {
                    }
                }

                return _data = data;
            }
        }
    }

    public static void Save(IptvData data)
    {
        // The cache is replaced before the path check, so Data returns this instance even when
        // nothing can be written.
        _data = data;
        string? path = FilePath;
        if (path == null)
        {
            return;
        }

        lock (FileLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The full JSON goes to a side file first and is then moved over the target, so the
            // target is replaced only after the write has finished.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(data, Json));
            File.Move(path + ".tmp", path, overwrite: true);
        }
    }

    /// <summary>
    /// Listele M3U din setări, fără cele iptv-org când sursa iptv-org este activă.
    /// </summary>
    public static IEnumerable<string> PlaylistUrls(PluginConfiguration settings)
        => (settings.IptvPlaylists ?? string.Empty)
            .Split(new[] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(u => u.Length > 0)
            .Where(u => !settings.IptvOrgEnabled || !u.StartsWith("https://raw.githubusercontent.com/iptv-org/iptv/", StringComparison.OrdinalIgnoreCase));

    /// <summary>Codurile dintr-o listă separată prin virgulă, punct și virgulă sau spațiu.</summary>
    internal static HashSet<string> CodeSet(string? csv) => (csv ?? string.Empty)
        .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(c => c.ToUpperInvariant())
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Intrările M3U din API-ul iptv-org, filtrate după țări, categorii, limbi, conținut nsfw
    /// și lista de blocare.
    /// </summary>
    public static List<M3uEntry> EntriesFromApi(
        PluginConfiguration settings,
        IReadOnlyCollection<IptvOrgChannel> channels,
        JsonElement streams,
        JsonElement? blocklist)
    {
        HashSet<string> countries = CodeSet(settings.IptvOrgCountries);
        HashSet<string> categories = CodeSet(settings.IptvOrgCategories);
        HashSet<string> languages = CodeSet(settings.IptvOrgLanguages);
        // A blocklist that is missing or not a JSON array gives an empty set; items without a
        // "channel" value are dropped.
        HashSet<string> blocked = blocklist is { ValueKind: JsonValueKind.Array }
            ? blocklist.Value.EnumerateArray().Select(b => IptvOrgApi.Str(b, "channel")).Where(id => id != null).ToHashSet(StringComparer.OrdinalIgnoreCase)!
            : new(StringComparer.OrdinalIgnoreCase);

        // The country filter requires a non-empty set, so with no countries configured no channel
        // passes. Empty category or language sets do not filter at all.
        Dictionary<string, IptvOrgChannel> catalog = channels
            .Where(c => countries.Count > 0 && countries.Contains(c.Country))
            .Where(c => categories.Count == 0 || c.Categories.Any(categories.Contains))
            .Where(c => languages.Count == 0 || c.Languages.Any(languages.Contains))
            .Where(c => settings.IptvOrgNsfw || !c.Nsfw)
            .Where(c => !blocked.Contains(c.Id))
            .ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);

        List<M3uEntry> result = new();
        foreach (JsonElement stream in streams.EnumerateArray())
        {
            string? id = IptvOrgApi.Str(stream, "channel");
            string? url = IptvOrgApi.Str(stream, "url");
            // Streams whose channel is unknown or filtered out, or that lack an id or url, are
            // skipped.
            if (id != null && url != null && catalog.TryGetValue(id, out var channel))
            {
                string title = channel.Name;
                string? quality = IptvOrgApi.Str(stream, "quality");
                // The quality is appended only if it has the form CleanTitle can parse back.
                // "720p" becomes " (720p)" and matches; a value like "HD" is dropped.
                if (quality != null && QualityTag.IsMatch(" (" + quality + ")"))
                {
                    title += " (" + quality + ")";
                }

                // Labels are appended as "[label]"; CleanTitle strips them again through
                // BracketTag.
                foreach (string label in IptvOrgApi.Strings(stream, "labels"))
                {
                    title += " [" + label + "]";
                }

                string? feed = IptvOrgApi.Str(stream, "feed");
                // The third argument is the channel id with "@feed" appended when the stream names
                // a feed. Build cuts it at '@', so all feeds of one channel fall into the same
                // group.
                result.Add(new M3uEntry(title, url, feed == null ? id : id + "@" + feed, channel.Logo, null,
                    IptvOrgApi.Str(stream, "referrer"), IptvOrgApi.Str(stream, "user_agent")));
            }
        }

        return result;
    }

    /// <summary>
    /// Separă din titlu calitatea ("(720p)", "(1080i)"), etichetele [..] și marcajul "Not 24/7".
    /// </summary>
    internal static (string Name, int Height, bool NotAlwaysOn) CleanTitle(string title)
    {
        int height = 0;
        Match quality = QualityTag.Match(title);
        if (quality.Success)
        {
            // The group holds only three or four digits, so the parse cannot fail.
            height = int.Parse(quality.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        // The flag is read before brackets are removed, so "[Not 24/7]" still sets it.
        bool notAlwaysOn = title.Contains("Not 24/7", StringComparison.OrdinalIgnoreCase);
        // Example: "Digi 24 (1080p) [Geo-blocked]" gives name "Digi 24", height 1080, notAlwaysOn
        // false.
        return (BracketTag.Replace(QualityTag.Replace(title, string.Empty), string.Empty).Trim(), height, notAlwaysOn);
    }

    /// <summary>
    /// Grupează intrările pe canal și păstrează cel mai bun flux pentru fiecare.
    /// </summary>
    internal static List<IptvChannel> Build(IEnumerable<M3uEntry> entries, Func<string, IptvOrgChannel?> byTvgId)
    {
        Dictionary<string, List<(M3uEntry Entry, string Name, int Height, bool NotAlwaysOn)>> groups = new(StringComparer.OrdinalIgnoreCase);
        foreach (M3uEntry entry in entries)
        {
            (string name, int height, bool notAlwaysOn) = CleanTitle(entry.Title);
            // Grouping key: the tvg id before any "@feed", or else the PiconResolver.Snp form of
            // the cleaned name.
            string? tvgBase = entry.TvgId?.Split('@')[0];
            string key = !string.IsNullOrEmpty(tvgBase) ? tvgBase! : PiconResolver.Snp(name);
            // An entry with neither a tvg id nor a usable name key cannot be grouped and is left
            // out.
            if (key.Length == 0)
            {
                continue;
            }

            if (!groups.TryGetValue(key, out List<(M3uEntry, string, int, bool)>? list))
            {
                groups[key] = list = new();
            }

            list.Add((entry, name, height, notAlwaysOn));
        }

        List<IptvChannel> channels = new();
        foreach ((string key, var group) in groups)
        {
            // Preference order: always-on streams first, then heights up to 1080 before taller
            // ones, then the greater height, then https. Example: 24/7 streams at 2160, 1080 and
            // 720 pick the 1080 one.
            var feed = group
                .OrderBy(x => x.NotAlwaysOn)
                .ThenBy(x => x.Height > 1080 ? 1 : 0)
                .ThenByDescending(x => x.Height)
                .ThenByDescending(x => x.Entry.Url.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
                .First();
            string? tvgBase = feed.Entry.TvgId?.Split('@')[0];
            // The iptv-org lookup uses the chosen stream's tvg id; when it finds a channel, its
            // id, name and categories override the playlist values.
            IptvOrgChannel? orgChannel = string.IsNullOrEmpty(tvgBase) ? null : byTvgId(tvgBase!);
            // Id example: key "ProTV.ro" becomes "iptv_protv_ro", since each run of
            // non-alphanumeric characters turns into one underscore.
            channels.Add(new IptvChannel
            {
                Id = "iptv_" + Regex.Replace(key.ToLowerInvariant(), "[^a-z0-9]+", "_"),
                TvgId = orgChannel?.Id ?? tvgBase,
                Name = orgChannel?.Name ?? feed.Name,
                Url = feed.Entry.Url,
                Referrer = feed.Entry.Referrer,
                UserAgent = feed.Entry.UserAgent,
                Height = feed.Height,
                NotAlwaysOn = feed.NotAlwaysOn,
                LogoUrl = feed.Entry.Logo ?? orgChannel?.Logo,
                Categories = orgChannel?.Categories ?? new(),
            });
        }

        // Sorted by name using Romanian collation, ignoring case.
        return channels.OrderBy(c => c.Name, StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("ro-RO"), ignoreCase: true)).ToList();
    }

    /// <summary>
    /// Setează <c>DuplicateOf</c> pentru canalele care există deja pe receptor, după identificator
    /// sau după nume.
    /// </summary>
    internal static void MarkDuplicates(List<IptvChannel> channels, IEnumerable<string> boxChannelNames, Func<string, IptvOrgChannel?> matchName)
    {
        Dictionary<string, string> boxNameByOrgId = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> byName = new(StringComparer.Ordinal);
        // Receiver names are deduplicated case-insensitively before matching.
        foreach (string name in boxChannelNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            IptvOrgChannel? match = matchName(name);
            if (match != null)
            {
                // TryAdd keeps the first receiver name mapped to each iptv-org id.
                boxNameByOrgId.TryAdd(match.Id, name);
            }

            // Name keys are compared ordinally; the first receiver name wins for each key.
            byName.TryAdd(NameKey(name), name);
        }

        foreach (IptvChannel channel in channels)
        {
            // An id match wins over a name match. With neither, the field is reset to null, so
            // repeated runs clear stale marks.
            channel.DuplicateOf = channel.TvgId != null && boxNameByOrgId.TryGetValue(channel.TvgId, out string? boxName)
                ? boxName
                : byName.GetValueOrDefault(NameKey(channel.Name));
        }
    }

    /// <summary>
    /// Removes one trailing quality token or a trailing "tv" from the normalized name; a key ending
    /// in "hd" loses only that suffix.
    /// </summary>
    private static string NameKey(string name) => Regex.Replace(EpgChannelMatcher.Normalize(name), "(uhd|fhd|hd|sd|4k)$|tv$", string.Empty);

    /// <summary>
    /// Positions are 1-based in input order, the service reference is empty, and a channel counts
    /// as HD from height 720 up.
    /// </summary>
    public static List<BoxChannel> AsBoxChannels(IEnumerable<IptvChannel> channels)
        => channels.Select((c, i) => new BoxChannel
        {
            Id = c.Id,
            ServiceReference = string.Empty,
            BoxName = c.Name,
            Position = i + 1,
            Bouquet = Bouquet,
            IsHd = c.Height >= 720,
        }).ToList();

    /// <summary>
    /// Aplică regulile canalelor, apoi ascunde duplicatele (cu IptvHideDuplicates) și fluxurile
    /// care nu răspund.
    /// </summary>
    public static List<ResolvedChannel> Resolve(PluginConfiguration settings)
    {
        List<IptvChannel> channels = Data.Channels;
        Dictionary<string, IptvChannel> byId = channels.ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);
        // The rules see the channels as Internet-bouquet box channels; the IPTV data is looked up
        // again by id afterwards.
        List<ResolvedChannel> resolved = ChannelRules.Apply(AsBoxChannels(channels), settings);

        // Canalele marcate explicit vizibile nu se ascund automat.
        HashSet<string> shown = (settings.ChannelOverrides ?? Array.Empty<ChannelOverride>())
            .Where(o => o.Hidden == false)
            .Select(o => o.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (ResolvedChannel channel in resolved)
        {
            // Channels already hidden, explicitly shown by an override, or not found in the IPTV
            // data are left as the rules set them.
            if (!channel.Visible || shown.Contains(channel.Source.Id) || !byId.TryGetValue(channel.Source.Id, out IptvChannel? iptv))
            {
                continue;
            }

            // The duplicate check comes first, so a duplicate stream is reported as a duplicate
            // even when it is also dead.
            if (settings.IptvHideDuplicates && iptv.DuplicateOf != null)
            {
                channel.Visible = false;
                channel.HiddenReason = "exista pe receptor: " + iptv.DuplicateOf;
                continue;
            }

            // Unchecked streams (null) stay visible.
            if (iptv.Alive == false)
            {
                channel.Visible = false;
                channel.HiddenReason = "fluxul nu raspunde";
            }
        }

        return resolved;
    }

    public static IptvChannel? Get(string id)
        => Data.Channels.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));

    public static string? LogoPath(string id)
    {
        string? directory = LogoDirectory;
        // Null when the picons directory is unknown or no PNG exists for this id.
        string? path = directory == null ? null : Path.Combine(directory, id + ".png");
        return path != null && File.Exists(path) ? path : null;
    }
}
