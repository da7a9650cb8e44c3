// Stands in for Jellyfin's Live TV: ITunerHostManager (SaveTunerHost), ITaskManager with the "RefreshGuide" task (the
// tuner hosts' channels, the listings providers' programmes, TaskCompleted), ILibraryManager holding a LiveTvChannel
// item per channel, IMediaSourceManager holding the opened live streams.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Jellyfin.Data.Enums;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.LiveTv;
using MediaBrowser.Model.Tasks;

namespace Headend.Stubs;

/// <summary>
/// Holds live TV state for the host in memory. SaveTunerHost validates a tuner host, stores it in
/// the live TV configuration and can start GuideTask, whose single run saves each tuner's channels
/// through LibraryStore, drops channels no longer seen and fetches programmes from the enabled
/// listings providers. LiveStreamStore opens a channel through the first tuner host offering a
/// media source and keeps the stream until its last consumer closes it.
/// </summary>
public sealed class TunerStore(IEnumerable<ITunerHost> tuners, ServerConfig config, GuideTask guide)
{
    public async Task<TunerHostInfo> SaveTunerHost(TunerHostInfo info, bool dataSourceChanged)
    {
        var tuner = tuners.FirstOrDefault(t => string.Equals(t.Type, info.Type, StringComparison.OrdinalIgnoreCase))
            ?? throw new ResourceNotFoundException("Tuner type " + info.Type);
        if (tuner is IConfigurableTunerHost configurable)
        {
            await configurable.Validate(info).ConfigureAwait(false);
        }

        var options = config.LiveTv;
        var list = options.TunerHosts.ToList();
        int index = string.IsNullOrWhiteSpace(info.Id) ? -1 : list.FindIndex(t => string.Equals(t.Id, info.Id, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            info.Id = Guid.NewGuid().ToString("N");
            list.Add(info);
        }
        else
        {
            list[index] = info;
        }

        options.TunerHosts = list.ToArray();
        config.SaveConfiguration("livetv", options);
        if (dataSourceChanged)
        {
            // A refresh already under way is joined here, not cancelled and queued afresh as
            // Jellyfin's task manager does when the data source changes.
            _ = guide.Run();
        }

        return info;
    }
}

/// <summary>The task manager with its one task, RefreshGuide: answers for ITaskManager, IScheduledTaskWorker and IScheduledTask.</summary>
public sealed class GuideTask(IEnumerable<ITunerHost> tuners, IEnumerable<IListingsProvider> providers, ServerConfig config, LibraryStore library, ILogger<GuideTask> logger)
{
    private readonly object _gate = new();
    private Task _run = Task.CompletedTask;
    private IScheduledTaskWorker? _worker;

    public event EventHandler<TaskCompletionEventArgs>? TaskCompleted;

    public IReadOnlyList<IScheduledTaskWorker> ScheduledTasks => [Worker];

    public IScheduledTaskWorker Worker => _worker ??= Stand<IScheduledTaskWorker>.Over(this);

    public IScheduledTask ScheduledTask => Stand<IScheduledTask>.Over(this);

    public string Id => Key;

    public string Key => "RefreshGuide";

    public string Name => "Refresh Guide";

    public TaskState State => _run.IsCompleted ? TaskState.Idle : TaskState.Running;

    public TaskResult? LastExecutionResult { get; private set; }

    /// <summary>The programmes of each channel item, from the last run.</summary>
    public ConcurrentDictionary<Guid, List<ProgramInfo>> Programs { get; } = new();

    /// <summary>
    /// The worker and options passed in are ignored; this only starts the single run or joins the
    /// one under way.
    /// </summary>
    public Task Execute(IScheduledTaskWorker task, TaskOptions options) => Run();

    // The container disposes the task manager when the host stops.
    public void Dispose()
    {
    }

