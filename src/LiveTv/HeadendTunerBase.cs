using System.Collections.Concurrent;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.LiveTv;
using Microsoft.Extensions.Logging;

namespace Headend.LiveTv;

/// Baza comună pentru sursele de tuner ale Headend. Lista de canale a fiecărei
/// surse rămâne în memorie până la „reload" manual, ca la fiecare vizită în
/// ghidul TV să nu o reconstruim de la zero.
public abstract class HeadendTunerBase : ITunerHost
{
    /// <summary>
    /// Cached channel lists keyed by tuner id, compared case-insensitively; a null id uses the
    /// empty-string key.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<ChannelInfo>> _channels =
        new(StringComparer.OrdinalIgnoreCase);

    protected HeadendTunerBase(IConfigurationManager config, ILogger logger)
    {
        Config = config;
        Logger = logger;
    }

    public abstract string Name { get; }

    public abstract string Type { get; }

    protected IConfigurationManager Config { get; }
    protected ILogger Logger { get; }

    public bool IsSupported => true;

    /// <summary>
    /// Without a loaded plugin instance the defaults of a new PluginConfiguration apply.
    /// </summary>
    protected static PluginConfiguration Settings =>
        Plugin.Instance?.Configuration ?? new PluginConfiguration();

    /// Prefixul cu care canalele acestui tip de sursă se deosebesc de ale
    /// celorlalte tunere: id-ul canalului e ChannelIdPrefix + id tuner + id canal.
    public string ChannelIdPrefix => Type + "_";

    public IReadOnlyList<TunerHostInfo> GetTunerHosts()
    {
        return Config.GetConfiguration<LiveTvOptions>("livetv").TunerHosts
            .Where(t => string.Equals(t.Type, Type, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// For example, Type "headend", tuner "abc" and channel "42" give "headend_abc_42"; a null
    /// tuner id gives "headend__42".
    /// </summary>
    public string CreateChannelId(TunerHostInfo tuner, string tunerChannelId) =>
        ChannelIdPrefix + (tuner.Id ?? string.Empty) + "_" + tunerChannelId;

    /// <summary>
    /// This checks the type prefix only; FindAsync decides which tuner, if any, holds the channel.
    /// </summary>
    public bool OwnsChannel(string channelId) =>
        !string.IsNullOrEmpty(channelId) && channelId.StartsWith(ChannelIdPrefix, StringComparison.OrdinalIgnoreCase);

    public void InvalidateChannels() => _channels.Clear();

    protected abstract Task<List<ChannelInfo>> GetChannelsInternal(TunerHostInfo tuner, CancellationToken cancellationToken);

    public async Task<List<ChannelInfo>> GetChannels(TunerHostInfo tuner, bool enableCache, CancellationToken cancellationToken)
    {
        var key = tuner.Id ?? string.Empty;

        // The cached list instance itself is returned, so a caller that changes it changes the
        // cache.
        if (enableCache && _channels.TryGetValue(key, out var cached))
        {
            return cached;
        }

        List<ChannelInfo> channels;
        try
        {
            channels = await GetChannelsInternal(tuner, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && _channels.TryGetValue(key, out var stale))
        {
            // Sursa nu mai răspunde acum, dar avem lista din ultima tură cu
            // succes: mai bine canalele vechi decât un ghid gol.
            Logger.LogWarning("Headend: lista de canale a sursei {0} nu s-a putut reface ({1}); raman cele {2} canale cunoscute",
                tuner.FriendlyName ?? tuner.Url, ex.Message, stale.Count);
            return stale;
        }

        foreach (var channel in channels)
        {
            // Every channel is stamped with its tuner id, whatever GetChannelsInternal set.
            channel.TunerHostId = tuner.Id;
        }

        // An empty result is not cached. It does not replace a good earlier list, and the next
        // call asks the source again.
        if (channels.Count > 0)
        {
            _channels[key] = channels;
        }

        return channels;
    }

    public async Task<List<ChannelInfo>> GetChannels(bool enableCache, CancellationToken cancellationToken)
    {
        var all = new List<ChannelInfo>();
        foreach (var tuner in GetTunerHosts())
        {
            // One failing tuner is logged and skipped so the others still contribute; cancellation
            // is not caught.
            try
            {
                all.AddRange(await GetChannels(tuner, enableCache, cancellationToken).ConfigureAwait(false));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.LogError(ex, "Headend: nu am putut citi canalele sursei {0}", tuner.FriendlyName ?? tuner.Url);
            }
        }

        return all;
    }

    /// Rezolvă un id de canal (cel creat de CreateChannelId) la tuner + intrare,
    /// căutând în fiecare tuner al cărui prefix se potrivește cu id-ul.
    public async Task<(TunerHostInfo Tuner, ChannelInfo Channel)?> FindAsync(string channelId, CancellationToken cancellationToken)
    {
        if (!OwnsChannel(channelId))
        {
            return null;
        }

        foreach (var tuner in GetTunerHosts())
        {
            // The tuner id plus a trailing underscore narrows the search. Ids such as "a" and
            // "a_b" can both match one channel id, so the exact comparison below settles it.
            if (!channelId.StartsWith(ChannelIdPrefix + tuner.Id + "_", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The cached list is used, so resolving an id does not normally query the receiver.
            var channels = await GetChannels(tuner, true, cancellationToken).ConfigureAwait(false);
            var channel = channels.FirstOrDefault(c => string.Equals(c.Id, channelId, StringComparison.OrdinalIgnoreCase));
            if (channel != null)
            {
                return (tuner, channel);
            }
        }

        return null;
    }

    public async Task<List<MediaSourceInfo>> GetChannelStreamMediaSources(string channelId, CancellationToken cancellationToken)
    {
        var found = await FindAsync(channelId, cancellationToken).ConfigureAwait(false);
        if (found == null)
        {
            return [];
        }

        // The path is left empty here; HeadendLiveStream.Open fills it when the stream is opened.
        return [HeadendTunerHost.CreateMediaSource(found.Value.Tuner, found.Value.Channel, string.Empty)];
    }

    /// Deschide fluxul canalului; un id necunoscut dă FileNotFoundException.
    public async Task<ILiveStream> GetChannelStream(string channelId, string streamId, IList<ILiveStream> currentLiveStreams, CancellationToken cancellationToken)
    {
        var found = await FindAsync(channelId, cancellationToken).ConfigureAwait(false)
            ?? throw new FileNotFoundException(channelId);

        return await OpenChannelAsync(found.Tuner, found.Channel, currentLiveStreams, cancellationToken).ConfigureAwait(false);
    }

    protected abstract Task<ILiveStream> OpenChannelAsync(TunerHostInfo tuner, ChannelInfo channel, IList<ILiveStream> currentLiveStreams, CancellationToken cancellationToken);

    public abstract Task<List<ProgramInfo>> GetProgramsAsync(TunerHostInfo tuner, string tunerChannelId, DateTimeOffset startDateUtc, DateTimeOffset endDateUtc, CancellationToken cancellationToken);

    // Aceste surse nu descoperă dispozitive în rețea: lista e mereu goală.
    public Task<List<TunerHostInfo>> DiscoverDevices(int discoveryDurationMs, CancellationToken cancellationToken) => Task.FromResult(new List<TunerHostInfo>());
}
