/*
 * Keeps the internet channel catalog current as a hosted service. A timer fires every five minutes
 * and starts a refresh when one is due or was forced by a settings change, and an interlocked flag
 * lets only one refresh run at a time. A refresh updates the iptv-org database, gathers entries
 * from its API and from configured playlists, and compares a SHA-256 fingerprint with the saved
 * one. If the list is unchanged, it only rechecks streams whose check has expired. If it changed,
 * it rebuilds the channels, carries earlier checks over and marks channels the receiver already
 * has as duplicates, then saves, checks streams, fetches logos and saves again.
 */
using System.Threading.Tasks;
using Headend.Channels;
using Headend.Epg;
using Headend.Epg.External;
using Headend.Licensing;
using Headend.Localization;
using Headend.Monitoring;
using Headend.Net;
using Headend.Platform;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.LiveTv;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Headend.Iptv;

/// <summary>
/// Actualizează lista de canale de internet: descarcă sursele lui iptv-org și
/// verifică în background ce fluxuri mai răspund.
/// </summary>
public sealed class IptvSync(
    ILiveTvManager liveTvManager,
    ILoggerFactory logManager) : IHostedService, IDisposable
{
    private readonly ILiveTvManager _liveTvManager = liveTvManager;
    private readonly ILogger _logger = logManager.CreateLogger("Headend");
    private Timer? _timer;
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Holds 0 or 1. RefreshAsync sets it with Interlocked.Exchange and clears it in its finally
    /// block, and Running reads it.
    /// </summary>
    private int _running;
    /// <summary>
    /// Set by the configuration handler and cleared by the next timer tick that starts a refresh.
    /// It is volatile because those two run on different threads.
    /// </summary>
    private volatile bool _forced;
    /// <summary>
    /// At most this many stream checks run at once, through the semaphore in CheckStreamsAsync.
    /// </summary>
    private const int CheckParallelism = 6;

    /// <summary>Instanța pornită, pentru pagină.</summary>
    public static IptvSync? Instance { get; private set; }

    public bool Running => Volatile.Read(ref _running) == 1;

    /// <summary>Stadiul actualizării, pentru fereastră.</summary>
    public string? Progress { get; private set; }

    /// <summary>
    /// Falls back to a default-constructed configuration when there is no plugin instance, so
    /// callers never get null.
    /// </summary>
    private static PluginConfiguration Settings => Plugin.Instance?.Configuration ?? new();

    public Task StartAsync(CancellationToken cancellationToken) { Run(); return Task.CompletedTask; }
    public Task StopAsync(CancellationToken cancellationToken) { Dispose(); return Task.CompletedTask; }

    private void Run()
    {
        Instance = this;
        Plugin.Instance?.MigrateConfiguration();
        if (Plugin.PendingMigrationNote is { } note)
        {
            Plugin.PendingMigrationNote = null;
            _logger.LogWarning("{Note}", note);
        }
        // The first tick comes after one minute and later ticks every five minutes. The callback
        // starts CheckScheduleAsync without awaiting it.
        _timer = new Timer(_ => _ = CheckScheduleAsync(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5));
        Plugin.ConfigurationChanged += OnConfigurationChanged;
    }

    public void Dispose()
    {
        Plugin.ConfigurationChanged -= OnConfigurationChanged;
        // Cancelling stops a refresh started by the timer, because CheckScheduleAsync passes this
        // token on.
        _shutdown.Cancel();
        _timer?.Dispose();
    }

    private void OnConfigurationChanged(object? sender, EventArgs e)
    {
        // Nu descărcăm listele la fiecare salvare a oricărei setări, doar când
        // se schimbă setările care aleg canalele; atunci nu se așteaptă
        // refresh-ul periodic.
        if (Settings.IptvEnabled && Signature(Settings, null) != IptvCatalog.Data.SettingsSignature)
        {
            _forced = true;
            // Moves the next tick to 30 seconds from now, after which it runs every five minutes
            // again. The forced flag makes that tick refresh even when the interval has not
            // passed.
            _timer?.Change(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5));
        }
    }

    /// <summary>
    /// Amprenta cataloagelor descărcate. Schimbă tot dacă vine o listă nouă
    /// sau altă configurare. Cu entries null, are doar configurarea.
    /// </summary>
    internal static string Signature(PluginConfiguration settings, IEnumerable<M3uEntry>? entries)
    {
        // Joins the channel-selecting settings with '|' in a fixed order. The settings-only form
        // is what OnConfigurationChanged compares with SettingsSignature.
        var text = new System.Text.StringBuilder()
            .Append(settings.IptvOrgEnabled).Append('|').Append(settings.IptvOrgCountries)
            .Append('|').Append(settings.IptvOrgCategories).Append('|').Append(settings.IptvOrgLanguages)
            .Append('|').Append(settings.IptvOrgNsfw).Append('|').Append(settings.IptvPlaylists);
        if (entries != null)
        {
            // Each entry adds its own line with id, title, URL and logo, so a change in any of
            // these, or in entry order, changes the hash.
            foreach (var entry in entries) text.Append('\n').Append(entry.TvgId).Append('|').Append(entry.Title)
                .Append('|').Append(entry.Url).Append('|').Append(entry.Logo);
        }
        // Returns the SHA-256 of the UTF-8 text as 64 uppercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text.ToString())));
    }

    private async Task CheckScheduleAsync()
    {
        // Without a full license, scheduled refreshes never start.
        if (!LicenseGate.AllowsFull) return;
        var settings = Settings;
        var data = IptvCatalog.Data;
        // Ziua bună se ține dacă am descărcat-o sau verificat-o deunăzi; fără
        // nicio descărcare sau verificare, lista se aduce acum.
        var last = data.CheckedAt ?? data.Fetched;
        // The setting is clamped to 1 through 168 hours, so 0 becomes 1 and 500 becomes 168. With
        // a 6-hour setting and a last check 3 hours ago, the refresh is not due yet.
        var due = last is not { } at
            || DateTimeOffset.UtcNow - at >= TimeSpan.FromHours(Math.Clamp(settings.IptvRefreshHours, 1, 168));
        if (settings.IptvEnabled && !Running && (_forced || due))
        {
            // The flag is cleared before the run, so a settings change made during the refresh
            // sets it again for the next tick.
            _forced = false;
            await RunAsync(_shutdown.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Descarcă lista de pe configurația curentă.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        if (!LicenseGate.AllowsFull) return;
        // Unlike RefreshAsync, this public entry point checks the license first.
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Ce urmează după verificarea licenței: descărcarea, îmbinarea și verificarea fluxurilor.</summary>
    internal async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Exchange returns the old value. If another refresh already holds the flag, this call
        // returns at once instead of waiting.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        var settings = Settings;
        var previous = IptvCatalog.Data;
        // Starts as a copy of the previous state, so a failure before the rebuild saves the old
        // channels together with the error.
        var result = new IptvData
        {
            Channels = previous.Channels,
            Fetched = previous.Fetched,
            CheckedAt = previous.CheckedAt,
            Signature = previous.Signature,
            SettingsSignature = previous.SettingsSignature
        };
        try
        {
            Progress = L.T("citesc listele", "reading the lists");
            try
            {
                await IptvOrgCatalog.RefreshIfStaleAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or System.Text.Json.JsonException)
            {
                // Baza veche rămâne în uz; starea actualizării se decide
                // abia la final.
                _logger.LogWarning("Headend: baza iptv-org nu a putut fi adusa: {0}", ex.Message);
            }

            var entries = new List<M3uEntry>();
            if (settings.IptvOrgEnabled)
            {
                // Both documents are disposed after use. Without the streams document no API
                // entries are added, and the blocklist is optional.
                using (var streams = IptvOrgApi.Open("streams"))
                using (var blocklist = IptvOrgApi.Open("blocklist"))
                {
                    if (streams != null)
                        entries.AddRange(IptvCatalog.EntriesFromApi(
                            settings, IptvOrgCatalog.Data.Channels, streams.RootElement, blocklist?.RootElement));
                }
            }
            foreach (var url in IptvCatalog.PlaylistUrls(settings))
            {
                string text;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // Each playlist gets its own 60-second limit, linked to the caller's token.
                    // When it expires, the resulting OperationCanceledException is reported below
                    // as a list that did not respond in time.
                    timeout.CancelAfter(TimeSpan.FromSeconds(60));
                    // Addresses starting with "http", which includes https, are downloaded.
                    // Anything else is read as a local file path. Both are capped at 50 MiB.
                    text = url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        // Fără coadă nelimitată: un URL poate indica orice
                        // resursă, inclusiv HTML.
                        ? await EpgHttp.GetStringAsync(url, timeout.Token, 50L * 1024 * 1024).ConfigureAwait(false)
                        : await LimitedStream.ReadFileAsync(url, 50L * 1024 * 1024, timeout.Token).ConfigureAwait(false);
                }
                entries.AddRange(M3uPlaylist.Parse(text));
            }

            var signature = Signature(settings, entries);
            // The shortcut also requires saved channels, so an earlier empty list always leads to
            // a rebuild.
            if (signature == previous.Signature && previous.Channels.Count > 0)
            {
                // Lista e la fel. Nimic de împărțit; verificăm doar fluxurile
                // a căror verificare a expirat.
                result.CheckedAt = DateTimeOffset.UtcNow;
                await CheckStreamsAsync(StreamsToCheck(previous.Channels, settings), cancellationToken).ConfigureAwait(false);
                // The result still shares the previous channel list, which CheckStreamsAsync
                // updated in place, so this save keeps the new check results.
                IptvCatalog.Save(result);
                return;
            }

            var orgById = IptvOrgCatalog.Data.Channels.ToDictionary(
                c => c.Id, StringComparer.OrdinalIgnoreCase);
            // Ids are matched case-insensitively. An id that iptv-org does not know resolves to
            // null.
            var built = IptvCatalog.Build(entries, id => orgById.GetValueOrDefault(id));
            // Verificarea anterioară urmează canalul după adresă, nu după nume:
            // listele repetă un nume de mai multe ori, cu fluxuri diferite.
            var checkedBefore = previous.Channels.ToDictionary(
                c => c.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var channel in built)
            {
                // Check state carries over only when both the id and the exact URL match. A
                // channel whose address changed starts unchecked.
                if (checkedBefore.TryGetValue(channel.Id, out var old) && old.Url == channel.Url)
                {
                    channel.Alive = old.Alive;
                    channel.CheckedAt = old.CheckedAt;
                    channel.LastError = old.LastError;
                }
            }

            // Canalele receptorului: un post de internet care există deja
            // acolo se marchează ca duplicat.
            var native = LiveTvSources.GetTunerHostInfos(_liveTvManager, "headend")
                .SelectMany(t => ChannelRules.Apply(ChannelCatalog.Get(t.Id), settings))
                .Where(c => c.Visible || c.HdTwin != null).Select(c => c.Name);
            IptvCatalog.MarkDuplicates(built, native, IptvOrgCatalog.Match);
            // The rebuilt catalog gets fresh timestamps, the entry fingerprint and the
            // settings-only fingerprint.
            result = new IptvData
            {
                Channels = built,
                Fetched = DateTimeOffset.UtcNow,
                CheckedAt = DateTimeOffset.UtcNow,
                Signature = signature,
                SettingsSignature = Signature(settings, null)
            };
            // Saving before the checks makes the new list available while streams are checked. The
            // second save stores the check results and logos.
            IptvCatalog.Save(result);

            await CheckStreamsAsync(StreamsToCheck(built, settings), cancellationToken).ConfigureAwait(false);
            await FetchLogosAsync(built, settings, cancellationToken).ConfigureAwait(false);
            IptvCatalog.Save(result);
            _logger.LogInformation("Headend: canale internet: {0} posturi din {1} fluxuri, {2} active, {3} exista pe receptor",
                built.Count, entries.Count, built.Count(c => c.Alive == true), built.Count(c => c.DuplicateOf != null));
            // A successful refresh clears any earlier alert for the internet channels.
            HeadendAlerts.Clear("iptv");
            // Ghidul programelor stă aliniat la canalele știute; îl
            // reîmprospătăm după actualizare.
            EpgSync.Instance?.RequestGuideRefresh();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or OperationCanceledException or UnauthorizedAccessException)
        {
            // Before the rebuild, the saved result holds the previous channels; after it, it holds
            // the new ones with this error. A timeout or cancellation gets a fixed message instead
            // of the exception text.
            result.LastError = ex is OperationCanceledException ? L.T("Lista nu a răspuns la timp.", "The list did not respond in time.") : ex.Message;
            IptvCatalog.Save(result);
            _logger.LogWarning("Headend: canalele de internet nu au putut fi actualizate: {0}", result.LastError);
            HeadendAlerts.Raise("iptv",
                L.T("lista canalelor de internet nu s-a actualizat", "the internet channel list was not updated"),
                result.LastError + L.T(" Canalele rămân cele de la actualizarea anterioară.", " The channels from the previous update are kept."),
                false);
        }
        finally
        {
            // Runs on every exit path, so the flag is released and the progress text cleared even
            // after an exception that is not caught.
            Progress = null;
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>Canalele care merită verificate: cele neverificate sau cu verificarea expirată.</summary>
    internal static List<IptvChannel> StreamsToCheck(IEnumerable<IptvChannel> channels, PluginConfiguration settings)
    {
        var now = DateTimeOffset.UtcNow;
        return channels
            // Duplicatele stau ascunse din ghid: nu merită verificate.
            .Where(c => c.DuplicateOf == null || !settings.IptvHideDuplicates)
            .Where(c => c.CheckedAt is not { } at || now - at > (c.Alive == true ? TimeSpan.FromHours(24) : TimeSpan.FromHours(6)))
            .ToList();
    }

    private async Task CheckStreamsAsync(List<IptvChannel> channels, CancellationToken cancellationToken)
    {
        int done = 0;
        // A task is created for every channel at once, and the semaphore lets only six of them
        // check at a time.
        using var gate = new SemaphoreSlim(CheckParallelism);
        await Task.WhenAll(channels.Select(async channel =>
        {
            // Waiting happens before the try block, so a task cancelled while waiting does not
            // release the semaphore or count toward progress.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var error = await IptvStreams.CheckAsync(channel, cancellationToken).ConfigureAwait(false);
                channel.Alive = error == null;
                channel.LastError = error;
                channel.CheckedAt = DateTimeOffset.UtcNow;
            }
            finally
            {
                // Counts each finished check, successful or failing, for example "checking
                // streams: 3 of 40".
                Progress = L.T("verific fluxurile: ", "checking streams: ")
                    + Interlocked.Increment(ref done) + L.T(" din ", " of ") + channels.Count;
                gate.Release();
            }
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Pictogramele canalelor de internet.
    /// </summary>
    private async Task FetchLogosAsync(List<IptvChannel> channels, PluginConfiguration settings, CancellationToken cancellationToken)
    {
        var directory = IptvCatalog.LogoDirectory;
        // Without a logo directory, no logos are fetched.
        if (directory == null) return;
        var format = PiconFormat.From(settings);
        // Only channels that have a logo URL and no saved logo yet are downloaded, so logos
        // already present are kept.
        foreach (var channel in channels.Where(c => c.LogoUrl != null && IptvCatalog.LogoPath(c.Id) == null))
        {
            Progress = "logo " + channel.Name;
            try
            {
                var data = await PiconImporter.DownloadAsync(channel.LogoUrl, PiconFormat.MaxBytes(settings), cancellationToken, false).ConfigureAwait(false);
                // Stores the image as the channel id plus ".png", converted to the format chosen
                // in the settings.
                PiconImporter.Normalize(data, Path.Combine(directory, channel.Id + ".png"), format);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or ArgumentException or TaskCanceledException)
            {
                // A logo that fails is only logged at debug level, and the loop continues with the
                // next channel.
                _logger.LogDebug("Headend: logo pentru {0} indisponibil: {1}", channel.Name, ex.Message);
            }
        }
    }
}
