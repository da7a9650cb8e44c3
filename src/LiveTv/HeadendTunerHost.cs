/*
 * Exposes an Enigma2/Vu+ receiver as a Live TV tuner: it builds the channel list from the
 * receiver's catalog, opens live streams, optionally converts them through ffmpeg, and serves
 * guide data. The constructor records itself as the current instance. That instance is what the
 * static helpers (CurrentTools, UpscaleChannelAsync) use, so they fall back to null or
 * pass-through before any tuner is built. Opening a stream goes through OpenChannelAsync, then the
 * timing wrapper, then PrepareChannel (license, PIN and timeout checks), then
 * UpscaleIfNeededAsync. UpscaleIfNeededAsync reads settings, probes the stream and may hand it to
 * the upscaler. Guide requests load the stored EPG, merge it with external sources and map each
 * entry to a ProgramInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Headend;
using Headend.Adult;
using Headend.Channels;
using Headend.Enigma2;
using Headend.Epg;
using Headend.Epg.External;
using Headend.Monitoring;
using Headend.Transcode;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.MediaEncoding;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.LiveTv;
using Microsoft.Extensions.Logging;
using MediaProtocol = MediaBrowser.Model.MediaInfo.MediaProtocol;
using MediaSourceInfo = MediaBrowser.Model.Dto.MediaSourceInfo;

namespace Headend.LiveTv
{
    /// <summary>Tunerul "Headend": un receptor Enigma2/Vu+ adăugat ca sursă Live TV.</summary>
    public partial class HeadendTunerHost : HeadendTunerBase, IConfigurableTunerHost
    {
        public const string TunerType = "headend";
        /// <summary>
        /// Process-wide flag set to 1 on first construction, so the live directory is wiped at most
        /// once per process even if the host builds several tuner instances.
        /// </summary>
        private static int _liveDirectoryCleaned;
        private readonly IServerApplicationHost _appHost;
        private readonly IMediaSourceManager _mediaSources;
        private readonly Lazy<string> _serverEncoderPath;
        private FfmpegTools _tools;
        /// <summary>
        /// Last constructed instance; static helpers reach settings, tools and logging through it
        /// and do nothing useful while it is null.
        /// </summary>
        private static HeadendTunerHost _current;

        public HeadendTunerHost(
            IServerConfigurationManager config,
            IServerApplicationHost appHost,
            IMediaSourceManager mediaSources,
            IMediaEncoder mediaEncoder,
            ILogger<HeadendTunerHost> logger)
            : base(config, logger)
        {
            _appHost = appHost;
            _mediaSources = mediaSources;
            // A later instance replaces an earlier one here, so static callers always use the
            // newest.
            _current = this;
            var broker = StreamBroker.Instance;
            // The shared broker keeps the first logger it receives; later instances do not
            // overwrite it.
            if (broker.Logger == null)
            {
                broker.Logger = Logger;
            }
            // The lambda reads Settings on each call, so changing the buffer limit takes effect
            // without a restart; negative minutes are clamped to zero.
            LiveFeeds.BufferLimit = () => TimeSpan.FromMinutes(Math.Max(0, Settings.BufferLimitInMinutes));
            // Interlocked.Exchange returns the old value, so only the first caller sees 0 and
            // performs the delete.
            if (Interlocked.Exchange(ref _liveDirectoryCleaned, 1) == 0 && Plugin.Instance != null)
            {
                // IO and permission errors are swallowed because a leftover live directory is not
                // fatal; other exception types still propagate out of the constructor.
                try
                {
                    if (Directory.Exists(Plugin.Instance.LiveDirectory))
                    {
                        Directory.Delete(Plugin.Instance.LiveDirectory, true);
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
            }
            // Deferred so the server encoder path is only queried when neither a configured path
            // nor the Headend ffmpeg build is available.
            _serverEncoderPath = new Lazy<string>(() => mediaEncoder.EncoderPath);
        }

        public override string Type => TunerType;
        public override string Name => "Headend (Enigma2 / Vu+)";

        /// <summary>Instrumentele ffmpeg din tunerul Headend activ; null dacă tunerul nu a fost întâlnit încă.</summary>
        internal static FfmpegTools CurrentTools => _current?.Tools;

        private FfmpegTools Tools
        {
            get
            {
                // Căile sunt reglabile și la cald; dacă nu sunt setate, preferăm ffmpeg-headend.
                var settings = Settings;
                // Priority is the trimmed configured path, then the Headend build, then the
                // server's encoder; the probe path stays null when unset.
                string encoder = !string.IsNullOrWhiteSpace(settings.FfmpegPath)
                    ? settings.FfmpegPath.Trim()
                    : FfmpegTools.HeadendBuild ?? _serverEncoderPath.Value;
                string probe = string.IsNullOrWhiteSpace(settings.FfprobePath) ? null : settings.FfprobePath.Trim();
                var tools = _tools;
                // Cached tools are reused only while both resolved paths still match, so editing
                // the ffmpeg or ffprobe path in settings rebuilds them on the next access.
                if (tools == null
                    || tools.EncoderPath != FfmpegTools.ResolveWrapper(encoder)
                    || tools.ProbePath != (probe ?? FfmpegTools.DefaultProbePath(FfmpegTools.ResolveWrapper(encoder))))
                {
                    tools = _tools = new FfmpegTools(encoder, probe);
                }
                return tools;
            }
        }

        /// <summary>
        /// Defaults for a newly added tuner: eight tuners, hardware transcoding and stream sharing
        /// enabled.
        /// </summary>
        public static TunerHostInfo CreateDefaultConfiguration()
        {
            return new TunerHostInfo
            {
                Type = TunerType,
                FriendlyName = "Headend",
                TunerCount = 8,
                AllowHWTranscoding = true,
                AllowStreamSharing = true
            };
        }

        /// <summary>Valideaza receptorul si reinitializeaza catalogul de canale.</summary>
        public async Task Validate(TunerHostInfo info)
        {
            // A blank address fails before any network call.
            if (string.IsNullOrWhiteSpace(info.Url))
            {
                throw new ArgumentException(Localization.L.T("Adresa receptorului lipsește.", "The receiver address is missing."));
            }
            try
            {
                // Fetching the bouquet list serves as the reachability test; the result itself is
                // discarded.
                await BoxConnection.CreateClient(info).GetBouquetsAsync(false, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or HttpRequestException or TimeoutException
                or TaskCanceledException or System.Text.Json.JsonException)
            {
                // Only the listed network, timeout and JSON failures are turned into
                // ArgumentException with the receiver URL attached; any other exception propagates
                // unchanged.
                throw new ArgumentException(
                    Localization.L.T("Receptorul nu răspunde la ", "The receiver does not answer at ") + info.Url + ": " + e.Message);
            }
            // Channels are invalidated only after the receiver answered, so a failed validation
            // keeps the old catalog.
            InvalidateChannels();
            var sync = EpgSync.Instance;
            if (sync != null && !string.IsNullOrEmpty(info.Id))
            {
                // The EPG sync is fire-and-forget: Validate returns without waiting for it, and
                // its exceptions are not observed here.
                _ = Task.Run(() => sync.SyncAsync(info, CancellationToken.None));
            }
        }

        protected override async Task<List<ChannelInfo>> GetChannelsInternal(TunerHostInfo tuner, CancellationToken cancellationToken)
        {
            // The raw catalog is refreshed from the receiver and then passed through the user's
            // channel rules (renames, hiding, numbering, adult flags).
            var resolved = ChannelRules.Apply(
                await ChannelCatalog.RefreshAsync(tuner, cancellationToken).ConfigureAwait(false),
                Settings);
            var logos = PiconResolver.Load(Plugin.Instance?.PiconsDirectory);
            bool showNumbers = Settings.ShowChannelNumbers;
            var genreResolver = Settings.ChannelGenreTags ? new ChannelGenreResolver(Settings) : null;

            var channels = new List<ChannelInfo>();
            foreach (var rc in resolved.Where(c => c.Visible))
            {
                // Channels whose service reference cannot be parsed are dropped silently, since
                // they could neither be opened nor matched to a picon.
                if (!ServiceReference.TryParse(rc.Source.ServiceReference, out var reference))
                {
                    continue;
                }

                var tags = new List<string> { rc.Source.Bouquet };
                if (rc.IsAdult)
                {
                    // This tag is what PrepareChannel later checks, case-insensitively, to enforce
                    // the PIN gate.
                    tags.Add("headend-adult");
                }
                if (genreResolver != null)
                {
                    tags.Add(genreResolver.For(rc).Genre.Name);
                }

                // The Path carries the raw service reference, which PrepareChannel parses again
                // when the channel is opened.
                channels.Add(new ChannelInfo
                {
                    Id = CreateChannelId(tuner, rc.Source.Id),
                    TunerChannelId = rc.Source.Id,
                    Name = rc.Name,
                    // Numărul natural (1, 2, 3...) e mai ușor de memorizat decât codul Enigma (1:0:19:...).
                    // Dezactivabil din configurare.
                    Number = showNumbers ? rc.Number.ToString(CultureInfo.InvariantCulture) : null,
                    ChannelType = rc.Source.IsRadio ? ChannelType.Radio : ChannelType.TV,
                    IsHD = rc.Source.IsHd,
                    Path = rc.Source.ServiceReference,
                    Tags = tags.ToArray(),
                    ImagePath = logos.Find(reference, rc.Name, rc.PiconOverride)
                });
            }
            // Counts come from the resolved list, so hidden channels appear in the totals even
            // though they are not returned.
            Logger.LogInformation("Headend: {0} canale vizibile din {1} ({2} ascunse, {3} pentru adulti, {4} cu logo)",
                channels.Count, resolved.Count, resolved.Count(c => !c.Visible),
                resolved.Count(c => c.Visible && c.IsAdult), channels.Count(c => c.ImagePath != null));
            return channels;
        }

        protected override async Task<ILiveStream> OpenChannelAsync(
            TunerHostInfo tuner,
            ChannelInfo channel,
            IList<ILiveStream> currentLiveStreams,
            CancellationToken cancellationToken)
        {
            var scanner = ChannelScanner.Instance;
            if (scanner != null)
            {
                // Yielding first lets a running channel scan release its hold before a viewer's
                // stream is opened.
                await scanner.YieldAsync().ConfigureAwait(false);
            }
            return await OpenHeadendStreamAsync(tuner, channel, cancellationToken).ConfigureAwait(false);
        }

        private async Task<ILiveStream> OpenHeadendStreamAsync(TunerHostInfo tuner, ChannelInfo tunerChannel, CancellationToken cancellationToken)
        {
            var clock = Stopwatch.StartNew();
            // Default mode label, overwritten through the callback once the inner open decides how
            // the stream is served; a failure records whichever mode was reached.
            string mode = "rece";
            try
            {
                var stream = await OpenHeadendStreamAsync(tuner, tunerChannel, m => mode = m, cancellationToken)
                    .ConfigureAwait(false);
                HeadendHistory.RecordStart(tunerChannel.Name, mode, clock.Elapsed, null);
                return stream;
            }
            catch (Exception e)
            {
                // Failures are recorded with their elapsed time and message, then rethrown with
                // the original stack trace.
                HeadendHistory.RecordStart(tunerChannel.Name, mode, clock.Elapsed, e.Message);
                throw;
            }
        }

        /// <summary>Mesajul când toate tunerele sunt ocupate; ridică și o alertă.</summary>
        private static LiveTvConflictException TunersBusy(TunerHostInfo tuner, string channelName)
        {
            // The message is built once and used both in the returned exception and in the alert
            // text.
            string message = (tuner.FriendlyName ?? tuner.Type) + Localization.L.T(": toate cele " + tuner.TunerCount + " tunere sunt ocupate, pe alte frecvențe.",
                ": all " + tuner.TunerCount + " tuners are busy, on other frequencies.");
            // The alert is raised as a side effect; the caller must still throw the returned
            // exception.
            HeadendAlerts.Raise("tuners", Localization.L.T("toate tunerele sunt ocupate", "all tuners are busy"),
                Localization.L.T("Canalul " + channelName + " nu a putut porni: " + message
                    + " Canalele calde se eliberează automat; dacă se repetă, mărește numărul de tunere sau oprește înregistrările simultane.",
                    "Channel " + channelName + " could not start: " + message +
                    " Warm channels are released automatically; if it keeps happening, increase the number of tuners or stop simultaneous recordings."),
                false);
            return new LiveTvConflictException(message);
        }

        internal static int CurrentLiveSegmentSeconds
        {
            get
            {
                int s = Settings.LiveSegmentSeconds;
                // Values outside 1..6 fall back to 3 seconds; for example 0 or 10 gives 3, while 4
                // stays 4.
                return s is < 1 or > 6 ? 3 : Settings.LiveSegmentSeconds;
            }
        }

        private static int LiveSegmentSeconds() => CurrentLiveSegmentSeconds;

        private (ServiceReference, OpenWebifClient, TimeSpan) PrepareChannel(TunerHostInfo tuner, ChannelInfo tunerChannel)
        {
            // Tunerele sunt licențiate; fără licență, orice pornire de flux se refuză.
            Licensing.LicenseGate.Require();
            // Order matters: the license check runs first, so an unlicensed server refuses even
            // channels with a valid reference.
            if (!ServiceReference.TryParse(tunerChannel.Path, out var service))
            {
                throw new InvalidOperationException(
                    Localization.L.T("Canalul " + tunerChannel.Name + " nu are o referință de serviciu validă; reîmprospătează canalele.",
                    "Channel " + tunerChannel.Name + " has no valid service reference; refresh the channels."));
            }
            // Conținutul protejat cu PIN se deschide doar după deblocare.
            if (tunerChannel.Tags?.Contains("headend-adult", StringComparer.OrdinalIgnoreCase) == true
                && AdultGuard.ProtectionEnabled && AdultGuard.Instance?.AllowsAdultStream() != true)
            {
                throw new LiveTvConflictException(
                    Localization.L.T("Canalul " + tunerChannel.Name + " este protejat cu PIN. Deblochează-l din meniul tău (Canale adulți) sau, din orice browser, la adresa serverului + /Headend/Unlock.",
                        "Channel " + tunerChannel.Name + " is PIN-protected. Unlock it from your menu (Adult channels) or, from any browser, at the server address + /Headend/Unlock."));
            }
            // The first-data timeout is at least 2 seconds; a setting of 0 or 1 becomes 2.
            return (service, BoxConnection.CreateClient(tuner),
                TimeSpan.FromSeconds(Math.Max(2, Settings.FirstDataTimeoutSeconds)));
        }

        /// <summary>Convertește fluxul dacă regula canalului cere.</summary>
        private Task<OpenedStream> UpscaleIfNeededAsync(
            TunerHostInfo tuner, ChannelInfo tunerChannel, ServiceReference service, OpenedStream raw, CancellationToken cancellationToken)
        {
            string channelId = tunerChannel.TunerChannelId ?? string.Empty;
            // The resolved channel may be null when the catalog no longer holds this id; the main
            // overload then relies on global settings only.
            var resolved = ChannelRules.Apply(ChannelCatalog.Get(tuner.Id), Settings)
                .FirstOrDefault(c => string.Equals(c.Source.Id, channelId, StringComparison.OrdinalIgnoreCase));

            return UpscaleIfNeededAsync(resolved, channelId, tunerChannel.Name, service, raw, cancellationToken);
        }

        internal static Task<OpenedStream> UpscaleChannelAsync(
            ResolvedChannel resolved, string channelId, string channelName, OpenedStream raw, CancellationToken cancellationToken)
        {
            // Without a live instance the stream passes through untouched; the service reference
            // is unknown on this path and sent as null.
            return _current != null
                ? _current.UpscaleIfNeededAsync(resolved, channelId, channelName, null, raw, cancellationToken)
                : Task.FromResult(raw);
        }

        private async Task<OpenedStream> UpscaleIfNeededAsync(
            ResolvedChannel resolved, string channelId, string channelName, ServiceReference service, OpenedStream raw, CancellationToken cancellationToken)
        {
            var settings = Settings;

            // Fără conversie și fără subtitrări arse, fluxul trece neschimbat.
            if (!settings.UpscaleEnabled && resolved?.UpscaleOverride != true
                && !settings.BurnImageSubtitles && resolved?.BurnSubtitlesOverride != true)
            {
                return raw;
            }

            var overall = Stopwatch.StartNew();
            // The profile cache TTL is at least one hour, so a setting of 0 still caches for an
            // hour.
            var cached = StreamProfileCache.Get(
                channelId, TimeSpan.FromHours(Math.Max(1, settings.StreamProfileCacheHours)));
            if (cached == null)
            {
                await EnsureProbeDataAsync(raw, cancellationToken).ConfigureAwait(false);
                cached = await StreamProber.ProbeAsync(Tools, raw.Prebuffer, raw.PrebufferLength, cancellationToken)
                    .ConfigureAwait(false);
                // A failed probe is not cached, so the next open of this channel probes again.
                if (cached != null)
                {
                    StreamProfileCache.Set(channelId, cached);
                }
            }

            // Decide can still return null, for example when the probed profile needs no change.
            var plan = Upscaler.Decide(settings, resolved, service, cached);
            if (plan == null)
            {
                return raw;
            }
            // A negative session limit is treated as 0.
            if (Upscaler.ActiveSessions >= Math.Max(0, settings.UpscaleMaxSessions))
            {
                Logger.LogInformation("Headend: {0} ramane neconvertit - limita de {1} conversii GPU e atinsa",
                    channelName, settings.UpscaleMaxSessions);
                return raw;
            }

            // Time spent so far is the analysis phase; the remainder logged later is the GPU
            // start.
            long analysisMs = overall.ElapsedMilliseconds;
            try
            {
                // The start timeout is clamped to 3..60 seconds, so a setting of 120 waits 60.
                var converted = await Upscaler.StartAsync(
                    Tools, raw, Upscaler.BuildArguments(plan, cached, settings),
                    TimeSpan.FromSeconds(Math.Clamp(settings.UpscaleStartTimeoutSeconds, 3, 60)),
                    cancellationToken).ConfigureAwait(false);
                Logger.LogInformation("Headend: {0} convertit {1}x{2} -> {3}x{4}{5}{6} (analiza {7} ms, pornire GPU {8} ms)",
                    channelName, cached.Width, cached.Height, plan.Width, plan.Height,
                    plan.DoubleFrameRate ? " (50 cadre/s)" : string.Empty,
                    plan.Subtitle != null ? ", subtitrare " + plan.Subtitle.Language + " arsa" : string.Empty,
                    analysisMs, overall.ElapsedMilliseconds - analysisMs);
                return converted;
            }
            catch (Exception e) when (e is IOException or Win32Exception or InvalidOperationException)
            {
                // Process-start and IO failures are wrapped in TransformFailedException; the
                // original exception type and stack are not kept.
                throw new TransformFailedException(e.Message);
            }
        }

        /// <summary>Citește în avans până la 2 MB sau până când, după un punct de acces aleator,
        /// există cel puțin 400 KB; se oprește după cel mult 2 s și înlocuiește prebuffer-ul.</summary>
        internal static async Task EnsureProbeDataAsync(OpenedStream raw, CancellationToken cancellationToken)
        {
            // Cap stops reading at 2 MB, Headroom asks for 400 KB after a random-access point, and
            // reads come in 94 KB chunks.
            const int Cap = 2 * 1024 * 1024;
            const int Headroom = 400 * 1024;
            const int ChunkSize = 94 * 1024;
            var buffer = new MemoryStream(Cap + ChunkSize); // capacitatea datelor existente (evită relocarea repetată)
            buffer.Write(raw.Prebuffer, 0, raw.PrebufferLength);

            // Stable means either the cap is reached, or a random-access point exists with at
            // least Headroom bytes following it. Example: 500 KB buffered with the point at offset
            // 50 KB leaves 450 KB after it, which is enough.
            bool StableEnough()
            {
                if (buffer.Length >= Cap)
                {
                    return true;
                }
                int offset = TsRandomAccess.FindRandomAccess(buffer.GetBuffer(), (int)buffer.Length);
                return offset >= 0 && buffer.Length - offset >= Headroom;
            }

            if (StableEnough())
            {
                // If the existing prebuffer is already enough, the prebuffer is left as it was and
                // nothing is read.
                return;
            }
            var chunk = new byte[ChunkSize];
            var clock = Stopwatch.StartNew();
            // The 2-second limit is checked only between reads, so one slow read can extend the
            // total wait.
            while (clock.Elapsed < TimeSpan.FromSeconds(2))
            {
                int read = await raw.Body.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    // End of stream stops reading; whatever was gathered is still installed below.
                    break;
                }
                buffer.Write(chunk, 0, read);
                if (StableEnough())
                {
                    break;
                }
            }
            // GetBuffer returns the underlying array, which may be larger than the data, so the
            // explicit length bounds the valid bytes.
            raw.ReplacePrebuffer(buffer.GetBuffer(), (int)buffer.Length);
        }

        internal static MediaSourceInfo CreateMediaSource(TunerHostInfo tuner, ChannelInfo channel, string path)
        {
            bool isRadio = channel.ChannelType == ChannelType.Radio;
            var streams = new List<MediaStream>();
            // Radio sources advertise only an audio stream; TV adds an interlaced video stream.
            // Index -1 leaves the real indexes for probing to fill in.
            if (!isRadio)
            {
                streams.Add(new MediaStream
                {
                    Type = MediaStreamType.Video,
                    Index = -1,
                    IsInterlaced = true
                });
            }
            streams.Add(new MediaStream
            {
                Type = MediaStreamType.Audio,
                Index = -1
            });

            // Direct play is disabled but direct streaming and transcoding are allowed, and the
            // source must be opened and closed explicitly because it is an infinite HTTP stream.
            return new MediaSourceInfo
            {
                // Id-ul sursei urmează canalul.
                Id = "headend_" + (tuner.Id ?? string.Empty) + "_" + channel.TunerChannelId,
                Path = path,
                Protocol = MediaProtocol.Http,
                Container = "mpegts",
                MediaStreams = streams,
                RequiresOpening = true,
                RequiresClosing = true,
                IsInfiniteStream = true,
                IsRemote = false,
                SupportsDirectPlay = false,
                SupportsDirectStream = true,
                SupportsTranscoding = true
            };
        }

        public override async Task<List<ProgramInfo>> GetProgramsAsync(
            TunerHostInfo tuner,
            string tunerChannelId,
            DateTimeOffset startDateUtc,
            DateTimeOffset endDateUtc,
            CancellationToken cancellationToken)
        {
            string tunerId = tuner.Id ?? string.Empty;
            var guide = EpgStore.Get(tunerId);
            // On a guide miss a synchronous sync is attempted once; if EpgSync is absent, only
            // external programs can be returned.
            if (guide == null)
            {
                if (EpgSync.Instance != null)
                {
                    await EpgSync.Instance.SyncAsync(tuner, cancellationToken).ConfigureAwait(false);
                    guide = EpgStore.Get(tunerId);
                }
            }

            var cfg = Settings;
            long start = startDateUtc.ToUnixTimeSeconds();
            long end = endDateUtc.ToUnixTimeSeconds();

            // Overlap test: a program counts if it ends after the window start and starts before
            // its end. A 10:00–11:00 program is excluded from an 11:00–12:00 window.
            var officialPrograms = guide != null && guide.Channels.TryGetValue(tunerChannelId, out var list)
                ? list.Where(p => p.End > start && p.Start < end).ToList()
                : new List<StoredProgram>();
            // The channel is looked up case-insensitively; without a match, external programs and
            // the channel category are both skipped.
            var catalogChannel = ChannelRules.Apply(ChannelCatalog.Get(tunerId), cfg)
                .FirstOrDefault(c => string.Equals(c.Source.Id, tunerChannelId, StringComparison.OrdinalIgnoreCase));
            var externalPrograms = catalogChannel == null
                ? new List<(string SourceId, IReadOnlyList<ExternalProgram> Programs)>()
                : ExternalEpgSync.ProgramsFor(cfg, tunerChannelId, catalogChannel.Name, start, end);
            var channelCategory = catalogChannel == null
                ? null
                : new ChannelGenreResolver(cfg).For(catalogChannel).Genre.Name;

            // The overlap filter is applied again after merging, so entries the merge produced
            // that fall outside the window are dropped.
            return EpgMerger.Merge(officialPrograms, externalPrograms)
                .Where(p => p.End > start && p.Start < end)
                .Select(p => ToProgramInfo(p, channelCategory))
                .ToList();
        }

        internal static ProgramInfo ToProgramInfo(MergedProgram program, string channelCategory)
        {
            // The Id is built only from the start time in Unix seconds, so it is unique per
            // channel but not across channels.
            var p = new ProgramInfo
            {
                Id = "hp" + program.Start.ToString(CultureInfo.InvariantCulture),
                Name = program.Title,
                StartDate = DateTimeOffset.FromUnixTimeSeconds(program.Start).UtcDateTime,
                EndDate = DateTimeOffset.FromUnixTimeSeconds(program.End).UtcDateTime,
                EpisodeTitle = program.EpisodeTitle,
                Overview = BuildOverview(program),
                OfficialRating = program.Rating,
                CommunityRating = program.CommunityRating,
                ProductionYear = program.Year,
                SeasonNumber = program.Season,
                EpisodeNumber = program.Episode,
                ImageUrl = program.ImageUrl
            };
            // Categories are deduplicated ignoring case, so "News" and "news" yield one genre.
            p.Genres.AddRange(program.Categories.Distinct(StringComparer.OrdinalIgnoreCase));

            // Categoria programului are prioritate față de rubrica canalului.
            var kind = ProgramCategories.FromProgram(program);
            // The channel's category is consulted only when the program itself gives no kind.
            if (kind == ProgramCategories.Kind.None)
            {
                kind = ProgramCategories.FromChannel(channelCategory, program);
            }
            p.IsMovie = kind.HasFlag(ProgramCategories.Kind.Movie);
            p.IsSeries = kind.HasFlag(ProgramCategories.Kind.Series);
            p.IsSports = kind.HasFlag(ProgramCategories.Kind.Sports);
            p.IsNews = kind.HasFlag(ProgramCategories.Kind.News);
            p.IsKids = kind.HasFlag(ProgramCategories.Kind.Kids);
            p.IsEducational = kind.HasFlag(ProgramCategories.Kind.Educational);

            // Series ids come from the original title when present, so episodes listed under
            // different local titles still group together.
            if (p.IsSeries)
            {
                p.ShowId = "headend-" + PiconResolver.Snp(program.OriginalTitle ?? program.Title);
                p.SeriesId = p.ShowId;
            }
            return p;
        }

        /// <summary>Descrierea completă: sinopsisul + detaliile utile (titlu original, regie, distribuție).</summary>
        private static string BuildOverview(MergedProgram program)
        {
            var parts = new List<string>();
            // Whitespace-only descriptions are skipped. Example output: the synopsis, a blank
            // line, then "Titlu original: X · Regia: A, B · Cu: C".
            if (!string.IsNullOrWhiteSpace(program.Description))
            {
                parts.Add(program.Description.Trim());
            }

            var details = new List<string>();
            if (!string.IsNullOrEmpty(program.OriginalTitle))
            {
                details.Add("Titlu original: " + program.OriginalTitle);
            }
            // At most 3 directors and 5 actors are listed, to keep the overview short.
            if (program.Directors.Count > 0)
            {
                details.Add("Regia: " + string.Join(", ", program.Directors.Take(3)));
            }
            if (program.Actors.Count > 0)
            {
                details.Add("Cu: " + string.Join(", ", program.Actors.Take(5)));
            }
            if (details.Count > 0)
            {
                parts.Add(string.Join(" · ", details));
            }

            // Null rather than an empty string when nothing is known.
            return parts.Count > 0 ? string.Join("\n\n", parts) : null;
        }
    }
}
