using System.Text.Json;
using Headend.Epg.External;
using Headend.Iptv;

namespace Headend.Channels;

/// <summary>Baza de canale iptv-org, citita din seturile <c>channels</c> si <c>guides</c> pastrate pe disc.</summary>
public static class IptvOrgCatalog
{
    private static readonly object LoadLock = new();
    /// <summary>
    /// Replaced whole, never changed in place, so readers can use a snapshot without the lock.
    /// </summary>
    private static State? _state;

    public static IptvOrgData Data => Current().Data;

    public static IptvOrgChannel? Get(string id) => Current().ById.GetValueOrDefault(id);

    /// <summary>Canalul cu acest nume sau nume alternativ, dupa cheile lui <see cref="EpgChannelMatcher"/>.</summary>
    public static IptvOrgChannel? Match(string name)
    {
        var state = Current();
        return EpgChannelMatcher.Match(name, state.Index.Value) is { } found ? state.ById.GetValueOrDefault(found.Id) : null;
    }

    /// <summary>Aduce seturile iptv-org care au o zi; true cand a adus ceva.</summary>
    public static Task<bool> RefreshIfStaleAsync(CancellationToken cancellationToken) => IptvOrgApi.RefreshStaleAsync(cancellationToken);

    private static State Current()
    {
        // A change to either file's write time reloads both; a missing file stamps as the default
        // DateTime.
        var stamp = (Stamp("channels"), Stamp("guides"));
        var state = _state;
        // Lock-free fast path; the check is repeated under the lock so only one thread reloads.
        if (state != null && state.Stamp == stamp) return state;
        lock (LoadLock)
        {
            if (_state == null || _state.Stamp != stamp) _state = Load(stamp);
            return _state;
        }
    }

    private static DateTime Stamp(string name) => IptvOrgApi.PathOf(name) is { } path ? File.GetLastWriteTimeUtc(path) : default;

    private static State Load((DateTime Channels, DateTime Guides) stamp)
    {
        // Fetched is the channels file's time, not the guides'.
        var data = new IptvOrgData { Fetched = stamp.Channels };
        using (var channels = IptvOrgApi.Open("channels"))
        {
            foreach (var c in Items(channels))
            {
                // Entries without an id are skipped; a missing name falls back to the id.
                if (IptvOrgApi.Str(c, "id") is not { } id) continue;
                data.Channels.Add(new IptvOrgChannel
                {
                    Id = id,
                    Name = IptvOrgApi.Str(c, "name") ?? id,
                    AltNames = IptvOrgApi.Strings(c, "alt_names").ToList(),
                    Country = IptvOrgApi.Str(c, "country") ?? string.Empty,
                    Categories = IptvOrgApi.Strings(c, "categories").ToList(),
                    Languages = IptvOrgApi.Strings(c, "languages").ToList(),
                    Nsfw = c.TryGetProperty("is_nsfw", out var nsfw) && nsfw.ValueKind == JsonValueKind.True,
                    Logo = IptvOrgApi.Str(c, "logo"),
                });
            }
        }

        var byId = new Dictionary<string, IptvOrgChannel>(StringComparer.OrdinalIgnoreCase);
        // The first channel with an id wins, ignoring case; later duplicates stay in Data but not
        // in the lookup.
        foreach (var channel in data.Channels) byId.TryAdd(channel.Id, channel);
        using (var guides = IptvOrgApi.Open("guides"))
        {
            foreach (var g in Items(guides))
            {
                // Guide entries for unknown channels or with missing fields are dropped; per site
                // only the first site id is kept.
                if (IptvOrgApi.Str(g, "channel") is { } id && byId.TryGetValue(id, out var channel)
                    && IptvOrgApi.Str(g, "site") is { } site && IptvOrgApi.Str(g, "site_id") is { } siteId)
                {
                    channel.Guides.TryAdd(site, siteId);
                }
            }
        }

        // Numele principale inaintea celor alternative; cheile se fac abia la prima potrivire.
        var index = new Lazy<Dictionary<string, SourceChannel>>(() => EpgChannelMatcher.Index(
            data.Channels.Select(c => new SourceChannel { Id = c.Id, Name = c.Name })
                .Concat(data.Channels.SelectMany(c => c.AltNames.Select(n => new SourceChannel { Id = c.Id, Name = n })))));
        return new State(stamp, data, byId, index);
    }

    /// <summary>
    /// A missing document or a non-array root yields no items.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonDocument? document)
        => document?.RootElement is { ValueKind: JsonValueKind.Array } root ? root.EnumerateArray() : [];

    private sealed record State(
        (DateTime Channels, DateTime Guides) Stamp,
        IptvOrgData Data,
        Dictionary<string, IptvOrgChannel> ById,
        Lazy<Dictionary<string, SourceChannel>> Index);
}
