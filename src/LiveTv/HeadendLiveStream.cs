/*
 * Hands a LiveFeed to Jellyfin as a live stream read back over a local HTTP path. Open picks a
 * start point in the feed's file ring and arms a timer that closes the stream if nobody reads it.
 * GetStream cancels that timer and starts a background copy from the feed into a pipe whose reader
 * Jellyfin consumes. Close acts once: it stops the copy, releases the feed with an optional warm
 * period and trims the extra warm feeds on the same tuner.
 */
using System.Globalization;
using System.IO.Pipelines;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.MediaInfo;
using Microsoft.Extensions.Logging;

namespace Headend.LiveTv;

/// <summary>Fluxul live predat lui Jellyfin, citit dintr-un LiveFeed.</summary>
internal sealed class HeadendLiveStream : ILiveStream
{
    private readonly LiveFeed _feed;
    private readonly IMediaSourceManager _mediaSourceManager;
    private readonly IServerApplicationHost _appHost;
    private readonly ILogger _logger;
    private readonly Func<PluginConfiguration> _settings;
    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// Start point found by Open and consumed by the first GetStream. Later calls compute a new
    /// one.
    /// </summary>
    private (int Number, long Offset)? _start;
    private Timer? _unclaimed;
    /// <summary>
    /// 0 while open and 1 once Close has run. It is switched atomically, so Close acts once and
    /// sharing stops.
    /// </summary>
    private int _closing;

    public HeadendLiveStream(LiveFeed feed, MediaSourceInfo mediaSource, string tunerId, IMediaSourceManager mediaSourceManager,
        IServerApplicationHost appHost, ILogger logger, Func<PluginConfiguration> settings)
    {
        _feed = feed;
        MediaSource = mediaSource;
        TunerHostId = tunerId;
        _mediaSourceManager = mediaSourceManager;
        _appHost = appHost;
        _logger = logger;
        _settings = settings;
    }

    public int ConsumerCount { get; set; } = 1;

    public string OriginalStreamId { get; set; } = string.Empty;

    public string TunerHostId { get; }

    public bool EnableStreamSharing => _closing == 0;

    public MediaSourceInfo MediaSource { get; set; }

