using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Headend.Channels;

namespace Headend.Epg.External;

/// <summary>Per-provider name matching: the lineup's display name against
/// the external directory's names. Keys derive from
/// <see cref="PiconResolver.Snp"/>.</summary>
public static class EpgChannelMatcher
{
    /// <summary>
    /// Anchored at the end, so only a trailing quality word is removed.
    /// </summary>
    private static readonly Regex Quality = new("(uhd|fhd|hd|sd|4k)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Suffixes = new("(channel|television|europe|romania|ro)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // Brand spellings mapped to the directory's; the strings are already SNP keys.
    private static readonly (string Brand, string Spelling)[] Aliases =
    [
        ("natgeo", "nationalgeographic"),
        ("hitmusic", "htmusic"),
        ("bbcworldnews", "bbcnews"),
    ];
    private static readonly Dictionary<string, string> Exact = new(StringComparer.Ordinal)
    {
        // Abbreviations used by the guides.
        ["dw"] = "deutschewelle",
    };

    /// <summary>Keys each channel by its display name, its id and its
    /// normalised name.</summary>
    public static Dictionary<string, SourceChannel> Index(IEnumerable<SourceChannel> channels)
    {
        var index = new Dictionary<string, SourceChannel>(StringComparer.Ordinal);
        foreach (var c in channels)
        {
            // With TryAdd, the first channel to claim a key keeps it.
            foreach (string key in new[] { PiconResolver.Snp(c.Name), PiconResolver.Snp(c.Id), Normalize(c.Name) })
            {
                if (key.Length > 0) { index.TryAdd(key, c); }
            }
        }
        return index;
    }

    public static SourceChannel? Match(string channelName, IReadOnlyDictionary<string, SourceChannel> index)
    {
        string name = PiconResolver.Snp(channelName);
        if (name.Length == 0) { return null; }
        string bare = Quality.Replace(name, string.Empty);
        string normalized = Normalize(channelName);

        // The lineup's own spellings first, then bare names and picon candidates.
        string[] candidates =
        [
            name, bare, bare + "hd", normalized, bare + "tv", Regex.Replace(bare, "tv$", string.Empty),
            .. PiconResolver.NameCandidates(channelName),
        ];
        // Candidates are tried in order and the first hit wins. Keys under 2 characters are
        // ignored.
        foreach (string candidate in candidates.Where(c => c.Length >= 2))
        {
            if (index.TryGetValue(candidate, out var exact)) { return exact; }
        }

        // A longer key that starts with the normalised name: feeds without a
        // quality suffix first, then the shortest.
        if (normalized.Length >= 5)
        {
            var byPrefix = index.Where(kv => kv.Key.Length > normalized.Length
                    && kv.Key.StartsWith(normalized, StringComparison.Ordinal)
                    && AllowedRemainder(kv.Key[normalized.Length..]))
                .OrderBy(kv => Quality.IsMatch(kv.Key) ? 1 : 0)
                .ThenBy(kv => kv.Key.Length)
                .Select(kv => kv.Value)
                .FirstOrDefault();
            if (byPrefix != null) { return byPrefix; }
        }
        return null;
    }

    internal static string Normalize(string name)
    {
        string result = PiconResolver.Snp(name);
        // An exact abbreviation returns at once, skipping "the", alias and suffix handling.
        if (Exact.TryGetValue(result, out var exact)) { return exact; }
        // Leading "the" is dropped on longer names only.
        if (result.StartsWith("the", StringComparison.Ordinal) && result.Length > 6) { result = result[3..]; }
        foreach ((string brand, string spelling) in Aliases)
        {
            if (result.StartsWith(brand, StringComparison.Ordinal)) { result = spelling + result[brand.Length..]; }
        }
        // Quality first, then generic network words, a few rounds.
        for (int i = 0; i < 3; i++)
        {
            string next = Suffixes.Replace(Quality.Replace(result, string.Empty), string.Empty);
            if (next == result || next.Length < 2) { break; }
            result = next;
        }
        return result;
    }

    /// <summary>A prefix match may only continue with quality words, "1",
    /// or anything not starting with a digit.</summary>
    private static bool AllowedRemainder(string rest)
    {
        string bare = Quality.Replace(rest, string.Empty);
        // Example with "digisport": remainders "hd", "1" and "extra" pass, while "2" fails.
        return bare.Length == 0 || (bare == "1" || !char.IsDigit(bare[0]));
    }
}
