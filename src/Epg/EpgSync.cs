/*
 * Runs a one-shot timer that syncs every tuner's guide from the receiver, first 45 seconds after
 * start and then at the configured interval, which is at least five minutes. Each tuner sync takes
 * a per-tuner lock and fetches the bouquets' programs for a window from an hour ago to the
 * configured days ahead. It then merges them through EpgStore and compares content hashes to
 * report a change. A change sets a pending flag, and the platform's guide refresh task is started
 * only when one is pending and the configured hours have passed since the last request. A
 * configuration change evicts cached guides and brings the next run forward to five seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Headend.Enigma2;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.LiveTv;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Headend.Epg;

/// <summary>
/// Keeps the guide synced and fresh on its own timer, pulling it from the box
/// and asking Jellyfin to reimport it when it changed.
/// </summary>
public sealed class EpgSync : IHostedService, IDisposable
{
    private readonly ILiveTvManager _liveTvManager;
    private readonly ITaskManager _taskManager;
    private readonly ILogger _logger;
    /// <summary>
    /// One semaphore per tuner id, so a timer run and a direct call never sync the same tuner at
    /// once. Entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _shutdown = new();
    private Timer? _timer;
    /// <summary>
    /// Because this starts at construction time, the first automatic guide refresh waits a full
    /// interval after startup.
    /// </summary>
    private DateTimeOffset _lastGuideRefresh = DateTimeOffset.UtcNow;
    private bool _guideRefreshPending; // a change that the rate limit held back, asked for once the window opens

    private const string RefreshGuideTaskKey = "RefreshGuide";

    public EpgSync(ILiveTvManager liveTvManager, ITaskManager taskManager, ILoggerFactory logManager)
    {
        _liveTvManager = liveTvManager;
        _taskManager = taskManager;
        _logger = logManager.CreateLogger("Headend");
    }

    // The running instance, with when it runs next and its last error.
    public static EpgSync? Instance { get; private set; }

    public DateTimeOffset? NextRun { get; private set; }

    public string? LastError { get; private set; }

    /// <summary>
    /// Falls back to default settings when the plugin instance isn't available.
    /// </summary>
    private static PluginConfiguration Settings => Plugin.Instance?.Configuration
        ?? new PluginConfiguration();

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Run();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    private void Run()
    {
        Instance = this;
        Plugin.ConfigurationChanged += OnConfigurationChanged;
        Schedule(TimeSpan.FromSeconds(45));
    }

    public void Dispose()
    {
        Plugin.ConfigurationChanged -= OnConfigurationChanged;
        _shutdown.Cancel();
        _timer?.Dispose();
    }

    public IReadOnlyList<TunerHostInfo> Tuners => Platform.LiveTvSources.GetTunerHostInfos(_liveTvManager, "headend");

    /// <summary>
    /// Syncs every configured tuner. A guide refresh is only asked for when
    /// something actually changed, so an idle box isn't a source of work.
    /// </summary>
    public async Task<int> SyncAllAsync(bool allowGuideRefresh, CancellationToken cancellationToken)
    {
        var changed = 0;
        foreach (var tuner in Tuners)
        {
            if (await SyncAsync(tuner, cancellationToken).ConfigureAwait(false))
            {
                changed++;
            }
        }

        var interval = Settings.GuideRefreshHours;
        // The flag persists across runs, so a change held back by the interval, or by a missing
        // refresh task, is still asked for on a later run even if that run changes nothing.
        // Example: with a 6-hour interval and a change 2 hours after the last refresh, the request
        // goes out on the first run at least 6 hours after that refresh.
        _guideRefreshPending |= changed > 0;
        // An interval of zero or less turns automatic refreshes off.
        if (allowGuideRefresh && _guideRefreshPending && interval > 0
            && DateTimeOffset.UtcNow - _lastGuideRefresh >= TimeSpan.FromHours(interval))
        {
            RequestGuideRefresh();
        }

        return changed;
    }

    /// <summary>
    /// Pulls the guide from the box, merges it with what is stored and saves
    /// it. Returns whether the content changed. No-op when the license isn't valid.
    /// </summary>
    public async Task<bool> SyncAsync(TunerHostInfo tuner, CancellationToken cancellationToken)
    {
        if (!Licensing.LicenseGate.AllowsFull)
        {
            LastError = Licensing.LicenseGate.Reason;
            return false;
        }

        return await SyncFromBoxAsync(tuner, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>What follows the licence check: fetch the bouquets' guide, merge it with the stored one, save.</summary>
    internal async Task<bool> SyncFromBoxAsync(TunerHostInfo tuner, CancellationToken cancellationToken)
    {
        // A missing tuner id falls back to an empty string, which then shares one lock and one
        // file name with any other tuner that lacks an id.
        var tunerId = tuner.Id ?? string.Empty;
        var gate = _locks.GetOrAdd(tunerId, _ => new SemaphoreSlim(1, 1));
        // Cancellation while waiting throws before the try, so the finally block releases only a
        // semaphore that was actually acquired.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var settings = Settings;
            var client = BoxConnection.CreateClient(tuner);
            var options = BoxConnection.ReadOptions(tuner);
            var bouquets = await BoxConnection.ResolveBouquetsAsync(client, options, cancellationToken).ConfigureAwait(false);

            var now = DateTimeOffset.UtcNow;
            // Fetching from an hour back overlaps the stored data, and Merge keeps stored programs
            // only if they ended by this point.
            var from = now.AddHours(-1);
            // The look-ahead is clamped to between 1 and 31 days, whatever the setting holds.
            var to = now.AddDays(Math.Clamp(settings.EpgDaysAhead, 1, 31));

            var fetched = new List<(string ReferenceId, BoxProgram Program)>();
            foreach (var (bouquet, _) in bouquets)
            {
                var programs = await client.GetBouquetEpgAsync(bouquet.Reference, from, to, cancellationToken).ConfigureAwait(false);
                foreach (var program in programs)
                {
                    // Programs whose service reference doesn't parse are skipped. The rest are
                    // keyed by the parsed StableId, which becomes the channel key in the stored
                    // guide.
                    if (ServiceReference.TryParse(program.ServiceReference, out var serviceReference))
                    {
                        fetched.Add((serviceReference.StableId, program));
                    }
                }
            }

            var existing = EpgStore.Get(tunerId);
            // A negative history setting counts as zero, so Merge then keeps nothing that has
            // already ended.
            var guide = EpgStore.Merge(
                existing,
                fetched,
                fetchedFrom: from,
                now: now,
                history: TimeSpan.FromHours(Math.Max(0, settings.EpgHistoryHours)));
            EpgStore.Save(tunerId, guide);
            // A first sync, or one where the stored file couldn't be read, always counts as a
            // change.
            var changed = existing == null || existing.ContentHash != guide.ContentHash;

            LastError = null;
            Monitoring.HeadendAlerts.Clear("epg-box");
            _logger.LogInformation(
                "Headend: ghid sincronizat ({0} canale, {1} programe, {2})",
                guide.Channels.Count,
                guide.ProgramCount,
                changed ? "cu modificari" : "fara modificari");
            return changed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LastError = ex.Message;
            Monitoring.HeadendAlerts.Raise(
                "epg-box",
                Localization.L.T("ghidul receptorului nu s-a sincronizat", "the receiver guide did not sync"),
                Localization.L.T(
                    $"Receptorul nu a dat ghidul: {ex.Message}. Dacă se repetă, verifică dacă receptorul e pornit și în rețea.",
                    $"The receiver did not provide the guide: {ex.Message}. If it keeps happening, check that the receiver is on and connected to the network."),
                true);
            _logger.LogWarning("Headend: sincronizarea ghidului a esuat: {0}", ex.Message);
            return false;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Asks Jellyfin to reimport the guide now, rather than wait for its own
    /// schedule. The time is recorded so automatic refreshes can be rate-limited.
    /// </summary>
    public void RequestGuideRefresh()
    {
        var task = _taskManager.ScheduledTasks.FirstOrDefault(t =>
            string.Equals(t.ScheduledTask.Key, RefreshGuideTaskKey, StringComparison.Ordinal));
        // Without the task, neither the time nor the pending flag is reset, so a later run tries
        // again.
        if (task == null)
        {
            _logger.LogWarning("Headend: nu gasesc sarcina Jellyfin de reimprospatare a ghidului");
            return;
        }

        _lastGuideRefresh = DateTimeOffset.UtcNow;
        _guideRefreshPending = false;
        _taskManager.Execute(task, new TaskOptions());
    }

    private void OnConfigurationChanged(object? sender, EventArgs e)
    {
        // Settings may have changed; drop the cached guides so they are reread.
        foreach (var tuner in Tuners)
        {
            // Evicting makes the next Get reread each tuner's file from disk.
            EpgStore.Forget(tuner.Id ?? string.Empty);
        }

        Schedule(TimeSpan.FromSeconds(5));
    }

    internal void Schedule(TimeSpan delay)
    {
        NextRun = DateTimeOffset.UtcNow + delay;
        if (_timer == null)
        {
            // The timer fires once per arming, with no period, and each tick rearms it when it
            // finishes.
            _timer = new Timer(_ => _ = TickAsync(), null, delay, Timeout.InfiniteTimeSpan);
        }
        else
        {
            _timer.Change(delay, Timeout.InfiniteTimeSpan);
        }
    }

    private async Task TickAsync()
    {
        try
        {
            await SyncAllAsync(allowGuideRefresh: true, _shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // After shutdown the timer is not rearmed, so syncing stops.
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Headend: eroare in sincronizarea ghidului");
        }

        // Rearms even after an error, at no less than five minutes, whatever the setting.
        Schedule(TimeSpan.FromMinutes(Math.Max(5, Settings.EpgSyncIntervalMinutes)));
    }
}
