/*
 * Serves the programme guide and the channel list for headend tuner hosts by delegating to every
 * registered ITunerHost that is a HeadendTunerBase. GetProgramsAsync asks each such host in turn
 * to find the channel and returns the guide from the first host that knows it. GetChannels joins
 * the channels of all those hosts into one list. Validation does nothing, and a single fixed
 * lineup is offered.
 */
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.LiveTv;
using Microsoft.Extensions.Logging;

namespace Headend.LiveTv;

/// <summary>
/// Furnizorul de ghid pentru canalele proprii. Pentru fiecare canal cerut
/// găseşte gazda care îl deţine şi îi cere programele pe fereastra dată.
/// </summary>
public sealed class HeadendListingsProvider : IListingsProvider
{
    public const string ProviderType = "headend";

    private readonly IEnumerable<ITunerHost> _tunerHosts;
    private readonly ILogger<HeadendListingsProvider> _logger;

    public HeadendListingsProvider(IEnumerable<ITunerHost> tunerHosts, ILogger<HeadendListingsProvider> logger)
    {
        _tunerHosts = tunerHosts;
        _logger = logger;
    }

    public string Name => "Headend";

    public string Type => ProviderType;

    /// <summary>
    /// Re-evaluated on each use; tuner hosts of other types are skipped.
    /// </summary>
    private IEnumerable<HeadendTunerBase> Hosts => _tunerHosts.OfType<HeadendTunerBase>();

    public async Task<IEnumerable<ProgramInfo>> GetProgramsAsync(
        ListingsProviderInfo info,
        string channelId,
        DateTime startDateUtc,
        DateTime endDateUtc,
        CancellationToken cancellationToken)
    {
        // The first host whose FindAsync returns a match answers, and later hosts are not asked,
        // so a channel id known to two hosts is served by the earlier one.
        foreach (var host in Hosts)
        {
            var found = await host.FindAsync(channelId, cancellationToken).ConfigureAwait(false);
            if (found is null)
            {
                continue;
            }

            var programs = await host.GetProgramsAsync(
                found.Value.Tuner,
                found.Value.Channel.TunerChannelId,
                new DateTimeOffset(DateTime.SpecifyKind(startDateUtc, DateTimeKind.Utc)),
                new DateTimeOffset(DateTime.SpecifyKind(endDateUtc, DateTimeKind.Utc)),
                cancellationToken).ConfigureAwait(false);

            _logger.LogDebug(
                "Headend: ghid pentru {0}: {1} programe ({2:u} - {3:u})",
                found.Value.Channel.Name,
                programs.Count,
                startDateUtc,
                endDateUtc);

            return programs;
        }

        _logger.LogDebug("Headend: ghid cerut pentru un canal necunoscut {0}", channelId);
        // An unknown channel gives an empty guide rather than an error.
        return Enumerable.Empty<ProgramInfo>();
    }

    public Task Validate(ListingsProviderInfo info, bool validateLogin, bool validateListings)
    {
        return Task.CompletedTask;
    }

    public Task<List<NameIdPair>> GetLineups(ListingsProviderInfo info, string? country, string? location)
    {
        // There is always exactly one lineup, and its Id is the ProviderType string "headend".
        return Task.FromResult(new List<NameIdPair>
        {
            new() { Name = "Headend", Id = ProviderType }
        });
    }

    public async Task<List<ChannelInfo>> GetChannels(ListingsProviderInfo info, CancellationToken cancellationToken)
    {
        var channels = new List<ChannelInfo>();
        // Channels are appended in host order with no removal of duplicates across hosts, and only
        // Id, Name and TunerChannelId are copied.
        foreach (var host in Hosts)
        {
            var hostChannels = await host.GetChannels(true, cancellationToken).ConfigureAwait(false);
            foreach (var channel in hostChannels)
            {
                channels.Add(new ChannelInfo
                {
                    Id = channel.Id,
                    Name = channel.Name,
                    TunerChannelId = channel.TunerChannelId,
                });
            }
        }

        return channels;
    }
}
