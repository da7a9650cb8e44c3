/*
 * Turns the channel list sent by the box into the list shown to users, applying per-channel admin
 * overrides matched by ID without regard to case. Each channel gets a display name, its override
 * values, a visibility decision with a reason, and an adult flag. Visible SD channels are then
 * linked to a visible HD channel of the same name and can be hidden in its favour. Finally the
 * list is sorted by the configured mode, and visible channels are numbered from 1. Name matching,
 * HD detection and keyword checks all go through Normalize.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Headend.Channels;

/// <summary>
/// Naming helpers: the box sends cryptic names, the admin can override them per
/// channel by its stable ID.
/// </summary>
public static class ChannelRules
{
    /// <summary>
    /// Quality words at the end of a normalized name — "Ziarul de Garda HD" → "ziarul de
    /// garda".
    /// </summary>
    private static readonly Regex QualitySuffix = new(
        @"\s*(hd|fhd|uhd|4k)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Sorts by name in Romanian rules, ignoring case and diacritics, or with the invariant culture
    /// ignoring case if that culture cannot be loaded.
    /// </summary>
    private static readonly StringComparer NameComparer = CreateNameComparer();

    public static List<ResolvedChannel> Apply(
        IEnumerable<BoxChannel> channels,
        PluginConfiguration config)
    {
        var overrides = (config.ChannelOverrides ?? Array.Empty<ChannelOverride>())
            .Where(o => !string.IsNullOrEmpty(o.Id))
            // Last one wins if the same ID shows up twice.
            .GroupBy(o => o.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
        // Keywords are normalized once here, so IsAdultName can compare them with plain ordinal
        // matching.
        var keywords = ParseKeywords(config.AdultKeywords);

        var resolved = new List<ResolvedChannel>();
        // Going in bouquet position order gives Order's name sort a stable fallback by position.
        foreach (var ch in channels.OrderBy(c => c.Position))
        {
            overrides.TryGetValue(ch.Id, out var ov);
            var r = new ResolvedChannel(ch);

            var renamed = ov?.Name?.Trim();
            r.Name = string.IsNullOrEmpty(renamed) ? ch.BoxName : renamed!;
            r.PiconOverride = string.IsNullOrWhiteSpace(ov?.Picon) ? null : ov!.Picon;
            r.UpscaleOverride = ov?.Upscale;
            r.BurnSubtitlesOverride = ov?.BurnSubtitles;
            r.GenreOverride = string.IsNullOrWhiteSpace(ov?.Genre) ? null : ov!.Genre;

            // A manual hide always wins. An unnamed channel is hidden only when the config asks
            // for it and no override sets Hidden to false.
            if (ov is { Hidden: true })
                r.HiddenReason = "manual";
            else if (r.Name.Length == 0 && ov is not { Hidden: false } && config.HideUnnamedChannels)
                r.HiddenReason = "fara nume";
            r.Visible = r.HiddenReason == null;

            // The placeholder is set after the visibility decision, so an unnamed channel is still
            // treated as unnamed there.
            if (r.Name.Length == 0)
                r.Name = $"Canal {ch.Position.ToString(CultureInfo.InvariantCulture)}";

            r.AdultDetected = IsAdultName(ch.BoxName, keywords) || (renamed != null && renamed.Length > 0 && IsAdultName(renamed, keywords));
            // An explicit Adult value in the override beats keyword detection, in either
            // direction.
            r.IsAdult = ov?.Adult ?? r.AdultDetected;

            resolved.Add(r);
        }

        // Must run before the SD hiding below, which reads HdTwin.
        MarkHdTwins(resolved);
        if (config.HideSdWhenHdExists)
            // An override that explicitly unhides a channel keeps it visible.
            foreach (var ch in resolved.Where(c => c.Visible && c.HdTwin != null
                                                   && (!overrides.TryGetValue(c.Source.Id, out var ov) || ov.Hidden != false)))
            {
                // Hidden channels get number 0 further down, so the numbers of visible channels
                // stay consecutive.
                ch.Visible = false;
                ch.HiddenReason = $"exista varianta HD: {ch.HdTwin}";
            }

        var ordered = Order(resolved, config).ToList();
        var numbered = 0;
        // Visible channels are numbered 1, 2, 3 in final order, and hidden ones get 0.
        foreach (var ch in ordered)
            ch.Number = ch.Visible ? ++numbered : 0;

        return ordered;
    }

    private static void MarkHdTwins(List<ResolvedChannel> channels)
    {
        var hdByQualityKey = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only visible, non-radio channels count. If two HD names share a quality key, TryAdd
        // keeps the first in position order.
        foreach (var c in channels.Where(c => c.Visible && !c.Source.IsRadio && HdSuffix(c.Name)))
            hdByQualityKey.TryAdd(QualityKey(c.Name), c.Name);

        foreach (var c in channels.Where(c => c.Visible && !c.Source.IsRadio && !HdSuffix(c.Name)))
            c.HdTwin = hdByQualityKey.TryGetValue(QualityKey(c.Name), out var twin) ? twin : null;
    }

    private static bool HdSuffix(string name) => QualitySuffix.IsMatch(Normalize(name));

    /// <summary>
    /// "Pro TV HD" becomes "pro tv hd", then "pro tv", then "protv". "Pro-TV" also gives "protv",
    /// so the two count as twins.
    /// </summary>
    private static string QualityKey(string name)
        => QualitySuffix.Replace(Normalize(name), string.Empty).Replace(" ", string.Empty, StringComparison.Ordinal);

    private static IEnumerable<ResolvedChannel> Order(
        List<ResolvedChannel> channels,
        PluginConfiguration config)
    {
        var byName = channels.OrderBy(c => c.Name, NameComparer).ThenBy(c => c.Source.Position);
        switch (config.ChannelSortMode)
        {
            case ChannelSortMode.Bouquet:
                return channels.OrderBy(c => c.Source.Position);
            case ChannelSortMode.Custom:
            {
                // The saved order, then whatever is new — by name, not by where it
                // happened to land on the bouquet.
                var index = (config.ChannelOrder ?? Array.Empty<string>())
                    .Select((id, i) => (id, i))
                    .GroupBy(x => x.id, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().i, StringComparer.OrdinalIgnoreCase);
                // OrderBy is stable, so channels missing from the saved order all share
                // int.MaxValue and keep their name order at the end. If an ID appears twice in the
                // saved order, its first index is used.
                return byName.OrderBy(c => index.TryGetValue(c.Source.Id, out var i) ? i : int.MaxValue);
            }
            default:
                return byName;
        }
    }

    private static StringComparer CreateNameComparer()
    {
        try
        {
            return StringComparer.Create(CultureInfo.GetCultureInfo("ro-RO"), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
        }
        catch (CultureNotFoundException)
        {
            return StringComparer.InvariantCultureIgnoreCase;
        }
    }

    internal static string[] ParseKeywords(string? value)
    {
        // For example, "XXX; Adult,\nadult" splits on commas, semicolons and newlines and yields
        // "xxx" and "adult".
        return (value ?? string.Empty)
            .Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalize)
            .Where(k => k.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    internal static bool IsAdultName(string? name, IReadOnlyCollection<string> keywords)
    {
        if (string.IsNullOrWhiteSpace(name) || keywords.Count == 0)
            return false;
        // Padding both sides with spaces makes each keyword match only whole words: " hot adult tv
        // " contains " adult ", but "adulto" does not match.
        var haystack = " " + Normalize(name) + " ";
        return keywords.Any(k => haystack.Contains(" " + k + " ", StringComparison.Ordinal));
    }

    internal static string Normalize(string value)
    {
        var sb = new StringBuilder(value.Length);
        // Starting as true drops separators at the front, and a run of separators collapses to one
        // space.
        var pendingSpace = true;
        // FormD splits letters such as "Ş" into a base letter plus combining marks, and the marks
        // are then skipped. "Ştiri-TV  HD!" becomes "stiri tv hd".
        foreach (var ch in value.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
                pendingSpace = false;
            }
            else if (!pendingSpace)
            {
                sb.Append(' ');
                pendingSpace = true;
            }
        }
        // Trim removes the single space left by trailing separators.
        return sb.ToString().Trim();
    }
}
