/*
 * Persists each tuner's guide as a gzip-compressed JSON file named after the tuner id, with an
 * in-memory copy per tuner. Get serves the copy or loads the file on a miss, Save writes the file
 * and refreshes the copy, and Forget evicts the copy so the next Get rereads disk. Merge builds a
 * new guide from the stored one and a fresh pull, and stamps it with a content hash that shows
 * whether anything changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Headend.Enigma2;

namespace Headend.Epg;

/// <summary>
/// The gzipped JSON file under the plugin's data folder where the synced guide lives.
/// </summary>
public static class EpgStore
{
    /// <summary>
    /// Keyed by tuner id, ignoring case, and shared by Get, Save and Forget.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TunerGuide> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions Json = new();
    private static readonly object WriteLock = new();

    public static TunerGuide? Get(string tunerId)
    {
        if (Cache.TryGetValue(tunerId, out var cached))
        {
            return cached;
        }

        var path = PathFor(tunerId);
        if (path == null || !File.Exists(path))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(path);
            using var gzip = new GZipStream(stream, CompressionMode.Decompress);
            var guide = JsonSerializer.Deserialize<TunerGuide>(gzip, Json);
            if (guide != null)
            {
                // Deserialization yields a case-sensitive dictionary, so it is rebuilt to look up
                // channel ids ignoring case, as Merge builds it.
                guide.Channels = new Dictionary<string, List<StoredProgram>>(guide.Channels, StringComparer.OrdinalIgnoreCase);
                // Only a successful read is cached, so a missing or corrupt file gives null here
                // and is retried on the next call.
                Cache[tunerId] = guide;
            }

            return guide;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException)
        {
            return null;
        }
    }

    public static void Save(string tunerId, TunerGuide guide)
    {
        // Throws in the case where Get would return null.
        var path = PathFor(tunerId) ?? throw new InvalidOperationException("Plugin-ul nu e initializat.");
        lock (WriteLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing a side file and then moving it over the target keeps readers from opening a
            // half-written guide.
            var temporary = path + ".tmp";
            using (var stream = File.Create(temporary))
            using (var gzip = new GZipStream(stream, CompressionLevel.Fastest))
            {
                JsonSerializer.Serialize(gzip, guide, Json);
            }

            File.Move(temporary, path, overwrite: true);
            Cache[tunerId] = guide;
        }
    }

    /// <summary>
    /// The size of the guide file on disk. 0 if it doesn't exist yet.
    /// </summary>
    public static long SizeOnDisk(string tunerId)
    {
        var path = PathFor(tunerId);
        return path != null && File.Exists(path)
            ? new FileInfo(path).Length
            : 0;
    }

    /// <summary>
    /// Drops the cached guide.
    /// </summary>
    public static void Forget(string tunerId) => Cache.TryRemove(tunerId, out _);

    /// <summary>
    /// Merges a fresh pull into what is stored: for a channel in the pull, the
    /// stored programs that ended by <paramref name="fetchedFrom"/> are kept and
    /// the pulled ones replace the rest. Programs that ended before the
    /// <paramref name="history"/> window are dropped.
    /// </summary>
    public static TunerGuide Merge(
        TunerGuide? existing,
        IEnumerable<(string ReferenceId, BoxProgram Program)> fetched,
        DateTimeOffset fetchedFrom,
        DateTimeOffset now,
        TimeSpan history)
    {
        var fromSeconds = fetchedFrom.ToUnixTimeSeconds();
        // Example: now at 12:00 with 6 hours of history gives a cutoff of 06:00, so a program must
        // end after that to be kept.
        var keepAfter = (now - history).ToUnixTimeSeconds();

        var incoming = new Dictionary<string, List<StoredProgram>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (referenceId, program) in fetched)
        {
            if (!incoming.TryGetValue(referenceId, out var list))
            {
                list = [];
                incoming[referenceId] = list;
            }

            list.Add(new StoredProgram
            {
                EventId = program.EventId,
                Title = program.Title,
                ShortDescription = program.ShortDescription,
                LongDescription = program.LongDescription,
                Start = program.Start.ToUnixTimeSeconds(),
                End = program.End.ToUnixTimeSeconds(),
                Genre = program.Genre,
            });
        }

        var merged = new Dictionary<string, List<StoredProgram>>(StringComparer.OrdinalIgnoreCase);
        // A channel absent from the pull keeps its stored programs, filtered only by the history
        // window.
        foreach (var referenceId in incoming.Keys.Concat(existing?.Channels.Keys ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            List<StoredProgram>? keep = null;
            existing?.Channels.TryGetValue(referenceId, out keep);
            // Example: with fetchedFrom at 11:00, a stored show from 10:00 to 10:45 is kept, while
            // one from 10:30 to 11:30 is dropped in favour of the pulled data.
            var combined = incoming.TryGetValue(referenceId, out var fresh)
                ? (keep ?? []).Where(p => p.End <= fromSeconds).Concat(fresh)
                : keep ?? Enumerable.Empty<StoredProgram>();

            // Drops programs ending at or before the cutoff and any with zero or negative length.
            // Among programs sharing a start time the last one wins, and pulled programs follow
            // kept ones, so the pulled copy wins.
            var ordered = combined
                .Where(p => p.End > keepAfter && p.End > p.Start)
                .GroupBy(p => p.Start)
                .Select(g => g.Last())
                .OrderBy(p => p.Start)
                .ToList();

            if (ordered.Count > 0)
            {
                merged[referenceId] = ordered;
            }
        }

        var guide = new TunerGuide
        {
            Channels = merged,
            LastSync = now,
            ContentHash = Hash(merged),
        };
        // LastChange advances only when the hash differs, so a pull with identical content leaves
        // it unchanged.
        guide.LastChange = existing != null && existing.ContentHash == guide.ContentHash
            ? existing.LastChange
            : now;
        return guide;
    }

    private static string Hash(Dictionary<string, List<StoredProgram>> channels)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A fixed channel order makes equal content give an equal hash. EventId is not hashed, so
        // new event ids alone do not count as a change.
        foreach (var (referenceId, programs) in channels.OrderBy(c => c.Key, StringComparer.OrdinalIgnoreCase))
        {
            digest.AppendData(Encoding.UTF8.GetBytes(referenceId));
            foreach (var program in programs)
            {
                digest.AppendData(Encoding.UTF8.GetBytes($"{program.Start}|{program.End}|{program.Title}|{program.ShortDescription}|{program.LongDescription}|{program.Genre}"));
            }
        }

        return Convert.ToHexString(digest.GetHashAndReset());
    }

    /// <summary>
    /// Null until the plugin instance and its guide folder exist.
    /// </summary>
    private static string? PathFor(string tunerId) => Plugin.Instance?.EpgDirectory is { } directory
        ? Path.Combine(directory, tunerId + ".json.gz")
        : null;
}
