/*
 * Keeps each source's guide in memory, keyed by source id without regard to case, and loads it
 * lazily from a gzipped JSON file on the first Get. Callers change the returned guide in place,
 * for example through Merge, and then call Save. Save writes to a temporary file and moves it over
 * the old one. Without a plugin instance there is no path, so guides stay in memory only.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace Headend.Epg.External;

/// <summary>On-disk state of one external source: the channel directory and,
/// per matched channel, the days already fetched plus the merged
/// programmes.</summary>
public sealed class ExternalSourceGuide
{
    public string? LastError { get; set; }
    public DateTimeOffset? LastSync { get; set; }
    public DateTimeOffset ChannelsFetched { get; set; }
    public List<SourceChannel> Channels { get; set; } = [];
    /// <summary>
    /// Keys are compared without regard to case.
    /// </summary>
    public Dictionary<string, ExternalChannelGuide> Guides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ExternalChannelGuide
{
    // Day key (yyyy-MM-dd) → when it was fetched.
    public Dictionary<string, DateTimeOffset> FetchedDays { get; set; } = new(StringComparer.Ordinal);
    public List<ExternalProgram> Programs { get; set; } = [];
}

/// <summary>Keeps each source's guide in memory and as gzipped JSON in the
/// plugin's EPG directory.</summary>
public static class ExternalEpgStore
{
    private static readonly ConcurrentDictionary<string, ExternalSourceGuide> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions Json = new();
    private static readonly object WriteLock = new();

    /// <summary>
    /// Under contention the factory may run more than once, but only one guide is stored.
    /// </summary>
    public static ExternalSourceGuide Get(string sourceId)
        => Cache.GetOrAdd(sourceId, id =>
        {
            string? path = PathFor(id);
            if (path != null && File.Exists(path))
            {
                try
                {
                    using var stream = File.OpenRead(path);
                    using var gzip = new GZipStream(stream, CompressionMode.Decompress);
                    // A file holding JSON null also yields an empty guide.
                    return JsonSerializer.Deserialize<ExternalSourceGuide>(gzip, Json) ?? new ExternalSourceGuide();
                }
                catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException)
                {
                    // Corrupt file: start clean; the next sync rewrites it.
                }
            }
            return new ExternalSourceGuide();
        });

    public static void Save(string sourceId)
    {
        string? path = PathFor(sourceId);
        // Only sources already loaded through Get are written.
        if (path == null || !Cache.TryGetValue(sourceId, out var guide)) { return; }
        lock (WriteLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temporary file and then moving it means a reader never sees a
            // half-written file.
            string tmp = path + ".tmp";
            using (var stream = File.Create(tmp))
            using (var gzip = new GZipStream(stream, CompressionLevel.Fastest))
            {
                // The guide is locked while it is being serialized.
                lock (guide) { JsonSerializer.Serialize(gzip, guide, Json); }
            }
            File.Move(tmp, path, overwrite: true);
        }
    }

    /// <summary>Replaces the programmes overlapping the fetched range, records
    /// the fetched days and prunes what is older than the history allowance.</summary>
    public static void Merge(ExternalChannelGuide guide, IReadOnlyList<ExternalProgram> fetched,
        IEnumerable<DateOnly> days, TimeSpan history)
    {
        var now = DateTimeOffset.UtcNow;
        if (fetched.Count > 0)
        {
            // For example, fetched starts and ends spanning 1000 to 5000 remove a stored programme
            // at 900 to 1100 but keep one at 5000 to 6000.
            long from = fetched.Min(p => p.Start), to = fetched.Max(p => p.End);
            guide.Programs.RemoveAll(p => p.Start < to && p.End > from);
            guide.Programs.AddRange(fetched);
            guide.Programs.Sort((a, b) => a.Start.CompareTo(b.Start));
        }
        foreach (var day in days)
        {
            // Day keys use yyyy-MM-dd, so ordinal comparison matches date order.
            guide.FetchedDays[day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)] = now;
        }
        long cutoff = (now - history).ToUnixTimeSeconds();
        // Programmes that ended before now minus the history allowance are removed.
        guide.Programs.RemoveAll(p => p.End < cutoff);
        // Day keys dated earlier than one day before the history cutoff (UTC) are forgotten.
        foreach (var key in guide.FetchedDays.Keys.Where(k => string.CompareOrdinal(k, (now - history).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) < 0).ToList())
        {
            guide.FetchedDays.Remove(key);
        }
    }

    private static string? PathFor(string sourceId)
        => Plugin.Instance != null
            ? Path.Combine(Plugin.Instance.EpgDirectory, "external-" + sourceId + ".json.gz")
            : null;
}
