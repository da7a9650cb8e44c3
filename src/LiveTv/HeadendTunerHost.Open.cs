/*
 * Opens a channel on a Headend tuner for Jellyfin. An existing feed for the same tuner and channel
 * is joined. Otherwise warm feeds above the limit are closed, TunerPlan decides whether the mux
 * fits and which feeds to close, the box is woken, and the source is opened through StreamBroker
 * and started as a new registered LiveFeed. Either way the feed is wrapped in a HeadendLiveStream
 * and handed over.
 */
using System.Diagnostics;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.LiveTv;
using Microsoft.Extensions.Logging;

namespace Headend.LiveTv;

public partial class HeadendTunerHost
{
    private Task<ILiveStream> OpenHeadendStreamAsync(TunerHostInfo tuner, ChannelInfo tunerChannel, Action<string> reportMode, CancellationToken cancellationToken)
    {
        var (service, client, timeout) = PrepareChannel(tuner, tunerChannel);
        // The transform runs UpscaleIfNeededAsync on the raw opened stream, both for this open and
        // for the feed's later reopens.
        return OpenPreparedAsync(
            tuner,
            tunerChannel,
            service.Mux,
            ct => client.OpenStreamAsync(service, ct),
            timeout,
            (raw, ct) => UpscaleIfNeededAsync(tuner, tunerChannel, service, raw, ct),
            reportMode,
            cancellationToken);
    }

    /// <summary>
    /// Ce urmeaza dupa <see cref="PrepareChannel"/>: se alatura unui feed deja pornit al canalului sau planifica tunerul,
    /// deschide sursa prin <see cref="StreamBroker"/>, porneste feed-ul si il preda lui Jellyfin.
    /// </summary>
    internal async Task<ILiveStream> OpenPreparedAsync(
        TunerHostInfo tuner,
        ChannelInfo tunerChannel,
        string mux,
        Func<CancellationToken, Task<HttpResponseMessage>> open,
        TimeSpan timeout,
        Func<OpenedStream, CancellationToken, Task<OpenedStream>>? transform,
        Action<string> reportMode,
        CancellationToken cancellationToken)
    {
        var settings = Settings;
        string tunerId = tuner.Id ?? string.Empty;
        string name = tunerChannel.Name;
        // Feeds are keyed by tuner id and tuner channel id joined with '|', so the same channel on
        // another tuner gets its own feed.
        var feed = LiveFeeds.TryAttach(tunerId + "|" + tunerChannel.TunerChannelId);
        if (feed != null)
        {
            // More than one viewer after attaching is reported as "partajat", otherwise as "cald".
            reportMode(feed.Viewers > 1 ? "partajat" : "cald");
        }
        else
        {
            // Trimming the warm feeds first removes them before TunerPlan counts the open
            // channels.
            HeadendLiveStream.CloseExtraWarm(tunerId, Math.Max(0, settings.WarmChannelMax));
            // Only live feeds on this tuner go into the plan, each with its mux, whether it has no
            // viewers and when it went warm. The plan answers whether to open and which feeds to
            // close.
            var (allow, victims) = TunerPlan.Decide(mux, tuner.TunerCount, LiveFeeds.All
                .Where(f => !f.Disposed && !f.Ended && string.Equals(f.TunerId, tunerId, StringComparison.OrdinalIgnoreCase))
                .Select(f => new TunerPlan.OpenChannel<LiveFeed>(f.Mux, f.Viewers == 0, f.WarmSince, f))
                .ToList());
            if (!allow)
            {
                throw TunersBusy(tuner, name);
            }

            foreach (var victim in victims)
            {
                await victim.CloseAsync("face loc pentru " + name).ConfigureAwait(false);
            }

            if (Monitoring.BoxWatchdog.Instance is { } watchdog)
            {
                await watchdog.WakeAsync(tuner, cancellationToken).ConfigureAwait(false);
            }

            Logger.LogInformation("Headend: deschid {0} (mux {1})", name, mux);
            var opened = await StreamBroker.Instance.OpenStreamAsync(name, open, timeout, TimeSpan.Zero, cancellationToken, transform, TimeSpan.Zero)
                .ConfigureAwait(false);
            // Each feed gets a fresh folder under the plugin's live directory, or the temp folder,
            // and a reopen function that uses the same opener and transform.
            feed = new LiveFeed(tunerId + "|" + tunerChannel.TunerChannelId, tunerId, name,
                Path.Combine(Plugin.Instance?.LiveDirectory ?? Path.GetTempPath(), Guid.NewGuid().ToString("N")),
                opened,
                ct => StreamBroker.Instance.ReopenAsync(name, open, timeout, transform, ct),
                Logger)
            {
                Mux = mux,
                Adult = tunerChannel.Tags?.Contains("headend-adult", StringComparer.OrdinalIgnoreCase) == true
            };
            feed.Start();
            // The opener is attached as the first viewer before the feed is published in
            // LiveFeeds.
            feed.TryAttach();
            LiveFeeds.Add(feed);

            // Primele date, apoi bufferul de pornire (implicit un segment live) inainte de predare.
            var startup = TimeSpan.FromSeconds(settings.HeadendStartupBufferSeconds >= 0 ? settings.HeadendStartupBufferSeconds : LiveSegmentSeconds());
            // A negative startup setting means one live segment. With startup 2 s and timeout 10
            // s, the loop ends once bytes exist and 2 s have passed since Started, at 10 s, or
            // when the feed ends. Unless the wait is cancelled, hand-over follows.
            var waited = Stopwatch.StartNew();
            try
            {
                while (!feed.Ended && waited.Elapsed < timeout && (feed.TotalBytes == 0 || DateTimeOffset.UtcNow - feed.Started < startup))
                {
                    await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                feed.Release(TimeSpan.Zero); // apelantul a renuntat inainte de predare: spectatorul pleaca, tunerul se elibereaza
                throw;
            }
        }

        // A separate HeadendLiveStream is created for each viewer, even when the feed is shared.
        var stream = new HeadendLiveStream(feed, CreateMediaSource(tuner, tunerChannel, string.Empty), tunerId, _mediaSources, _appHost, Logger, () => Settings);
        return await stream.HandOverAsync().ConfigureAwait(false);
    }
}
