/*
 * Probes channels that lack a fresh cached stream profile and stores each result in
 * StreamProfileCache. A timer calls Tick, which queues channels only when scanning is on, the
 * clock is inside the configured hours, no round runs, no live feed is open and the licence allows
 * it. The round opens each channel through StreamBroker, probes it with the ffmpeg tools and
 * updates the shared Status. YieldAsync hands the tuner to a viewer by cancelling the round's
 * token and waiting for the round to stop.
 */
using Headend.Channels;
using Headend.Enigma2;
using Headend.Licensing;
using Headend.Transcode;
using MediaBrowser.Controller.LiveTv;
using Microsoft.Extensions.Logging;
using static Headend.Localization.L;

namespace Headend.LiveTv;

/// <summary>Scaneaza noaptea canalele fara profil si le sondeaza.</summary>
public sealed class ChannelScanner : Microsoft.Extensions.Hosting.IHostedService, IDisposable
{
    private readonly ILiveTvManager _liveTvManager;
    private readonly ILogger _logger;
    private CancellationTokenSource _stop = new();
    /// <summary>
    /// The running round. A completed task means no round is active, which both StartRound and
    /// YieldAsync test.
    /// </summary>
    private Task _round = Task.CompletedTask;
    private Timer? _timer;

    public ChannelScanner(ILiveTvManager liveTvManager, ILoggerFactory logManager)
    {
        _liveTvManager = liveTvManager;
        _logger = logManager.CreateLogger("Headend");
    }

    public static ChannelScanner? Instance { get; private set; }

    /// <summary>Starea scanarii, pentru pagina de stare.</summary>
    public ChannelScanStatus Status { get; } = new();

    private static PluginConfiguration Settings => Plugin.Instance?.Configuration ?? new PluginConfiguration();

    /// <summary>Un canal de sondat: id-ul profilului, numele si deschiderea fluxului lui.</summary>
    internal sealed record Channel(string Id, string Name, Func<CancellationToken, Task<HttpResponseMessage>> Open);

    /// <summary>Opreste pe loc fluxul deschis de scanare, ca tunerul sa ramana spectatorului.</summary>
    public async Task YieldAsync()
    {
        if (_round.IsCompleted)
        {
            return;
        }

        await _stop.CancelAsync().ConfigureAwait(false);
        // Awaiting the round returns only after its using block has unwound, so the scan's stream
        // is already disposed when the caller continues.
        await _round.ConfigureAwait(false);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Instance = this;
        Status.Enabled = Settings.ChannelScanEnabled;
        // The first tick comes one minute after start, then one every ten minutes. Each tick
        // re-reads the settings.
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _stop.Cancel();
    }

    private static bool InWindow(PluginConfiguration settings)
    {
        // Uses local time. When start is after end the window wraps midnight: start 22 and end 6
        // give true at 23 and at 3, false at 12. Equal start and end give an empty window.
        int hour = DateTime.Now.Hour, start = settings.ChannelScanStartHour, end = settings.ChannelScanEndHour;
        return start <= end ? hour >= start && hour < end : hour >= start || hour < end;
    }

    /// <summary>Porneste o tura daca e in fereastra orara, nimeni nu se uita si licenta permite fluxuri.</summary>
    private void Tick()
    {
        try
        {
            StartRound();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogError(e, "Headend: scanarea canalelor nu a pornit");
        }
    }

