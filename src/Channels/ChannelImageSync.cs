/*
 * Subscribes to Jellyfin's task-completion event and, each time the Refresh Guide task finishes,
 * runs a background pass that keeps Live TV channel order and picons in line with this plugin's
 * channel lists. The pass first builds two maps keyed by Jellyfin external channel ID, one from ID
 * to channel number and one from ID to picon path. It covers every Enigma2 and IPTV tuner host of
 * the plugin. It then walks all Live TV channels in the library, touches only those whose ID
 * starts with one of these hosts' prefixes, and writes a four-digit sort name and the primary
 * image. A one-permit semaphore lets only one pass run at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Tasks;
using Headend.Enigma2;
using Headend.Iptv;
using Jellyfin.Data.Enums;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Headend.Channels;

/// <summary>
/// Sincronizează pictogramele și ordinea canalelor în Jellyfin,
/// după fiecare Refresh Guide.
/// </summary>
public sealed class ChannelImageSync : IHostedService, IDisposable
{
    /// <summary>
    /// Set in Run when the hosted service starts.
    /// </summary>
    public static ChannelImageSync Instance { get; private set; }

    private readonly ILibraryManager _libraryManager;
    private readonly ILiveTvManager _liveTvManager;
    private readonly ITaskManager _taskManager;
    private readonly ILogger _logger;
    /// <summary>
    /// One permit, so a guide-triggered pass and a direct SyncAsync call run one after the other
    /// instead of interleaving item updates.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private const string RefreshGuideTaskKey = "RefreshGuide";

    public ChannelImageSync(ILibraryManager libraryManager, ILiveTvManager liveTvManager,
        ITaskManager taskManager, ILoggerFactory logManager)
    {
        _libraryManager = libraryManager;
        _liveTvManager = liveTvManager;
        _taskManager = taskManager;
        _logger = logManager.CreateLogger("Headend");
    }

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
        _taskManager.TaskCompleted += OnTaskCompleted;
    }

    public void Dispose()
    {
        _taskManager.TaskCompleted -= OnTaskCompleted;
    }

    /// <summary>
    /// The handler returns at once; the pass runs on the thread pool, and its exceptions are caught
    /// and logged inside SyncAfterGateAsync.
    /// </summary>
    private void OnTaskCompleted(object sender, TaskCompletionEventArgs e)
    {
        if (string.Equals(e.Task?.ScheduledTask?.Key, RefreshGuideTaskKey, StringComparison.Ordinal))
            _ = Task.Run(() => SyncAsync());
    }

    public async Task<int> SyncAsync()
    {
        // Returns 0 and changes nothing when the license gate denies full use.
        if (!Headend.Licensing.LicenseGate.AllowsFull) return 0;
        return await SyncAfterGateAsync().ConfigureAwait(false);
    }

    /// <summary>Ce urmeaza verificarii licentei: pictogramele si ordinea canalelor.</summary>
    internal async Task<int> SyncAfterGateAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Falls back to default settings when the plugin instance is not loaded yet.
            var settings = Plugin.Instance?.Configuration ?? new PluginConfiguration();
            bool syncImages = settings.SyncPiconsToJellyfin;

            var order = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            var picons = PiconResolver.Load(Plugin.Instance?.PiconsDirectory);
            var desired = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var enigma2 in Headend.Platform.LiveTvSources.GetTunerHostInfos(_liveTvManager, "headend"))
                foreach (var channel in ChannelRules.Apply(ChannelCatalog.Get(enigma2.Id), settings))
                {
                    // The key mirrors Jellyfin's external ID, for example host "a1" and source
                    // "42" give "headend_a1_42".
                    order["headend_" + enigma2.Id + "_" + channel.Source.Id] = channel.Number;
                    // A channel whose service reference does not parse still gets its order but no
                    // desired image, so any picon already taken from the picon directory is
                    // removed below.
                    if (ServiceReference.TryParse(channel.Source.ServiceReference, out var reference))
                    {
                        var image = picons.Find(reference, channel.Name, channel.PiconOverride);
                        if (image != null) desired["headend_" + enigma2.Id + "_" + channel.Source.Id] = image;
                    }
                }

            foreach (var iptv in Headend.Platform.LiveTvSources.GetTunerHostInfos(_liveTvManager, "headend-iptv"))
                foreach (var channel in IptvCatalog.Resolve(settings))
                {
                    // IPTV numbers are offset by 5000 so they sort after the Enigma2 channels, for
                    // example IPTV channel 12 becomes 5012.
                    order["headend-iptv_" + iptv.Id + "_" + channel.Source.Id] = 5000 + channel.Number;
                    string logo = IptvTunerHost.LogoFor(picons, channel);
                    if (logo != null) desired["headend-iptv_" + iptv.Id + "_" + channel.Source.Id] = logo;
                }

            var items = _libraryManager.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = new[] { BaseItemKind.LiveTvChannel },
            });

            // Pozele puse de noi sunt cele din directorul de picon-uri.
            // Jellyfin poate returna calea fără slash final.
            string piconRoot = picons.Directory is { } d
                ? Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar
                : null;

            // Channels from tuners outside these prefixes are skipped and left untouched.
            var ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in Headend.Platform.LiveTvSources.GetTunerHostInfos(_liveTvManager, "headend"))
                ours.Add("headend_" + e.Id + "_");
            foreach (var h in Headend.Platform.LiveTvSources.GetTunerHostInfos(_liveTvManager, "headend-iptv"))
                ours.Add("headend-iptv_" + h.Id + "_");

            int changed = 0;
            int sorted = 0;
            foreach (var item in items.OfType<LiveTvChannel>())
            {
                if (item.ExternalId == null || !ours.Any(prefix => item.ExternalId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))) continue;

                // A missing or non-positive number leaves the sort name as it is. D4 pads to four
                // digits, 7 becomes "0007", so text order matches number order up to 9999.
                if (order.TryGetValue(item.ExternalId, out int position) && position > 0)
                {
                    string key = position.ToString("D4", CultureInfo.InvariantCulture);
                    // Writes only on a change, so repeated guide refreshes do not rewrite every
                    // item.
                    if (!string.Equals(item.ForcedSortName, key, StringComparison.Ordinal))
                    {
                        item.ForcedSortName = key;
                        await _libraryManager.UpdateItemAsync(item, item.GetParent(), ItemUpdateType.MetadataEdit, CancellationToken.None).ConfigureAwait(false);
                        sorted++;
                    }
                }

                // With picon sync turned off, only the ordering is applied.
                if (!syncImages) continue;

                if (!desired.TryGetValue(item.ExternalId, out string image))
                {
                    // Canalul nu mai are logo: se scoate poza pusă din directorul de picon-uri.
                    var existing = item.GetImageInfo(ImageType.Primary, 0);
                    // Only images under the picon directory are removed. The ordinal prefix check
                    // keeps images set from any other path.
                    if (existing?.Path != null && piconRoot != null && existing.Path.StartsWith(piconRoot, StringComparison.Ordinal))
                    {
                        item.RemoveImage(existing);
                        await _libraryManager.UpdateItemAsync(item, item.GetParent(), ItemUpdateType.MetadataDownload, CancellationToken.None).ConfigureAwait(false);
                        changed++;
                    }
                    continue;
                }

                // The file's write time is compared with the stored one, so a picon replaced at
                // the same path is applied again.
                var modified = File.GetLastWriteTimeUtc(image);
                var current = item.GetImageInfo(ImageType.Primary, 0);
                if (current != null && string.Equals(current.Path, image, StringComparison.Ordinal) && current.DateModified == modified)
                    continue;

                item.SetImage(new ItemImageInfo
                {
                    Path = image,
                    Type = ImageType.Primary,
                    DateModified = modified,
                }, 0);
                await _libraryManager.UpdateItemAsync(item, item.GetParent(), ItemUpdateType.MetadataDownload, CancellationToken.None).ConfigureAwait(false);
                changed++;
            }
            if (changed > 0) _logger.LogInformation("Headend: logo actualizat pentru {0} canale", changed);
            if (sorted > 0) _logger.LogInformation("Headend: ordinea actualizata pentru {0} canale", sorted);
            // The result counts image changes only, not sort-name updates.
            return changed;
        }
        catch (Exception ex)
        {
            // Any failure ends the pass with 0; the finally block still releases the gate so later
            // passes can run.
            _logger.LogError(ex, "Headend: nu am putut actualiza logo-urile canalelor");
            return 0;
        }
        finally
        {
            _gate.Release();
        }
    }
}