    public string UniqueId { get; } = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);

    /// <summary>Deschide fluxul pentru Jellyfin, cel mult 30 s; daca nu se poate, il inchide.</summary>
    internal async Task<ILiveStream> HandOverAsync()
    {
        try
        {
            // The 30-second limit ignores any caller token. On failure the stream is closed,
            // releasing the feed, before the exception propagates.
            using var openTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await Open(openTimeout.Token).ConfigureAwait(false);
            return this;
        }
        catch (Exception)
        {
            await Close().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Alege locul de intrare in feed si da lui Jellyfin adresa de unde citeste.</summary>
    public async Task Open(CancellationToken openCancellationToken)
    {
        var settings = _settings();
        _start = await _feed.StartPositionAsync(TimeSpan.FromSeconds(settings.JoinBufferSeconds), openCancellationToken)
            .ConfigureAwait(false);
        MediaSource.Path = _appHost.GetApiUrlForLocalAccess() + "/LiveTv/LiveStreamFiles/" + UniqueId + "/stream.ts";
        MediaSource.Protocol = MediaProtocol.Http;
        _logger.LogInformation("Headend: {0} incepe de la fisierul {1}, octetul {2}", _feed.ChannelName, _start.Value.Number, _start.Value.Offset);

        // Un flux pe care nu-l citeste nimeni nu tine tunerul ocupat.
        _unclaimed = new Timer(_ => _ = CloseUnclaimedAsync(), null,
            TimeSpan.FromSeconds(Math.Max(1, settings.UnclaimedStreamSeconds)), Timeout.InfiniteTimeSpan);
    }

    private async Task CloseUnclaimedAsync()
    {
        _logger.LogInformation("Headend: {0} nu a fost citit de nimeni; il inchid", _feed.ChannelName);
        // When the media source carries a live stream id, Jellyfin's own entry for it is closed as
        // well. Without one, only the local Close runs.
        if (!string.IsNullOrEmpty(MediaSource.LiveStreamId))
        {
            await _mediaSourceManager.CloseLiveStream(MediaSource.LiveStreamId).ConfigureAwait(false);
        }

        await Close().ConfigureAwait(false);
    }

    /// <summary>Elibereaza feed-ul: ramane cald cateva secunde, cel mult WarmChannelMax pe tuner.</summary>
    public Task Close()
    {
        if (Interlocked.Exchange(ref _closing, 1) == 1)
        {
            return Task.CompletedTask;
        }

        _unclaimed?.Dispose();
        _closed.Cancel();
        var settings = _settings();
        // A WarmChannelMax of zero or less turns warm keeping off, and the feed is released at
        // once. Otherwise it stays warm for WarmChannelSeconds, floored at zero.
        int max = Math.Max(0, settings.WarmChannelMax);
        _feed.Release(max > 0 ? TimeSpan.FromSeconds(Math.Max(0, settings.WarmChannelSeconds)) : TimeSpan.Zero);
        CloseExtraWarm(TunerHostId, max);
        return Task.CompletedTask;
    }

    /// <summary>Inchide canalele calde ale tunerului peste <paramref name="max"/>, cele mai vechi intai.</summary>
    internal static void CloseExtraWarm(string tunerId, int max)
    {
        // Closes every warm feed except the last max, in the order LiveFeeds.Warm returns them:
        // with four warm feeds and max 2, the first two close. Max 0 closes them all. The close
        // tasks are not awaited.
        foreach (var warm in LiveFeeds.Warm(tunerId).SkipLast(max))
        {
            _ = warm.CloseAsync("prea multe canale calde");
        }
    }

    /// <summary>Fluxul citit de Jellyfin: inelul feed-ului, fisier cu fisier, pana la marginea live.</summary>
    public Stream GetStream()
    {
        // Reading the stream claims it, so the unclaimed-close timer is cancelled.
        _unclaimed?.Dispose();
        var start = _start;
        _start = null;
        var pipe = new Pipe();
        _ = Task.Run(() => CopyAsync(pipe.Writer, start));
        return pipe.Reader.AsStream();
    }

    private async Task CopyAsync(PipeWriter writer, (int Number, long Offset)? start)
    {
        var token = _closed.Token;
        try
        {
            // With no stored start, as for a second GetStream, the join point is computed again
            // under the closed token.
            var (number, offset) = start
                ?? await _feed.StartPositionAsync(TimeSpan.FromSeconds(_settings().JoinBufferSeconds), token).ConfigureAwait(false);
            bool reading = true;
            while (reading && !_feed.Disposed)
            {
                await _feed.CopyToAsync(
                    number,
                    offset,
                    async (data, ct) =>
                    {
                        // A completed write means the pipe reader is gone. Returning false then
                        // stops the feed copy and ends the loop.
                        reading = !(await writer.WriteAsync(data, ct).ConfigureAwait(false)).IsCompleted;
                        offset += data.Length;
                        return reading;
                    },
                    file =>
                    {
                        // After each file the position moves to byte 0 of the next numbered file,
                        // so the next CopyToAsync call resumes where this one stopped.
                        number = file.Number + 1;
                        offset = 0;
                    },
                    token).ConfigureAwait(false);
                // An ended feed will not grow, so the copy stops instead of polling.
                if (_feed.Ended)
                {
                    break;
                }

                // La marginea live: se asteapta date noi.
                await Task.Delay(100, token).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException)
        {
        }

        // Cancellation from Close and IO errors end the copy quietly. The writer is then completed
        // so the reader sees end of stream.
        await writer.CompleteAsync().ConfigureAwait(false);
    }

    public void Dispose() => _ = Close();
}
