/*
 * Keeps each tuner's channel list, read from the receiver's chosen bouquets, in memory and as one
 * JSON file per tuner. RefreshAsync rebuilds a list and stores it in both places; Get serves the
 * memory copy and falls back to the file, for example after a restart. Both are keyed by tuner id,
 * ignoring case.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Headend.Enigma2;
using MediaBrowser.Model.LiveTv;

namespace Headend.Channels;

/// <summary>Lista de canale a fiecarui tuner, citita din buchetele alese.</summary>
public static class ChannelCatalog
{
    /// <summary>
    /// Concurrent, because requests and refreshes may read and replace lists for the same tuner at
    /// the same time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<BoxChannel>> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ultima lista citita pentru tuner: din memorie, altfel de pe disc (dupa o repornire); goala daca nu exista.</summary>
    public static IReadOnlyList<BoxChannel> Get(string? tunerId)
    {
        // A missing tuner id gives an empty list and is never cached.
        if (string.IsNullOrEmpty(tunerId))
        {
            return [];
        }

        if (Cache.TryGetValue(tunerId, out var cached))
        {
            return cached;
        }

        var path = PathFor(tunerId);
        // Without an initialized plugin or a saved file, the result is empty.
        if (path is null || !File.Exists(path))
        {
            return [];
        }

        try
        {
            using var file = File.OpenRead(path);
            var channels = JsonSerializer.Deserialize<List<BoxChannel>>(file) ?? [];
            // Only a successful read is cached; a JSON "null" is cached as an empty list.
            Cache[tunerId] = channels;
            return channels;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Failures are not cached, so the next call tries the file again.
            return [];
        }
    }

    /// <summary>Citeste din nou canalele buchetelor alese, in ordinea lor, si le pastreaza in memorie si pe disc.</summary>
    public static async Task<IReadOnlyList<BoxChannel>> RefreshAsync(TunerHostInfo tuner, CancellationToken cancellationToken)
    {
        var client = BoxConnection.CreateClient(tuner);
        // The bouquets come back in their chosen order, each with a radio flag that every channel
        // in it inherits.
        var bouquets = await BoxConnection.ResolveBouquetsAsync(client, BoxConnection.ReadOptions(tuner), cancellationToken).ConfigureAwait(false);

        var channels = new List<BoxChannel>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (bouquet, radio) in bouquets)
        {
            foreach (var service in await client.GetServicesAsync(bouquet.Reference, cancellationToken).ConfigureAwait(false))
            {
                // Acelasi serviciu in doua buchete ramane un singur canal, unde apare prima oara.
                if (!seen.Add(service.Reference.StableId))
                {
                    continue;
                }

                channels.Add(new BoxChannel
                {
                    Id = service.Reference.StableId,
                    ServiceReference = service.Reference.ToString(),
                    BoxName = service.Name,
                    Position = channels.Count + 1,
                    Bouquet = bouquet.Name,
                    IsRadio = radio,
                    IsHd = service.Reference.IsHd,
                });
            }
        }

        // A tuner without an id still gets its list returned, but it is neither cached nor saved.
        if (!string.IsNullOrEmpty(tuner.Id))
        {
            Cache[tuner.Id] = channels;
            Save(tuner.Id, channels);
        }

        return channels;
    }

    private static void Save(string tunerId, List<BoxChannel> channels)
    {
        var path = PathFor(tunerId);
        if (path is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temporary file and then moving it over the target keeps readers from
            // seeing a half-written list.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(channels));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Lista ramane in memorie; se scrie la urmatoarea citire.
        }
    }

    /// <summary>
    /// Each tuner is stored as "{tunerId}.json" in the plugin's catalog folder; without a plugin
    /// instance, no path exists and nothing is read or saved.
    /// </summary>
    private static string? PathFor(string tunerId) => Plugin.Instance?.ChannelCatalogDirectory is { } directory
        ? Path.Combine(directory, tunerId + ".json")
        : null;
}
