/*
 * Serves the plugin's administration endpoints under the Headend route. They read and write tuner
 * sources, probe an Enigma2 receiver, report feeds, disk and guide state, list channels with the
 * same stream decisions used at playback, and change a few global settings. Every action except
 * the genre list needs the RequiresElevation policy. The controller keeps no state of its own. It
 * reads and triggers shared singletons such as Plugin.Instance, EpgSync.Instance,
 * BoxWatchdog.Instance and ChannelScanner.Instance, any of which may be null. Code paths that
 * touch them tolerate that or throw a localized InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Headend.Adult;
using Headend.Channels;
using Headend.Enigma2;
using Headend.Epg;
using Headend.Epg.External;
using Headend.Iptv;
using Headend.LiveTv;
using Headend.Monitoring;
using Headend.Platform;
using Headend.Transcode;
using Headend.Users;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.MediaEncoding;
using MediaBrowser.Model.LiveTv;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace Headend.Api;

/// <summary>
/// Administrarea pluginului.
/// Rutele: <c>/Headend/...</c>.
/// </summary>
[ApiController]
[Route("Headend")]
public sealed class SetupController : ControllerBase
{
    private readonly ILiveTvManager _liveTvManager;
    private readonly IServerConfigurationManager _config;
    private readonly IUserManager _userManager;
    /// <summary>
    /// Used only by ServerEncoderPath to find the server's ffmpeg when the plugin has no build of
    /// its own.
    /// </summary>
    private readonly IMediaEncoder _mediaEncoder;
    /// <summary>
    /// Persists tuner sources in PostTuner; every other action reads sources through the Tuners
    /// property instead.
    /// </summary>
    private readonly ITunerHostManager _tunerHosts;

    /// <summary>
    /// All five services come from dependency injection and are only stored, so constructing the
    /// controller does no work.
    /// </summary>
    public SetupController(
        ILiveTvManager liveTvManager,
        ITunerHostManager tunerHosts,
        IServerConfigurationManager config,
        IUserManager userManager,
        IMediaEncoder mediaEncoder)
    {
        _liveTvManager = liveTvManager;
        _tunerHosts = tunerHosts;
        _config = config;
        _userManager = userManager;
        _mediaEncoder = mediaEncoder;
    }

    /// <summary>
    /// Sursele Headend configurate în Jellyfin.
    /// </summary>
    private IReadOnlyList<TunerHostInfo> Tuners => Platform.LiveTvSources.GetTunerHostInfos(_liveTvManager, "headend");

    /// <summary>
    /// Citește o sursă Headend pentru afișarea în formular cu toate opțiunile tehnice.
    /// </summary>
    /// <param name="id">Identificatorul sursei; lipsă = valori implicite pentru una nouă.</param>
    /// <returns>Sursa cu opțiunile sale actuale.</returns>
    [HttpGet("Tuner")]
    [Authorize(Policy = "RequiresElevation")]
    public HeadendTunerEdit GetTuner([FromQuery] string? id)
    {
        // Fără id: o sursă nouă, cu valorile implicite.
        TunerHostInfo info = string.IsNullOrEmpty(id)
            ? HeadendTunerHost.CreateDefaultConfiguration()
            : Tuners.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))
              ?? throw new FileNotFoundException(Localization.L.T("Sursa nu mai există.", "The source no longer exists."));

        // Options are read from the same TunerHostInfo that is returned, so a new source shows
        // whatever BoxConnection.ReadOptions yields for the default configuration. An unknown id
        // throws FileNotFoundException, matching the id case-insensitively, rather than falling
        // back to a new source.
        return HeadendTunerEdit.From(info, BoxConnection.ReadOptions(info));
    }

    /// <summary>
    /// Creează sau actualizează o sursă Headend.
    /// </summary>
    /// <param name="request">Opțiunile sursei.</param>
    /// <returns>Sursa salvată.</returns>
    [HttpPost("Tuner")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<HeadendTunerEdit> PostTuner([FromBody] HeadendTunerEdit request)
    {
        // ProviderOptions arrives as a JSON string inside the body and is parsed
        // case-insensitively, so camelCase keys from the form still bind. A literal "null" gives a
        // default BoxOptions, while malformed JSON throws JsonException out of the action.
        BoxOptions options = string.IsNullOrWhiteSpace(request.ProviderOptions)
            ? new BoxOptions()
            : JsonSerializer.Deserialize<BoxOptions>(request.ProviderOptions!, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new BoxOptions();

        // Unlike GetTuner, an id that matches no source is not an error here: existing stays null
        // and a new source is created from the defaults.
        TunerHostInfo? existing = string.IsNullOrEmpty(request.Id)
            ? null
            : Tuners.FirstOrDefault(t => string.Equals(t.Id, request.Id, StringComparison.OrdinalIgnoreCase));

        // When the source exists, its TunerHostInfo object is changed in place before being handed
        // to SaveTunerHost.
        TunerHostInfo info = existing ?? HeadendTunerHost.CreateDefaultConfiguration();
        info.Type = "headend";
        info.FriendlyName = string.IsNullOrWhiteSpace(request.FriendlyName) ? "Headend" : request.FriendlyName!.Trim();
        info.Url = (request.Url ?? string.Empty).Trim();
        // The count is bounded to 0..64, so a request of 100 is stored as 64 and -3 as 0.
        info.TunerCount = Math.Clamp(request.TunerCount, 0, 64);
        info.AllowHWTranscoding = request.AllowHWTranscoding;

        // Parolă neschimbată: reia cea salvată, nu goală.
        BoxOptions effective = options;
        // The stored secret is substituted only when the field is empty, the form did not ask to
        // clear it (PasswordClear), and an existing source is being edited. A copy is changed so
        // that options itself keeps the empty password.
        if (string.IsNullOrEmpty(options.Password) && !options.PasswordClear && existing is not null)
        {
            effective = (BoxOptions)options.Clone();
            effective.Password = Plugin.Secret(BoxSecrets.Key(existing.Id));
        }

        // The effective options, with the recovered password, are exposed through
        // BoxConnection.Editing only while SaveTunerHost runs. The finally block resets the value
        // even if the save throws.
        BoxConnection.Editing.Value = effective;
        try
        {
            // The returned info replaces the local one, and its Id is the one used to store the
            // options below. For a new source, that Id therefore comes from the save.
            info = await _tunerHosts.SaveTunerHost(info, false).ConfigureAwait(false);
        }
        finally
        {
            BoxConnection.Editing.Value = null;
        }

        // The submitted options are stored, not the copy with the recovered password.
        BoxConnection.SaveOptions(info.Id, options);

        // Every registered Headend tuner host drops its cached channel list, so later listings use
        // the new settings.
        foreach (HeadendTunerBase host in HttpContext.RequestServices.GetServices<ITunerHost>().OfType<HeadendTunerBase>())
        {
            host.InvalidateChannels();
        }

        // Both calls are skipped when EPG sync is not running. Otherwise a sync is scheduled two
        // seconds later and a guide refresh is requested.
        EpgSync.Instance?.Schedule(TimeSpan.FromSeconds(2));
        EpgSync.Instance?.RequestGuideRefresh();

        // The response is built from the submitted options, so a blank password stays blank in the
        // reply.
        return HeadendTunerEdit.From(info, options);
    }

    /// <summary>
    /// Încearcă conexiunea cu un box Enigma2 (OpenWebif), fără să salveze nimic.
    /// Folosește parola scrisă în formular sau, dacă lipsește, cea deja salvată
    /// pentru <c>tunerId</c>.
    /// </summary>
    /// <param name="request">Datele conexiunii.</param>
    /// <returns>Rezultatul probei.</returns>
    [HttpPost("Probe")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<object> PostProbeBox([FromBody] ProbeBox request)
    {
        // A missing body becomes an empty probe. Any failure from it is reported inside the result
        // rather than as an HTTP error.
        request ??= new ProbeBox();
        var result = new ProbeResult();
        try
        {
            // A port of zero or below becomes 80. A blank password falls back to the secret stored
            // for TunerId, and only when TunerId is given.
            var client = new OpenWebifClient(request.Url, new BoxOptions
            {
                WebPort = request.WebPort <= 0 ? 80 : request.WebPort,
                Username = request.Username ?? string.Empty,
                Password = string.IsNullOrEmpty(request.Password) && !string.IsNullOrEmpty(request.TunerId)
                    ? Plugin.Secret(BoxSecrets.Key(request.TunerId!))
                    : request.Password ?? string.Empty,
                UseHttps = request.UseHttps,
            })
            {
                // Each HTTP request to the box may take 10 seconds, while the token below caps the
                // whole probe at 30 seconds across all three calls.
                RequestTimeout = TimeSpan.FromSeconds(10),
            };
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Calls run in order: box info, TV bouquets, then radio bouquets, all under the same
            // 30-second token.
            BoxInfo info = await client.GetInfoAsync(cts.Token).ConfigureAwait(false);
            IReadOnlyList<Bouquet> tv = await client.GetBouquetsAsync(false, cts.Token).ConfigureAwait(false);

            // Pachetele radio pot lipsi (boxuri vechi): nu e o eroare.
            IReadOnlyList<Bouquet> radio;
            try
            {
                // Only IOException is forgiven for the radio list. A timeout or any other listed
                // exception still reaches the outer catch and fails the whole probe.
                radio = await client.GetBouquetsAsync(true, cts.Token).ConfigureAwait(false);
            }
            catch (IOException)
            {
                radio = Array.Empty<Bouquet>();
            }

            result.Success = true;
            result.Model = info.Model;
            result.Image = info.Image;
            result.Webif = info.Webif;
            // Tuners are counted per type. For example, two tuners of type S with one busy plus
            // one of type C give two groups: S with Count 2 and Busy 1, and C with Count 1 and
            // Busy 0.
            result.Tuners = info.Tuners
                .GroupBy(t => t.Type)
                .Select(g => new TunerGroup
                {
                    Type = g.Key,
                    Count = g.Count(),
                    Busy = g.Count(t => t.IsBusy),
                })
                .ToList();
            // TV bouquets come first, followed by radio bouquets marked IsRadio. The page gets one
            // list in that order.
            result.Bouquets = tv.Select(b => new BouquetItem { Reference = b.Reference, Name = b.Name })
                .Concat(radio.Select(b => new BouquetItem { Reference = b.Reference, Name = b.Name, IsRadio = true }))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or ArgumentException or InvalidDataException or JsonException or OperationCanceledException)
        {
            // Only the listed exception types turn into a failed result; any other exception
            // propagates out of the action. Cancellation, including hitting the 30-second limit,
            // is given a localized message instead of the exception text.
            result.Success = false;
            result.Error = ex is OperationCanceledException
                ? Localization.L.T("Receptorul nu a răspuns la timp.", "The receiver did not respond in time.")
                : ex.Message;
        }

        // The action returns normally on both success and failure, so callers must check Success.
        return result;
    }

    /// <summary>
    /// Starea curentă: feed-uri active și dimensiuni pe disc.
    /// </summary>
    [HttpGet("Status")]
    [Authorize(Policy = "RequiresElevation")]
    public object GetStatus([FromQuery] GetStatus? request)
    {
        request ??= new GetStatus();
        // Without a plugin instance both paths are empty. The picon count then comes from loading
        // an empty path, and free space resolves to 0.
        string picons = Plugin.Instance?.PiconsDirectory ?? string.Empty;
        string epg = Plugin.Instance?.EpgDirectory ?? string.Empty;

        // ServerGuideDays falls back to 7 when the server's livetv configuration leaves it unset.
        // CustomPiconCount counts only PNG files in the custom subfolder of the picon directory.
        var result = new StatusResult
        {
            Version = typeof(Plugin).Assembly.GetName().Version?.ToString() ?? string.Empty,
            OpenSessions = StreamBroker.Instance.ActiveSessions,
            PiconsDirectory = picons,
            PiconCount = PiconResolver.Load(picons).Count,
            EpgDirectory = epg,
            EpgFreeBytes = FreeBytes(epg),
            BoxWatchdog = BoxWatchdog.Instance?.Status,
            EpgNextSync = EpgSync.Instance?.NextRun,
            EpgLastError = EpgSync.Instance?.LastError,
            ServerGuideDays = _config.GetConfiguration<LiveTvOptions>("livetv").GuideDays ?? 7,
            AdultPinSet = AdultGuard.PinSet,
            UpscaleSessions = Upscaler.ActiveSessions,
            ChannelScan = ChannelScanner.Instance?.Status,
            CustomPiconCount = CountFiles(Path.Combine(picons, "custom")),
        };

        // Fără build propriu: calea reală din spatele encoderului configurat pe server.
        result.ServerFfmpegPath = FfmpegTools.HeadendBuild ?? (ServerEncoderPath() is { } wrapper ? FfmpegTools.ResolveWrapper(wrapper) : null);
        // A probe path is derived only once an ffmpeg path is known. Otherwise both stay null.
        result.ServerFfprobePath = result.ServerFfmpegPath is null ? null : FfmpegTools.DefaultProbePath(result.ServerFfmpegPath);

        // The time is read once so that every feed's durations use the same reference instant.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Feeds are listed busiest first. A feed started 90 seconds ago has OpenSeconds 90, and
        // WarmSeconds is null unless WarmSince is set.
        result.Feeds = LiveFeeds.All
            .OrderByDescending(f => f.Viewers)
            .Select(f => new FeedStatus
            {
                Name = f.ChannelName,
                Viewers = f.Viewers,
                WarmSeconds = f.WarmSince is { } w ? (int)(now - w).TotalSeconds : null,
                OpenSeconds = (int)(now - f.Started).TotalSeconds,
                Bytes = f.TotalBytes,
            })
            .ToList();

        // Numărul sesiunilor deschise nu poate fi mai mic decât lista feed-urilor.
        result.OpenSessions = Math.Max(result.OpenSessions, result.Feeds.Count);

        // Ghidul fiecărui tuner: grila păstrată pe disc, câți tunere ocupă
        // feed-urile, și intervalul acoperit de programe.
        foreach (TunerHostInfo tuner in Tuners)
        {
            // A source without an id is looked up under the empty string, both in the guide store
            // and among the feeds.
            string id = tuner.Id ?? string.Empty;
            TunerGuide? guide = EpgStore.Get(id);
            // Only feeds of this source that are not disposed are passed in. Each carries its mux,
            // whether it has no viewers, and its warm time. TunerPlan.TunersInUse computes the
            // count from these entries.
            int inUse = TunerPlan.TunersInUse(LiveFeeds.All
                .Where(f => !f.Disposed && string.Equals(f.TunerId, id, StringComparison.OrdinalIgnoreCase))
                .Select(f => new TunerPlan.OpenChannel<LiveFeed>(f.Mux, f.Viewers == 0, f.WarmSince, f)));
            // The top-level figure is the sum of the per-source counts.
            result.TunersInUse += inUse;

            // Programs of all channels are flattened into one list, only so the earliest start and
            // latest end can be found below.
            IReadOnlyList<StoredProgram>? programs = guide is null
                ? null
                : guide.Channels.Values.SelectMany(p => p).ToList();

            // EpgFirst is the smallest Start and EpgLast the largest End, both in Unix seconds.
            // Programs (1000–1500) and (2000–3600) give 1000 and 3600, and an empty guide gives
            // null for both.
            result.Tuners.Add(new TunerStatus
            {
                Id = id,
                Name = string.IsNullOrEmpty(tuner.FriendlyName) ? "Headend" : tuner.FriendlyName,
                TunerCount = tuner.TunerCount,
                TunersInUse = inUse,
                EpgLastSync = guide?.LastSync,
                EpgLastChange = guide?.LastChange,
                EpgChannels = guide?.Channels.Count ?? 0,
                EpgPrograms = guide?.ProgramCount ?? 0,
                EpgBytes = EpgStore.SizeOnDisk(id),
                EpgFirst = programs is { Count: > 0 } ? DateTimeOffset.FromUnixTimeSeconds(programs.Min(p => p.Start)) : null,
                EpgLast = programs is { Count: > 0 } ? DateTimeOffset.FromUnixTimeSeconds(programs.Max(p => p.End)) : null,
            });
        }

        return result;
    }

    /// <summary>
    /// Toate genurile cunoscute de motor, pentru pagina cu genuri.
    /// </summary>
    [HttpGet("Genres")]
    [Authorize]
    public object GetGenres([FromQuery] GetGenres? request)
    {
        request ??= new GetGenres();
        // This action uses plain Authorize, so any signed-in user can read the genre list, not
        // only administrators.
        return ChannelGenres.All;
    }

    /// <summary>
    /// Canalele disponibile pe fiecare tuner, cu deciziile de stream pentru fiecare.
    /// Cu <c>Reload</c>, sau când catalogul e gol, le citește din nou de pe receptor.
    /// </summary>
    [HttpGet("Channels")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<object> GetChannels([FromQuery] GetChannels? request)
    {
        request ??= new GetChannels();
        // Without a plugin instance, a default configuration is used, so rules, genres and
        // upscaling fall back to default settings.
        PluginConfiguration config = Plugin.Instance?.Configuration ?? new PluginConfiguration();
        PiconResolver picons = PiconResolver.Load(Plugin.Instance?.PiconsDirectory);

        var result = new List<TunerChannels>();
        foreach (TunerHostInfo tuner in Tuners)
        {
            string id = tuner.Id ?? string.Empty;
            var entry = new TunerChannels
            {
                TunerId = id,
                TunerName = string.IsNullOrEmpty(tuner.FriendlyName) ? "Headend" : tuner.FriendlyName,
            };

            // The cached catalog is used unless the caller asks to reload or the cache is empty.
            // In those cases the receiver is queried again.
            IReadOnlyList<BoxChannel> channels = ChannelCatalog.Get(id);
            if (request.Reload || channels.Count == 0)
            {
                try
                {
                    // Each source gets its own 60-second limit. A slow receiver delays the
                    // response but does not stop the other sources from being listed.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    channels = await ChannelCatalog.RefreshAsync(tuner, cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or JsonException or ArgumentException)
                {
                    // Receptorul nu răspunde sau întoarce date invalide: rândul arată eroarea.
                    entry.Error = ex is OperationCanceledException
                        ? Localization.L.T("Receptorul nu a răspuns la timp.", "The receiver did not respond in time.")
                        : ex.Message;
                }
            }

            TunerGuide? guide = EpgStore.Get(id);
            // A new genre resolver is made for each source from the same configuration.
            var genres = new ChannelGenreResolver(config);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The rules return hidden channels too, with HiddenReason set, so the page can show
            // why a channel is not published.
            foreach (ResolvedChannel channel in ChannelRules.Apply(channels, config))
            {
                // Genul automat e cel fără alegerea manuală.
                GenreMatch match = genres.For(channel);
                // The override is cleared only long enough to ask for the automatic genre, then
                // put back on the same object. If a manual "news" overrides an automatic "sports",
                // the row shows Genre news and AutoGenre sports.
                string? manual = channel.GenreOverride;
                channel.GenreOverride = null;
                GenreMatch automatic = genres.For(channel);
                channel.GenreOverride = manual;

                // Simbol si transcodare: aceleasi decizii ca in stream.
                ServiceReference.TryParse(channel.Source.ServiceReference, out ServiceReference? reference);
                // A picon is searched only when the service reference parses. Without a reference,
                // the row shows no logo and no upscale plan.
                string? picon = reference is null ? null : picons.Find(reference, channel.Name, channel.PiconOverride);
                // Peek returns only an already cached profile. A channel never analysed has no
                // Resolution and no image-subtitle list.
                StreamProfile? profile = StreamProfileCache.Peek(channel.Source.Id);
                UpscalePlan? plan = reference is null ? null : Upscaler.Decide(config, channel, reference, profile);
                // Resolution reads like 720x576i for an interlaced 720x576 profile, and
                // UpscaleTarget like 1920x1080p50 when the plan doubles the frame rate.
                // PiconSource is manual only when the found file equals the override resolved in
                // the picon directory. ExternalPrograms counts external programs from now onward,
                // and radio channels always get 0.
                entry.Channels.Add(new ChannelRow
                {
                    Id = channel.Source.Id,
                    Position = channel.Source.Position,
                    BoxName = channel.Source.BoxName,
                    Name = channel.Name,
                    Visible = channel.Visible,
                    HiddenReason = channel.HiddenReason,
                    IsAdult = channel.IsAdult,
                    AdultDetected = channel.AdultDetected,
                    Bouquet = channel.Source.Bouquet,
                    IsRadio = channel.Source.IsRadio,
                    IsHd = channel.Source.IsHd,
                    Genre = match.Genre.Id,
                    AutoGenre = automatic.Genre.Id,
                    AutoGenreSource = automatic.Source,
                    HdTwin = channel.HdTwin,
                    Resolution = profile is null ? null : $"{profile.Width}x{profile.Height}{(profile.IsInterlaced ? "i" : "p")}",
                    UpscaleTarget = plan is { Upscaled: true } ? $"{plan.Width}x{plan.Height}{(plan.DoubleFrameRate ? "p50" : "p")}" : null,
                    BurnedSubtitle = plan?.Subtitle?.Language,
                    ImageSubtitles = profile?.Subtitles is { } subtitles
                        ? string.Join(", ", subtitles.Where(t => t.IsImage).Select(t => t.Language))
                        : null,
                    HasLogo = picon is not null,
                    Picon = picon is null || picons.Directory is null ? null : Path.GetRelativePath(picons.Directory, picon),
                    PiconSource = picon is null ? null
                        : channel.PiconOverride is not null && picon == picons.ResolveInDirectory(channel.PiconOverride) ? "manual" : "auto",
                    EpgPrograms = guide?.Channels.TryGetValue(channel.Source.Id, out List<StoredProgram>? programs) == true ? programs.Count : 0,
                    ExternalPrograms = channel.Source.IsRadio ? 0 : ExternalEpgSync.ProgramsFor(config, channel.Source.Id, channel.Name, now, long.MaxValue).Sum(s => s.Programs.Count),
                });
            }

            // A source's row is added even when the refresh failed, with Error set and whatever
            // channels were available.
            result.Add(entry);
        }

        // Sursa Internet (IPTV) e separată: apare ca rând propriu.
        if (config.IptvEnabled && IptvCatalog.Data.Channels.Count > 0)
        {
            // The Internet source is listed only when IPTV is enabled and its catalog holds at
            // least one channel.
            result.Add(InternetChannels(config, picons));
        }

        return result;
    }

    /// <summary>
    /// Sursa Internet (M3U), cu aceleași decizii de stream ca la receptor (duplicat, upscale, logo).
    /// </summary>
    private TunerChannels InternetChannels(PluginConfiguration config, PiconResolver picons)
    {
        // Only the first headend-iptv source is used. When none exists, the row is still built,
        // with an empty TunerId and an explanatory error.
        TunerHostInfo? tuner = Platform.LiveTvSources.GetTunerHostInfos(_liveTvManager, "headend-iptv").FirstOrDefault();
        var entry = new TunerChannels
        {
            TunerId = tuner?.Id ?? string.Empty,
            TunerName = "Internet (IPTV)",
            IsInternet = true,
        };

        if (tuner is null)
        {
            entry.Error = Localization.L.T(
                "Sursa „Headend Internet” nu e adăugată în Jellyfin: canalele de mai jos nu apar încă în Live TV.",
                "The \"Headend Internet\" source is not added in Jellyfin: the channels below do not appear in Live TV yet.");
        }

        // Catalog entries are indexed by id case-insensitively. ToDictionary throws if two entries
        // share an id under that comparison.
        var byId = IptvCatalog.Data.Channels.ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);
        var genres = new ChannelGenreResolver(config);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        foreach (ResolvedChannel channel in IptvCatalog.Resolve(config))
        {
            // Lookup by indexer requires each resolved channel's id to be present in the catalog.
            var source = byId[channel.Source.Id];
            GenreMatch match = genres.For(channel);
            // „Auto” e fără alegerea manuală.
            string? manual = channel.GenreOverride;
            channel.GenreOverride = null;
            // As for the receiver channels, the manual genre is removed only to compute the
            // automatic one, then restored.
            GenreMatch automatic = genres.For(channel);
            channel.GenreOverride = manual;

            string? logo = IptvTunerHost.LogoFor(picons, channel);
            StreamProfile? profile = StreamProfileCache.Peek(channel.Source.Id);
            // No service reference exists for an Internet stream, so the upscale decision gets
            // null and relies on the profile and configuration.
            UpscalePlan? plan = Upscaler.Decide(config, channel, null, profile);

            // Without a cached profile, Resolution falls back to the height from the catalog, so a
            // height of 720 gives 720p and a height of 0 gives null. The stream fields come from
            // the catalog entry rather than the resolved channel.
            entry.Channels.Add(new ChannelRow
            {
                Id = channel.Source.Id,
                Position = channel.Source.Position,
                BoxName = channel.Source.BoxName,
                Name = channel.Name,
                Visible = channel.Visible,
                HiddenReason = channel.HiddenReason,
                IsAdult = channel.IsAdult,
                AdultDetected = channel.AdultDetected,
                Bouquet = channel.Source.Bouquet,
                IsHd = channel.Source.IsHd,
                Resolution = profile is not null ? $"{profile.Width}x{profile.Height}{(profile.IsInterlaced ? "i" : "p")}" :
                             source.Height > 0 ? $"{source.Height}p" : null,
                UpscaleTarget = plan is { Upscaled: true } ? $"{plan.Width}x{plan.Height}{(plan.DoubleFrameRate ? "p50" : "p")}" : null,
                BurnedSubtitle = plan?.Subtitle?.Language,
                HasLogo = logo is not null,
                Picon = logo is null || picons.Directory is null ? null : Path.GetRelativePath(picons.Directory, logo),
                PiconSource = logo is null ? null
                    : channel.PiconOverride is not null && logo == picons.ResolveInDirectory(channel.PiconOverride) ? "manual" : "auto",
                ExternalPrograms = ExternalEpgSync.ProgramsFor(config, channel.Source.Id, channel.Name, now, long.MaxValue).Sum(s => s.Programs.Count),
                Genre = match.Genre.Id,
                AutoGenre = automatic.Genre.Id,
                AutoGenreSource = automatic.Source,
                StreamUrl = source.Url,
                StreamAlive = source.Alive,
                StreamError = source.LastError,
                StreamDuplicateOf = source.DuplicateOf,
            });
        }

        return entry;
    }

    /// <summary>
    /// Cere reîmprospătarea ghidului și pornește în fundal sincronizarea iconițelor.
    /// </summary>
    [HttpPost("Channels/Refresh")]
    [Authorize(Policy = "RequiresElevation")]
    public object PostRefreshChannels([FromBody] RefreshChannels? request)
    {
        request ??= new RefreshChannels();
        // Both steps are skipped quietly when their services are not running, and the result still
        // reports success.
        EpgSync.Instance?.RequestGuideRefresh();
        if (ChannelImageSync.Instance is not null)
        {
            // Image sync runs in the background and is not awaited, so the response returns before
            // it finishes and its errors do not reach this request.
            _ = Task.Run(ChannelImageSync.Instance.SyncAsync);
        }

        return new OperationResult();
    }

    /// <summary>
    /// Aplică subtitrările configurate tuturor utilizatorilor Jellyfin existenți.
    /// </summary>
    [HttpPost("Preferences/Apply")]
    [Authorize(Policy = "RequiresElevation")]
    public object PostApplyPreferences([FromBody] ApplyPreferences? request)
    {
        request ??= new ApplyPreferences();
        PluginConfiguration config = Plugin.Instance?.Configuration ?? new PluginConfiguration();

        // The mode is checked before any user is touched, so an unknown mode changes nobody.
        if (!PlaybackPreferences.TryParseMode(config.SubtitleMode, out _))
        {
            return new OperationResult
            {
                Success = false,
                Error = Localization.L.T("Mod de subtitrare necunoscut: ", "Unknown subtitle mode: ") + config.SubtitleMode,
            };
        }

        int count = 0;
        foreach (var user in _userManager.Users)
        {
            // Preferences are applied to each user in turn. The returned count is the number of
            // users processed.
            PlaybackPreferences.Apply(_userManager, user, config);
            count++;
        }

        return new OperationResult { Count = count };
    }

    /// <summary>
    /// Sincronizează ghidul EPG imediat.
    /// </summary>
    [HttpPost("Epg/Sync")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<object> PostSyncEpg([FromBody] SyncEpg? request)
    {
        request ??= new SyncEpg();
        EpgSync? sync = EpgSync.Instance;
        if (sync is null)
        {
            return new SyncEpgResult { Error = Localization.L.T("Sincronizarea nu este pornită.", "Synchronization is not running.") };
        }

        // The sync is awaited inside the request and cannot be cancelled by the client, so a slow
        // guide keeps the request open until it completes.
        int changed = await sync.SyncAllAsync(false, CancellationToken.None).ConfigureAwait(false);
        // The guide refresh happens only when the caller asks for it, after the sync has finished.
        if (request.RefreshGuide)
        {
            sync.RequestGuideRefresh();
        }

        // Error is the sync's last error, so it can be set even when some sources changed.
        return new SyncEpgResult { ChangedTuners = changed, Error = sync.LastError };
    }

    /// <summary>
    /// Amprentele cheilor SSH salvate pentru boxuri.
    /// </summary>
    [HttpGet("Box/HostKey")]
    [Authorize(Policy = "RequiresElevation")]
    public BoxHostKeyResult GetBoxHostKey()
    {
        return new BoxHostKeyResult { Fingerprints = SshHostKeys.Fingerprints() };
    }

    /// <summary>
    /// Șterge amprentele SSH salvate; următoarea conexiune acceptă cheia curentă.
    /// </summary>
    [HttpPost("Box/HostKey/Reset")]
    [Authorize(Policy = "RequiresElevation")]
    public BoxHostKeyResult ResetBoxHostKey()
    {
        // After the reset, the list is read again, so the reply shows what remains stored.
        SshHostKeys.Reset();
        return new BoxHostKeyResult { Fingerprints = SshHostKeys.Fingerprints() };
    }

    /// <summary>
    /// Restartează enigma2 pe boxul principal, sau reboot — la cererea operatorului din pagină.
    /// </summary>
    [HttpPost("Box/Restart")]
    [Authorize(Policy = "RequiresElevation")]
    public async Task<object> PostRestartBox([FromBody] RestartBox? request)
    {
        request ??= new RestartBox();
        // Restarting needs the watchdog and at least one source known to EPG sync. The first of
        // those sources is the one restarted, and a localized InvalidOperationException is thrown
        // otherwise.
        BoxWatchdog watchdog = BoxWatchdog.Instance ?? throw new InvalidOperationException(Localization.L.T("Paznicul nu este pornit.", "The watchdog is not running."));
        TunerHostInfo tuner = EpgSync.Instance?.Tuners.FirstOrDefault()
            ?? throw new InvalidOperationException(Localization.L.T("Nu există nicio sursă Headend.", "There is no Headend source."));

        // The Reboot flag is passed through, with a localized label naming the page as the origin
        // of the request.
        string output = await watchdog.RestartAsync(tuner, request.Reboot, Localization.L.T("din pagină", "from the page"), CancellationToken.None).ConfigureAwait(false);
        return new RestartBoxResult { Output = output, Status = watchdog.Status };
    }

    /// <summary>
    /// Citește setările globale Live TV relevante.
    /// </summary>
    /// <returns>Setările.</returns>
    [HttpGet("LiveTvOptions")]
    [Authorize(Policy = "RequiresElevation")]
    public object GetLiveTvOptions([FromQuery] GetLiveTvOptions? request)
    {
        return LiveTvSettings.Read(_config);
    }

    /// <summary>
    /// Scrie setările globale Live TV.
    /// </summary>
    /// <param name="request">Setările.</param>
    /// <returns>Rezultatul operațiunii.</returns>
    [HttpPost("LiveTvOptions")]
    [Authorize(Policy = "RequiresElevation")]
    public object PostSaveLiveTvOptions([FromBody] SaveLiveTvOptions? request)
    {
        // A missing body writes a default SaveLiveTvOptions.
        LiveTvSettings.Write(_config, request ?? new SaveLiveTvOptions());
        return new OperationResult();
    }

    /// <summary>
    /// Informații despre o cale de pe disc. Interfața nu poate citi fișierele
    /// serverului, deci întreabă pluginul; nu returnează conținutul, doar ce e.
    /// Căile relative sunt ignorate — sunt relative la directorul curent al
    /// procesului, care nu înseamnă nimic pentru operator.
    /// </summary>
    [HttpGet("PathInfo")]
    [Authorize(Policy = "RequiresElevation")]
    public object GetPathInfo([FromQuery] GetPathInfo? request)
    {
        request ??= new GetPathInfo();
        string path = request.Path?.Trim() ?? string.Empty;
        // Empty or relative paths get an empty result without touching the disk.
        if (path.Length == 0 || !Path.IsPathRooted(path))
        {
            return new PathInfoResult();
        }

        // Both flags are false for a path that does not exist.
        return new PathInfoResult { IsFile = System.IO.File.Exists(path), IsDirectory = Directory.Exists(path) };
    }

    /// <summary>
    /// PIN-ul de blocare adult. Gol scoate protecția — e destul că puterea de a
    /// merge la această adresă o are cineva care poate schimba setările pluginului.
    /// </summary>
    /// <param name="request">PIN-ul nou, sau gol ca să-l scoată.</param>
    [HttpPost("Adult/Pin")]
    [Authorize(Policy = "RequiresElevation")]
    public object PostSetAdultPin([FromBody] SetAdultPin? request)
    {
        request ??= new SetAdultPin();
        Plugin? plugin = Plugin.Instance;
        // Without a plugin instance, nothing is changed and the error is returned instead.
        if (plugin is null)
        {
            return new SetPinResult { Error = Localization.L.T("Plugin-ul nu este inițializat.", "The plugin is not initialized.") };
        }

        string pin = request.Pin?.Trim() ?? string.Empty;
        PluginConfiguration config = plugin.Configuration;
        // An empty or whitespace-only PIN clears both hash and salt, removing the protection.
        if (pin.Length == 0)
        {
            config.AdultPinHash = string.Empty;
            config.AdultPinSalt = string.Empty;
        }
        else
        {
            // The format is checked by PinHasher.IsValidFormat before hashing. A rejected PIN
            // leaves the stored hash and salt unchanged.
            if (!PinHasher.IsValidFormat(pin))
            {
                return new SetPinResult { Error = Localization.L.T($"PIN-ul trebuie să aibă între {6} și {12} cifre.", $"The PIN must have between {6} and {12} digits.") };
            }

            (config.AdultPinHash, config.AdultPinSalt) = PinHasher.Hash(pin);
        }

        // The changed configuration is saved only after a valid PIN or a clear request.
        plugin.UpdateConfiguration(config);
        return new SetPinResult { Success = true };
    }

    /// <summary>
    /// An empty encoder path becomes null, so the status action then reports no ffmpeg path at all.
    /// </summary>
    private string? ServerEncoderPath()
    {
        string encoder = _mediaEncoder.EncoderPath;
        return string.IsNullOrEmpty(encoder) ? null : encoder;
    }

    /// <summary>
    /// Counts PNG files only, without recursing, and returns 0 when the folder is missing.
    /// </summary>
    private static int CountFiles(string directory)
    {
        return Directory.Exists(directory) ? Directory.EnumerateFiles(directory, "*.png").Count() : 0;
    }

    /// <summary>
    /// Walks up from the given path to the nearest existing folder and reports that drive's free
    /// space. For example, if /a/b/c is missing but /a exists, /a is measured. An empty path, a
    /// walk that finds no existing folder, or an IO, argument or access error all give 0.
    /// </summary>
    private static long FreeBytes(string directory)
    {
        try
        {
            string path = directory;
            while (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
            {
                path = Path.GetDirectoryName(path) ?? string.Empty;
            }

            return path.Length == 0 ? 0 : new DriveInfo(path).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
