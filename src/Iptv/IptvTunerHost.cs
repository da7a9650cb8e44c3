/*
 * Publishes a catalog of internet channels as a Jellyfin live TV tuner: it lists the visible
 * channels with tags and logos, opens their streams and builds their guide from external EPG data.
 * Opening a channel runs a licence check and an optional adult PIN check. It then attaches to a
 * running shared feed keyed by tuner and channel, or opens a new one through the stream broker,
 * optionally upscaled. The feed is wrapped in a live stream and handed to Jellyfin. Each open
 * attempt is recorded in the history with its mode, elapsed time and any error, and plugin
 * settings are read at the start of each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Headend.Adult;
using Headend.Channels;
using Headend.LiveTv;
using Headend.Transcode;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.LiveTv;
using Microsoft.Extensions.Logging;

namespace Headend.Iptv;

/// <summary>
/// The Headend Internet tuner: plays public internet channels.
/// </summary>
public class IptvTunerHost : HeadendTunerBase
{
    /// <summary>Type id of the TV tuner — distinct from the main Headend tuner and from M3U Tuner.</summary>
    public const string TunerType = "headend-iptv";

    /// <summary>
    /// Passed to each HeadendLiveStream that OpenPreparedAsync creates; the tuner does not use it
    /// otherwise.
    /// </summary>
    private readonly IServerApplicationHost _appHost;
    private readonly IMediaSourceManager _mediaSources;

    public IptvTunerHost(
        MediaBrowser.Controller.Configuration.IServerConfigurationManager config,
        IServerApplicationHost appHost,
        IMediaSourceManager mediaSources,
        ILogger<IptvTunerHost> logger)
        : base(config, logger)
    {
        _appHost = appHost;
        _mediaSources = mediaSources;
    }

    public override string Type => TunerType;

    public override string Name => "Headend Internet (IPTV)";

    /// <summary>Configuration linked to the <c>headend-iptv</c> tuner for auto-creation.</summary>
    public static TunerHostInfo CreateDefaultConfiguration() => new()
    {
        Type = TunerType,
        FriendlyName = "Headend Internet",
        Url = TunerType,
        TunerCount = 0, // unlimited
        AllowHWTranscoding = true,
        AllowStreamSharing = true
    };

    /// <summary>
    /// Returns an empty list when IPTV is disabled. Otherwise it builds one ChannelInfo per visible
    /// resolved channel, with both TunerChannelId and Path holding the source id that
    /// OpenPreparedAsync later looks up in the catalog.
    /// </summary>
    protected override Task<List<ChannelInfo>> GetChannelsInternal(TunerHostInfo tuner, CancellationToken cancellationToken)
    {
        PluginConfiguration config = Settings;
        var channels = new List<ChannelInfo>();
        if (!config.IptvEnabled)
        {
            return Task.FromResult(channels);
        }

        // The resolver exists only when ChannelGenreTags is on; a null resolver makes the loop
        // skip the genre tag.
        ChannelGenreResolver? genreResolver = config.ChannelGenreTags ? new ChannelGenreResolver(config) : null;
        PiconResolver picons = PiconResolver.Load(Plugin.Instance?.PiconsDirectory);

        foreach (ResolvedChannel resolved in IptvCatalog.Resolve(config).Where(c => c.Visible))
        {
            // Every channel carries the "Internet" tag. "headend-adult" is the marker
            // OpenPreparedAsync checks, case-insensitively, both to enforce the PIN and to flag
            // the feed as adult.
            var tags = new List<string> { "Internet" };
            if (resolved.IsAdult)
            {
                tags.Add("headend-adult");
            }

            if (genreResolver is not null)
            {
                tags.Add(genreResolver.For(resolved).Genre.Name);
            }

            // Number stays null when ShowChannelNumbers is off; invariant culture formatting keeps
            // a number such as 105 as "105" on any server locale.
            channels.Add(new ChannelInfo
            {
                Id = CreateChannelId(tuner, resolved.Source.Id),
                TunerChannelId = resolved.Source.Id,
                Name = resolved.Name,
                Number = config.ShowChannelNumbers ? resolved.Number.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                ChannelType = ChannelType.TV,
                IsHD = resolved.Source.IsHd,
                Path = resolved.Source.Id,
                Tags = tags.ToArray(),
                ImagePath = LogoFor(picons, resolved)
            });
        }

        return Task.FromResult(channels);
    }

    /// <summary>
    /// The logo shown in the guide: the channel's picon when one matches, else the logo shipped
    /// with the channel itself.
    /// </summary>
    internal static string LogoFor(PiconResolver picons, ResolvedChannel channel)
        => picons.FindByName(channel.Name, channel.PiconOverride) ?? IptvCatalog.LogoPath(channel.Source.Id);

    /// <summary>
    /// The tuner's current live streams are ignored here; sharing between viewers is handled by
    /// LiveFeeds in OpenPreparedAsync.
    /// </summary>
    protected override Task<ILiveStream> OpenChannelAsync(
        TunerHostInfo tuner,
        ChannelInfo channel,
        IList<ILiveStream> currentLiveStreams,
        CancellationToken cancellationToken)
        => OpenAsync(tuner, channel, cancellationToken);

    /// <summary>
    /// Times the open and records it in the history. Mode starts as "internet" and the inner call
    /// may overwrite it through the callback. The history gets a null error on success, or the
    /// exception message on failure before the exception is rethrown.
    /// </summary>
    private async Task<ILiveStream> OpenAsync(TunerHostInfo tuner, ChannelInfo tunerChannel, CancellationToken cancellationToken)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var mode = "internet";
        try
        {
            ILiveStream stream = await OpenAsync(tuner, tunerChannel, m => mode = m, cancellationToken).ConfigureAwait(false);
            Monitoring.HeadendHistory.RecordStart(tunerChannel.Name, mode, clock.Elapsed, null);
            return stream;
        }
        catch (Exception ex)
        {
            Monitoring.HeadendHistory.RecordStart(tunerChannel.Name, mode, clock.Elapsed, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// The licence check runs before any catalog lookup or network work; OpenPreparedAsync is the
    /// entry point that skips it.
    /// </summary>
    private Task<ILiveStream> OpenAsync(TunerHostInfo tuner, ChannelInfo tunerChannel, Action<string> reportMode, CancellationToken cancellationToken)
    {
        Licensing.LicenseGate.Require();
        return OpenPreparedAsync(tuner, tunerChannel, reportMode, cancellationToken);
    }

    /// <summary>What follows the licence check: attach to the channel's running feed or open it, then hand it to Jellyfin.</summary>
    internal async Task<ILiveStream> OpenPreparedAsync(TunerHostInfo tuner, ChannelInfo tunerChannel, Action<string> reportMode, CancellationToken cancellationToken)
    {
        // A null TunerChannelId becomes an empty string for the lookup. A channel removed from the
        // catalog since the last listing throws, asking the user to refresh.
        IptvChannel channel = IptvCatalog.Get(tunerChannel.TunerChannelId ?? string.Empty)
            ?? throw new InvalidOperationException(Localization.L.T(
                "Canalul " + tunerChannel.Name + " nu mai e în lista canalelor de internet; reîmprospătează canalele.",
                "Channel " + tunerChannel.Name + " is no longer in the internet channel list; refresh the channels."));

        // Refuses only when all three hold: the channel is tagged adult, protection is on, and the
        // guard does not return true, which includes a missing guard instance.
        if (tunerChannel.Tags?.Contains("headend-adult", StringComparer.OrdinalIgnoreCase) == true
            && AdultGuard.ProtectionEnabled && AdultGuard.Instance?.AllowsAdultStream() != true)
        {
            throw new LiveTvConflictException(Localization.L.T(
                "Canalul " + tunerChannel.Name + " este protejat cu PIN. Deblochează-l din meniul tău (Canale adulți) sau, din orice browser, la adresa serverului + /Headend/Unlock.",
                "Channel " + tunerChannel.Name + " is PIN-protected. Unlock it from your menu (Adult channels) or, from any browser, at the server address + /Headend/Unlock."));
        }

        // Opening fails until the shared ffmpeg tools have been set on HeadendTunerHost.
        FfmpegTools tools = HeadendTunerHost.CurrentTools
            ?? throw new InvalidOperationException(Localization.L.T("ffmpeg nu este disponibil încă.", "ffmpeg is not available yet."));
        PluginConfiguration config = Settings;

        // Channel change: a viewer changing channel reopens this stream rather than opening a
        // second internet connection. If a feed for this channel is already running (another
        // client watching it), attach to it — one internet connection serves every viewer.
        var feedKey = (tuner.Id ?? string.Empty) + "|" + channel.Id;
        // A non-null result means another viewer's feed for the same key was found and joined, so
        // no new connection is opened. For example, tuner id "abc" and channel "x1" give the key
        // "abc|x1".
        LiveFeed? feed = LiveFeeds.TryAttach(feedKey);
        if (feed is not null)
        {
            // The mode reported to the history depends on whether the joined feed now counts more
            // than one viewer.
            reportMode(feed.Viewers > 1 ? "internet, partajat" : "internet, cald");
        }
        else
        {
            TimeSpan allow = TimeSpan.Zero;
            // The first-data timeout is never below ten seconds: a setting of 4 gives 10 s, and 30
            // gives 30 s.
            var timeout = TimeSpan.FromSeconds(Math.Max(10, config.FirstDataTimeoutSeconds));
            Func<CancellationToken, Task<HttpResponseMessage>> open =
                ct => IptvStreams.OpenAsync(channel, tools, ct);
            ResolvedChannel? resolved = IptvCatalog.Resolve(config).FirstOrDefault(c => string.Equals(c.Source.Id, channel.Id, StringComparison.OrdinalIgnoreCase));
            // An explicit per-channel override wins: true forces upscaling and false disables it.
            // Without an override the global setting applies when the height is unknown (0) or
            // below the threshold; for example, 576 against 720 upscales, while 1080 does not.
            bool upscale = resolved?.UpscaleOverride == true
                || (resolved?.UpscaleOverride is null && config.UpscaleEnabled
                    && (channel.Height == 0 || channel.Height < config.UpscaleBelowHeight));
            // When set, the transform is applied to the raw opened stream; a null transform leaves
            // the stream as it arrives.
            Func<OpenedStream, CancellationToken, Task<OpenedStream>>? transform = upscale
                ? (raw, ct) => HeadendTunerHost.UpscaleChannelAsync(resolved!, channel.Id, channel.Name, raw, ct)
                : null;
            // The channel URL is redacted before it reaches the log.
            Logger.LogInformation("Headend: deschid canalul de internet {0} ({1})", channel.Name, Net.SafeHttp.RedactUrl(channel.Url));
            OpenedStream opened;
            try
            {
                // The same opener, timeout and transform are reused by the feed's reopen delegate
                // below, so a reconnect behaves like the first open.
                opened = await StreamBroker.Instance.OpenStreamAsync(channel.Name, open, timeout, allow, cancellationToken, transform, allow).ConfigureAwait(false);
            }
            catch (LiveTvConflictException ex)
            {
                // A stream that won't start is a channel that's not broadcasting right now —
                // and an internet channel has neither rank nor backup to move to.
                var reason = ex.Message
                    .Replace("Receptorul", "Sursa", StringComparison.Ordinal)
                    .Replace("tuner ocupat sau lipsa semnal", "fluxul nu raspunde", StringComparison.Ordinal)
                    .Replace("The receiver", "The source", StringComparison.Ordinal)
                    .Replace("tuner busy or no signal", "the stream is not responding", StringComparison.Ordinal);
                // The broker's receiver-oriented wording is rewritten in both languages to
                // describe the source, then prefixed with the channel name as not broadcasting.
                throw new LiveTvConflictException(Localization.L.T(
                    "Canalul de internet " + channel.Name + " nu emite acum: ",
                    "Internet channel " + channel.Name + " is not broadcasting now: ") + reason);
            }

            // The feed buffers into a uniquely named directory under the plugin's live directory,
            // or under the system temp path when there is no plugin instance. Its Adult flag
            // follows the same tag checked above.
            feed = new LiveFeed(feedKey, tuner.Id ?? string.Empty, channel.Name,
                Path.Combine(Plugin.Instance?.LiveDirectory ?? Path.GetTempPath(), Guid.NewGuid().ToString("N")),
                opened,
                ct => StreamBroker.Instance.ReopenAsync(channel.Name, open, timeout, transform, ct),
                Logger)
            { Adult = tunerChannel.Tags?.Contains("headend-adult", StringComparer.OrdinalIgnoreCase) == true };
            // The feed is started, attached for this viewer, and then registered, so later opens
            // with the same key attach to it instead of opening a new connection.
            feed.Start();
            feed.TryAttach();
            LiveFeeds.Add(feed);

            // Give the new feed up to two seconds to buffer its first data before handing it out.
            var waited = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The loop stops at 512 KiB (524,288 bytes) buffered, after two seconds, or when
                // the feed ends. It polls every 50 ms, so at most about 40 checks.
                while (feed.TotalBytes < 512 * 1024 && waited.Elapsed < TimeSpan.FromSeconds(2) && !feed.Ended)
                {
                    await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                feed.Release(TimeSpan.Zero); // the client gave up before the hand-over: its viewer leaves, the connection closes
                throw;
            }
        }

        MediaSourceInfo mediaSource = HeadendTunerHost.CreateMediaSource(tuner, tunerChannel, string.Empty);
        var stream = new HeadendLiveStream(feed, mediaSource, tuner.Id ?? string.Empty, _mediaSources, _appHost, Logger, () => Settings);
        // Attached and newly opened feeds both reach Jellyfin through the same hand-over.
        return await stream.HandOverAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an empty guide for an id that is not in the resolved catalog. Times are compared in
    /// Unix seconds.
    /// </summary>
    public override Task<List<ProgramInfo>> GetProgramsAsync(TunerHostInfo tuner, string tunerChannelId, DateTimeOffset startDateUtc, DateTimeOffset endDateUtc, CancellationToken cancellationToken)
    {
        PluginConfiguration config = Settings;
        ResolvedChannel? channel = IptvCatalog.Resolve(config)
            .FirstOrDefault(c => string.Equals(c.Source.Id, tunerChannelId, StringComparison.OrdinalIgnoreCase));
        if (channel is null)
        {
            return Task.FromResult(new List<ProgramInfo>());
        }

        long start = startDateUtc.ToUnixTimeSeconds();
        long end = endDateUtc.ToUnixTimeSeconds();

        var sources = Epg.External.ExternalEpgSync.ProgramsFor(config, channel.Source.Id, channel.Name, start, end);
        // Every programme gets the channel's genre as its category, whether or not
        // ChannelGenreTags is on.
        string category = new ChannelGenreResolver(config).For(channel).Genre.Name;

        // Public internet channels have no schedule of their own — the guide comes entirely
        // from the external EPG sources.
        var programs = Epg.EpgMerger.Merge(Array.Empty<Epg.StoredProgram>(), sources)
            .Where(p => p.End > start && p.Start < end)
            .Select(p => HeadendTunerHost.ToProgramInfo(p, category))
            .ToList();
        return Task.FromResult(programs);
    }
}