    private void StartRound()
    {
        var settings = Settings;
        Status.Enabled = settings.ChannelScanEnabled;
        var tools = HeadendTunerHost.CurrentTools;
        // Any open feed, watched or warm, blocks the scan, as does a round still running or
        // missing ffmpeg tools.
        if (!settings.ChannelScanEnabled || !InWindow(settings) || !_round.IsCompleted || LiveFeeds.All.Count > 0 || tools == null)
        {
            return;
        }

        if (!LicenseGate.AllowsFull)
        {
            Status.LastStop = LicenseGate.Reason;
            return;
        }

        var maxAge = TimeSpan.FromHours(Math.Max(1, settings.StreamProfileCacheHours));
        var channels = new List<Channel>();
        int fresh = 0;
        foreach (var tuner in Platform.LiveTvSources.GetTunerHostInfos(_liveTvManager, HeadendTunerHost.TunerType))
        {
            var client = BoxConnection.CreateClient(tuner);
            // Only visible, non-radio channels left after the channel rules are considered. A
            // channel whose service reference fails to parse is neither counted fresh nor queued.
            foreach (var c in ChannelRules.Apply(ChannelCatalog.Get(tuner.Id), settings).Where(c => c.Visible && !c.Source.IsRadio))
            {
                if (StreamProfileCache.Get(c.Source.Id, maxAge) != null)
                {
                    fresh++;
                }
                else if (ServiceReference.TryParse(c.Source.ServiceReference, out var service))
                {
                    channels.Add(new Channel(c.Source.Id, c.Name, ct => client.OpenStreamAsync(service, ct)));
                }
            }
        }

        Status.Fresh = fresh;
        // Pending counts every queued channel, including those beyond ChannelScanMaxPerRun that
        // this round will not reach.
        Status.Pending = channels.Count;
        if (channels.Count > 0)
        {
            // Not awaited: the round runs in the background and is tracked through _round. A
            // per-run limit of zero or less gives an empty round that just reports finished.
            ScanAsync(channels.Take(Math.Max(0, settings.ChannelScanMaxPerRun)).ToList(), tools);
        }
    }

    /// <summary>O tura: deschide si sondeaza canalele pe rand, pana la final, pana iese din fereastra sau pana cedeaza tunerul.</summary>
    internal Task ScanAsync(IReadOnlyList<Channel> channels, FfmpegTools tools)
    {
        // Each round gets a new token source, so a cancel left over from an earlier YieldAsync
        // cannot abort it at once.
        _stop = new CancellationTokenSource();
        return _round = RunAsync(channels, tools, _stop.Token);
    }

    private async Task RunAsync(IReadOnlyList<Channel> channels, FfmpegTools tools, CancellationToken token)
    {
        var settings = Settings;
        var timeout = TimeSpan.FromSeconds(Math.Max(2, settings.FirstDataTimeoutSeconds));
        Status.Running = true;
        Status.LastRun = DateTimeOffset.UtcNow;
        Status.LastStop = null;
        Status.LastErrors.Clear();
        Status.ScannedLastRun = Status.FailedLastRun = 0;
        _logger.LogInformation("Headend: scanez {0} canale fara profil", channels.Count);
        foreach (var channel in channels)
        {
            // Settings are read again for every channel, so a round stops as soon as the window
            // closes or its hours change.
            if (!InWindow(Settings))
            {
                Status.LastStop = T("fereastra orară s-a încheiat", "the time window ended");
                break;
            }

            Status.Current = channel.Name;
            try
            {
                // The opened stream is disposed at the end of each iteration, which frees the
                // tuner before the next channel is tried.
                using var opened = await StreamBroker.Instance.OpenStreamAsync(channel.Name, channel.Open, timeout, TimeSpan.Zero, token, null, TimeSpan.Zero)
                    .ConfigureAwait(false);
                await HeadendTunerHost.EnsureProbeDataAsync(opened, token).ConfigureAwait(false);
                var profile = await StreamProber.ProbeAsync(tools, opened.Prebuffer, opened.PrebufferLength, token).ConfigureAwait(false)
                    ?? throw new InvalidDataException(T("ffprobe nu a găsit imagine", "ffprobe found no picture"));
                StreamProfileCache.Set(channel.Id, profile);
                Status.ScannedLastRun++;
                Status.Fresh++;
                Status.Pending--;
            }
            catch (OperationCanceledException)
            {
                // Any cancellation, from YieldAsync or Dispose, ends the whole round rather than
                // skipping one channel.
                Status.LastStop = T("a cedat tunerul unui spectator", "gave the tuner to a viewer");
                break;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Status.FailedLastRun++;
                Status.LastErrors.Add(channel.Name + ": " + e.Message);
                _logger.LogWarning("Headend: scanarea {0} a esuat ({1})", channel.Name, e.Message);
            }
        }

        Status.Current = null;
        Status.Running = false;
        // Keeps an earlier stop reason, such as the window ending or a yield, so only a round that
        // ran to the end reports finished.
        Status.LastStop ??= T("terminată", "finished");
    }
}
