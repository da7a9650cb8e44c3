using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Headend.Epg.External;

namespace Headend.Channels;

/// <summary>
/// Rezolvă genul unui ResolvedChannel: datele externe (programetv.ro) → iptv-org → nume.
/// Separat de ChannelGenre ca regulile pure (Resolve, FromIptvCategories, ...) să fie
/// testabile fără configurație sau sincronizări de EPG.
/// </summary>
public sealed class ChannelGenreResolver
{
    /// <summary>
    /// Calitatea nu are legătură cu categoria: „Pro Cinema SD" e un film ca
    /// „Pro Cinema". Se scoate doar de la coadă.
    /// </summary>
    private static readonly Regex QualitySuffix = new(
        @"\s+(hd|fhd|uhd|4k|sd)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly PluginConfiguration _settings;

    private readonly ExternalSourceGuide _programeTv;
    private readonly IReadOnlyDictionary<string, SourceChannel> _programeTvIndex;

    public ChannelGenreResolver(PluginConfiguration settings)
    {
        _settings = settings;
        // The guide comes from the shared store and is locked on itself. The channel list is
        // copied with ToList before indexing, so the index reflects the guide at construction.
        _programeTv = ExternalEpgStore.Get("programetv");
        lock (_programeTv)
        {
            _programeTvIndex = EpgChannelMatcher.Index(_programeTv.Channels.ToList());
        }
    }

    /// <summary>
    /// Rezolvă categoria canalului. Încearcă mai întâi numele brut, apoi
    /// numele fără sufixul de calitate.
    /// </summary>
    public GenreMatch For(ResolvedChannel channel)
    {
        // Only one trailing suffix goes. "Pro Cinema HD" becomes "Pro Cinema", while "X HD SD"
        // becomes "X HD".
        string withoutQuality = QualitySuffix.Replace(channel.Name.Trim(), string.Empty);

        string stationCategory;
        lock (_programeTv)
        {
            stationCategory = ExternalEpgSync.Resolve(
                _settings, "programetv",
                channel.Source.Id, channel.Name, _programeTv, _programeTvIndex)?.Category;

            // Dacă numele brut nu dă o categorie, se caută după numele fără calitate.
            if (ChannelGenres.FromStationCategory(stationCategory) is null &&
                withoutQuality != channel.Name)
                stationCategory = EpgChannelMatcher.Match(withoutQuality, _programeTvIndex)?.Category ?? stationCategory;
        }

        // A null list when the setting is off makes Resolve skip both iptv-org passes.
        IReadOnlyList<string> iptvCategories = _settings.ChannelGenresFromIptvOrg
            ? IptvOrgCatalog.Match(withoutQuality)?.Categories
            : null;

        // The raw name, quality suffix included, feeds the name rules.
        return ChannelGenres.Resolve(channel.Name, channel.GenreOverride, channel.IsAdult, stationCategory, iptvCategories);
    }
}