    /// <summary>Starts the task, or gives the run under way.</summary>
    public Task Run()
    {
        lock (_gate)
        {
            return _run.IsCompleted ? _run = Task.Run(RunAsync) : _run;
        }
    }

    private async Task RunAsync()
    {
        var result = new TaskResult { Id = Id, Key = Key, Name = Name, StartTimeUtc = DateTime.UtcNow, Status = TaskCompletionStatus.Completed };
        try
        {
            await RefreshAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            logger.LogError(e, "RefreshGuide failed");
            (result.Status, result.ErrorMessage) = (TaskCompletionStatus.Failed, e.Message);
        }

        result.EndTimeUtc = DateTime.UtcNow;
        LastExecutionResult = result;
        TaskCompleted?.Invoke(this, new TaskCompletionEventArgs(Worker, result));
    }

    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        var options = config.LiveTv;
        var start = DateTime.UtcNow;
        var end = start.AddDays(Math.Clamp(options.GuideDays ?? 7, 1, 14));
        var epgChannels = new Dictionary<ListingsProviderInfo, List<ChannelInfo>>();
        var seen = new HashSet<Guid>();
        foreach (var tuner in tuners)
        {
            List<ChannelInfo> channels;
            try
            {
                channels = await tuner.GetChannels(false, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.LogError(e, "RefreshGuide: no channels from {Tuner}", tuner.Name);
                continue;
            }

            foreach (var channel in channels)
            {
                var item = library.Save(channel);
                seen.Add(item.Id);
                // Programmes are kept only in this dictionary as ProgramInfo, whereas Jellyfin
                // saves them as LiveTvProgram items in its library.
                Programs[item.Id] = await ProgramsAsync(options, channel, epgChannels, start, end, cancellationToken).ConfigureAwait(false);
            }
        }

        library.KeepOnly(seen);
        foreach (var gone in Programs.Keys.Except(seen))
        {
            Programs.TryRemove(gone, out _);
        }

        logger.LogInformation("RefreshGuide: {Channels} channels, {Programs} programmes", seen.Count, Programs.Values.Sum(p => p.Count));
    }

    // As Jellyfin: the first listings provider enabled for the channel's tuner that knows the channel and gives programmes.
    private async Task<List<ProgramInfo>> ProgramsAsync(
        LiveTvOptions options, ChannelInfo channel, Dictionary<ListingsProviderInfo, List<ChannelInfo>> epgChannels, DateTime start, DateTime end, CancellationToken cancellationToken)
    {
        foreach (var listing in options.ListingProviders.Where(l => l.EnableAllTuners || (l.EnabledTuners ?? []).Contains(channel.TunerHostId, StringComparer.OrdinalIgnoreCase)))
        {
            var provider = providers.FirstOrDefault(p => string.Equals(p.Type, listing.Type, StringComparison.OrdinalIgnoreCase));
            if (provider is null)
            {
                continue;
            }

            try
            {
                if (!epgChannels.TryGetValue(listing, out var known))
                {
                    epgChannels[listing] = known = await provider.GetChannels(listing, cancellationToken).ConfigureAwait(false);
                }

                var mapped = (listing.ChannelMappings ?? []).FirstOrDefault(m => string.Equals(m.Name, channel.TunerChannelId, StringComparison.OrdinalIgnoreCase))?.Value ?? channel.TunerChannelId;
                var epg = known.FirstOrDefault(e => string.Equals(e.Id, mapped, StringComparison.OrdinalIgnoreCase) || string.Equals(e.Id, channel.Id, StringComparison.OrdinalIgnoreCase))
                    ?? known.FirstOrDefault(e => string.Equals(e.Name, channel.Name, StringComparison.OrdinalIgnoreCase));
                if (epg is null)
                {
                    continue;
                }

                var programs = (await provider.GetProgramsAsync(listing, epg.Id, start, end, cancellationToken).ConfigureAwait(false)).ToList();
                if (programs.Count > 0)
                {
                    return programs;
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "RefreshGuide: no programmes for {Channel} from {Provider}", channel.Name, provider.Name);
            }
        }

        return [];
    }
}

public sealed class LibraryStore
{
    private readonly ConcurrentDictionary<Guid, LiveTvChannel> _channels = new();

