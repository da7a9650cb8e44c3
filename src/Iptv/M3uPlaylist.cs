using System.Text.RegularExpressions;

namespace Headend.Iptv;

/// <summary>Citeste listele M3U.</summary>
public static class M3uPlaylist
{
    private static readonly Regex Attribute = new("([A-Za-z0-9-]+)=\"([^\"]*)\"", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Intrarile <c>#EXTINF</c> cu adresa lor; cele fara titlu sau fara adresa se sar.</summary>
    public static IEnumerable<M3uEntry> Parse(string text)
    {
        string? info = null;
        string? referrer = null;
        string? userAgent = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                info = line;
            }
            else if (line.StartsWith("#EXTVLCOPT:", StringComparison.OrdinalIgnoreCase))
            {
                var option = line["#EXTVLCOPT:".Length..];
                var value = option[(option.IndexOf('=', StringComparison.Ordinal) + 1)..].Trim();
                if (option.StartsWith("http-referrer=", StringComparison.OrdinalIgnoreCase)) referrer = value;
                else if (option.StartsWith("http-user-agent=", StringComparison.OrdinalIgnoreCase)) userAgent = value;
            }
            else if (line.Length > 0 && !line.StartsWith('#'))
            {
                var entry = info == null ? null : Entry(info, line, referrer, userAgent);
                info = referrer = userAgent = null;
                if (entry != null) yield return entry;
            }
        }
    }

    private static M3uEntry? Entry(string info, string url, string? referrer, string? userAgent)
    {
        // Titlul urmeaza dupa prima virgula din afara ghilimelelor.
        var quoted = false;
        var comma = -1;
        for (var i = 0; i < info.Length && comma < 0; i++)
        {
            if (info[i] == '"') quoted = !quoted;
            else if (info[i] == ',' && !quoted) comma = i;
        }

        var title = comma < 0 ? string.Empty : info[(comma + 1)..].Trim();
        if (title.Length == 0 || !Uri.TryCreate(url, UriKind.Absolute, out _)) return null;

        var attributes = Attribute.Matches(comma < 0 ? info : info[..comma])
            .GroupBy(m => m.Groups[1].Value, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Groups[2].Value.Trim(), StringComparer.OrdinalIgnoreCase);
        string? Attr(string name) => attributes.TryGetValue(name, out var value) && value.Length > 0 ? value : null;
        return new M3uEntry(title, url, Attr("tvg-id"), Attr("tvg-logo"), Attr("group-title"), referrer, userAgent);
    }
}