    /// <summary>
    /// Of the query only the item types are read: every channel when they are empty or include
    /// LiveTvChannel, otherwise nothing.
    /// </summary>
    public IReadOnlyList<BaseItem> GetItemList(InternalItemsQuery query)
        => query.IncludeItemTypes.Length == 0 || query.IncludeItemTypes.Contains(BaseItemKind.LiveTvChannel) ? [.. _channels.Values] : [];

    // The items are kept by reference: an update is already in place.
    public Task UpdateItemAsync(BaseItem item, BaseItem? parent, ItemUpdateType updateReason, CancellationToken cancellationToken) => Task.CompletedTask;

    public IEnumerable<LiveTvChannel> Channels => _channels.Values.OrderBy(c => c.ForcedSortName ?? c.Number ?? c.Name, StringComparer.OrdinalIgnoreCase);

    public LiveTvChannel? Channel(Guid id) => _channels.GetValueOrDefault(id);

    public LiveTvChannel Save(ChannelInfo info)
    {
        var id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes("LiveTvChannel" + info.Id)));
        var item = _channels.GetOrAdd(id, _ => new LiveTvChannel { Id = id });
        item.Name = info.Name;
        item.Number = info.Number;
        item.ChannelType = info.ChannelType;
        item.ExternalId = info.Id;
        item.Tags = info.Tags ?? [];
        if (!item.HasImage(ImageType.Primary, 0) && !string.IsNullOrEmpty(info.ImagePath))
        {
            item.SetImage(new ItemImageInfo { Path = info.ImagePath, Type = ImageType.Primary, DateModified = File.GetLastWriteTimeUtc(info.ImagePath) }, 0);
        }

        return item;
    }

    public void KeepOnly(ICollection<Guid> ids)
    {
        foreach (var gone in _channels.Keys.Except(ids))
        {
            _channels.TryRemove(gone, out _);
        }
    }
}

// The tuner hosts take IMediaSourceManager: they are looked up when a channel opens.
public sealed class LiveStreamStore(IServiceProvider services)
{
    private readonly ConcurrentDictionary<string, ILiveStream> _open = new();

    public ILiveStream? GetLiveStreamInfoByUniqueId(string uniqueId) => _open.GetValueOrDefault(uniqueId);

    public async Task CloseLiveStream(string id)
    {
        var stream = _open.Values.FirstOrDefault(s => s.UniqueId == id || s.MediaSource?.LiveStreamId == id);
        if (stream is not null && --stream.ConsumerCount <= 0 && _open.TryRemove(stream.UniqueId, out _))
        {
            await stream.Close().ConfigureAwait(false);
        }
    }

    /// <summary>As Jellyfin: the tuner host that has a media source for the channel opens it, and the stream is kept until closed.</summary>
    public async Task<MediaSourceInfo> OpenAsync(LiveTvChannel channel, CancellationToken cancellationToken)
    {
        foreach (var tuner in services.GetServices<ITunerHost>())
        {
            var sources = await tuner.GetChannelStreamMediaSources(channel.ExternalId, cancellationToken).ConfigureAwait(false);
            if (sources.Count == 0)
            {
                continue;
            }

            var stream = await tuner.GetChannelStream(channel.ExternalId, sources[0].Id, [.. _open.Values], cancellationToken).ConfigureAwait(false);
            await stream.Open(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrEmpty(stream.MediaSource.LiveStreamId))
            {
                stream.MediaSource.LiveStreamId = stream.UniqueId;
            }

            _open[stream.UniqueId] = stream;
            return stream.MediaSource;
        }

        throw new ResourceNotFoundException("Tuner not found.");
    }
}
