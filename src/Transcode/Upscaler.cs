/*
 * Decides per stream whether to send it through an ffmpeg GPU pipeline that upscales, deinterlaces
 * or burns in image subtitles, builds the ffmpeg argument list for that decision, and starts the
 * process. Decide combines the height from UpscaleTarget and the track from ChooseSubtitle into an
 * UpscalePlan, and BuildArguments turns that plan into CUDA filters and NVENC settings. StartAsync
 * launches ffmpeg and returns only once the first output bytes arrive. An UpscaleSession then
 * feeds the source into ffmpeg's stdin, keeps a short stderr tail for error messages, and tears
 * everything down on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Headend.Channels;
using Headend.Enigma2;
using Headend.Licensing;
using Headend.LiveTv;
using static Headend.Localization.L;

namespace Headend.Transcode;

/// <summary>Transcodare opțională la placa GPU: imagine SD/720 → 1080 (deinterlace + scală CUDA + NVENC).</summary>
public static class Upscaler
{
    /// <summary>
    /// Shared by all sessions: StartAsync increments it after each process start and
    /// UpscaleSession.Dispose decrements it once, both through Interlocked.
    /// </summary>
    static int _active;

    /// <summary>Câte sesiuni de upscaling rulează acum.</summary>
    public static int ActiveSessions => Volatile.Read(ref _active);

    /// <summary>Decide dacă acest stream se transcodează, și cu ce parametri. null = trece cum este.
    /// Filtru per canal (override): upscale=on/off — on forțează indiferent de pragul de imagine și de canal HD.</summary>
    public static UpscalePlan? Decide(PluginConfiguration config, ResolvedChannel? channel, ServiceReference? service, StreamProfile profile)
    {
        // Without a profile or a full license, every stream passes through unchanged.
        if (profile is null || !LicenseGate.AllowsFull) return null;
        SubtitleTrack? burn = ChooseSubtitle(config, profile, channel?.BurnSubtitlesOverride);
        int? target = UpscaleTarget(config, channel, service, profile);
        // A plan exists when either an upscale target or a subtitle to burn is found; a burn-only
        // plan still needs a re-encode.
        if (target is null && burn is null) return null;

        // Frame doubling needs both a configured rate of at least 50 and an interlaced source; it
        // later selects yadif mode 1, one frame per field.
        bool double50 = config.UpscaleFrameRate >= 50 && profile.IsInterlaced;
        // An empty field order counts as possibly interlaced on the upscale path, but the
        // burn-only plan below deinterlaces only sources known to be interlaced.
        bool deinterlace = profile.IsInterlaced || string.IsNullOrEmpty(profile.FieldOrder);
        // Upscale plan: width comes from the source aspect, capped at 16:9, and bitrate is clamped
        // to 1000–40000 kbps.
        if (target is int height)
            return new(WidthFor(height, profile), height, double50, Math.Clamp(config.UpscaleBitrateKbps, 1000, 40000), deinterlace, burn, true);

        // Burn-only plans keep the source height; for example a 576-line source uses
        // UpscaleBitrateKbps, and a 720-line one uses ConversionBitrateKbps.
        int bitrateKbps = profile.Height >= 720 ? config.ConversionBitrateKbps : config.UpscaleBitrateKbps;
        return new(WidthFor(profile.Height, profile), profile.Height, double50, Math.Clamp(bitrateKbps, 1000, 40000), deinterlace && profile.IsInterlaced, burn, false);
    }

    static int? UpscaleTarget(PluginConfiguration config, ResolvedChannel? channel, ServiceReference? service, StreamProfile profile)
    {
        bool? @override = channel?.UpscaleOverride;
        // An override of false always wins; with no override, the global UpscaleEnabled switch
        // decides.
        if (@override == false || (@override is null && !config.UpscaleEnabled)) return null;
        int height = Math.Clamp(config.UpscaleHeight, 720, 2160);
        // With UpscaleHeight 1080, a 1080-line source returns null here, and so does a 2160-line
        // one.
        if (profile.Height >= height) return null; // deja e ce trebuie — ar fi doar o recodare degeaba
        // A forced override skips these checks. Otherwise the stream is skipped if the source
        // already reaches the threshold, which is clamped to 240 up to the target height. With
        // UpscaleSkipHdChannels on, it is also skipped if the service is HD, if the source is HD
        // and there is no service, or if the normalized name has an HD token.
        if (@override != true)
        {
            var norm = ChannelRules.Normalize(channel?.Name ?? string.Empty);
            // Doar ce e cu adevărat mic: la ce e deja HD cheltui CPU și NVENC pentru nimic.
            if (profile.Height >= Math.Clamp(config.UpscaleBelowHeight, 240, height)
                || (config.UpscaleSkipHdChannels && (service?.IsHd == true || (channel?.Source.IsHd == true && service is null || HdName.IsMatch(norm)))))
                return null;
        }
        return height;
    }

    /// <summary>
    /// Word boundaries keep tokens such as "hd" from matching inside longer words.
    /// </summary>
    static readonly Regex HdName = new(@"\b(hd|fhd|uhd|4k|8k)\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Lățimea din aspectul sursei: SD 16:9 = 1920x1080, SD 4:3 = 1440x1080, HD 16:9 = 1920x1080.
    static int WidthFor(int height, StreamProfile profile) => Math.Clamp((int)Math.Round(height * profile.DisplayAspect / 2) * 2, 2, (int)Math.Round(height * 16d / 9 / 2) * 2);

    /// <summary>Prima pistă de subtitrare imagine care se potrivește cu o limbă din listă.</summary>
    internal static SubtitleTrack? ChooseSubtitle(PluginConfiguration config, StreamProfile profile, bool? channelOverride = null)
    {
        // The per-channel override replaces the global burn setting in both directions.
        bool burn = channelOverride ?? config.BurnImageSubtitles;
        if (!burn || profile.Subtitles is null) return null;
        var imageTracks = profile.Subtitles.Where(t => t.IsImage).ToList();
        // The language list is read in priority order, split on commas, semicolons or spaces. For
        // "ro,en" with eng and rum image tracks, rum is chosen.
        foreach (var raw in (config.SubtitleLanguages ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var wanted = LanguageAliases(raw.Trim().ToLowerInvariant());
            var hit = imageTracks.FirstOrDefault(t => wanted.Contains(t.Language.ToLowerInvariant()));
            if (hit is not null) return hit;
        }
        return null;
    }

    /// <summary>
    /// Links the two- and three-letter codes of each listed language so any of them matches a track
    /// tag; unlisted codes match only themselves.
    /// </summary>
    static string[] LanguageAliases(string code) => code switch
    {
        "rum" or "ron" or "ro" => ["rum", "ron", "ro"],
        "ger" or "deu" or "de" => ["ger", "deu", "de"],
        "fre" or "fra" or "fr" => ["fre", "fra", "fr"],
        "cze" or "ces" or "cs" => ["cze", "ces", "cs"],
        "slo" or "slk" or "sk" => ["slo", "slk", "sk"],
        "dut" or "nld" or "nl" => ["dut", "nld", "nl"],
        "gre" or "ell" or "el" => ["gre", "ell", "el"],
        "eng" or "en" => ["eng", "en"],
        "hun" or "hu" => ["hun", "hu"],
        _ => [code],
    };

    /// <param name="profile">Profilul real al acestui stream (codec, piste de subtitrare).</param>
    public static string[] BuildArguments(UpscalePlan plan, StreamProfile profile, PluginConfiguration config)
    {
        var filters = new List<string>();
        // deint=interlaced processes only frames flagged as interlaced; mode 1 doubles the frame
        // rate and mode 0 keeps it.
        if (plan.Deinterlace)
            filters.Add($"yadif_cuda=mode={(plan.DoubleFrameRate ? "1" : "0")}:deint=interlaced");

        // On the subtitle path the scaler also outputs yuv420p, and setsar is applied after the
        // overlay instead of here.
        filters.Add($"scale_cuda={plan.Width}:{plan.Height}:interp_algo={Interpolation(config.UpscaleInterpolation)}{(plan.Subtitle is null ? string.Empty : ":format=yuv420p")}");
        if (plan.Subtitle is null) filters.Add("setsar=1");

        // Known codecs get an explicit decoder and a shorter probe; other codecs are left for
        // ffmpeg to detect with larger probe limits.
        string? decoder = profile.Codec switch { "mpeg2video" => "mpeg2video", "h264" => "h264", "hevc" => "hevc", _ => null };
        var args = new List<string> { "-hide_banner", "-nostats", "-loglevel", "warning",
            "-fflags", "+genpts+discardcorrupt",
            // Cu decoder cunoscut ajunge o probă scurtă.
            "-analyzeduration", decoder is null ? "1500000" : "500000", "-probesize", decoder is null ? "3000000" : "1000000",
            // device-ul CUDA al ffmpeg trebuie pus la indexul GPU-ului profilului, altfel encoderul (și scalerul) rulează pe GPU‑0 indiferent de placa aleasă.
            "-init_hw_device", $"cuda=cu:{Math.Clamp(config.UpscaleGpuIndex, 0, 15).ToString(CultureInfo.InvariantCulture)}", "-filter_hw_device", "cu",
            "-hwaccel", "cuda", "-hwaccel_output_format", "cuda" };
        if (decoder is not null) args.AddRange(["-c:v", decoder]);

        string bitrate = plan.BitrateKbps.ToString(CultureInfo.InvariantCulture);
        // Segment lengths outside 1–6 seconds fall back to 2.
        int segment = config.LiveSegmentSeconds is >= 1 and <= 6 ? config.LiveSegmentSeconds : 2;
        // One keyframe per segment: 50 fps with 2-second segments gives a GOP of 100 frames.
        string gop = ((plan.DoubleFrameRate ? 50 : 25) * segment).ToString(CultureInfo.InvariantCulture);

        if (plan.Subtitle is { } active)
        {
            // The bitmap subtitle decoder renders onto a canvas of the track's declared size; the
            // graph below then scales it to the output frame.
            args.AddRange(["-canvas_size", $"{active.CanvasWidth}x{active.CanvasHeight}"]);
        }

        // Input is MPEG-TS on stdin, written by UpscaleSession.PumpAsync.
        args.AddRange(["-f", "mpegts", "-i", "pipe:0"]);
        if (plan.Subtitle is null)
        {
            // Maps the first video stream plus any audio and subtitle streams ('?' allows none)
            // and drops data streams.
            args.AddRange(["-map", "0:v:0", "-map", "0:a?", "-map", "0:s?", "-dn",
                "-vf", string.Join(',', filters),
                "-c:s", "copy"]); // subtitrările trec neatinse
        }
        else
        {
            // Subtitrarea imagine se scalează la dimensiunea cadrului și se suprapune pe GPU.
            string videoFilters = string.Join(',', filters);
            // The subtitle stream is selected by its PID, scaled to the output size and given an
            // alpha plane, then uploaded to the GPU and overlaid at the top left.
            string graph = $"[0:v:0]{videoFilters}[v];[0:i:0x{plan.Subtitle.Pid:x}]scale={plan.Width}:{plan.Height},format=yuva420p,hwupload_cuda[s];[v][s]overlay_cuda=x=0:y=0,setsar=1[o]";
            args.AddRange(["-filter_complex", graph, "-map", "[o]", "-map", "0:a?", "-dn"]);
            // Pistele text trec neatinse.
            var textTracks = profile.Subtitles?.Where(t => !t.IsImage).ToList() ?? [];
            foreach (var track in textTracks) args.AddRange(["-map", $"0:i:0x{track.Pid:x}"]);
            // Text subtitles are copied by PID; with none, subtitle output is disabled.
            args.AddRange(textTracks.Count > 0 ? ["-c:s", "copy"] : ["-sn"]);
        }

        // For 8000 kbps, maxrate is 10000k and bufsize 16000k. B-frames are off, audio is copied,
        // and packets are flushed to stdout as they are muxed.
        args.AddRange([
            "-c:v", "h264_nvenc", "-preset", Preset(config.UpscalePreset), "-profile:v", "high",
            "-b:v", bitrate + "k", "-maxrate", (plan.BitrateKbps * 5 / 4).ToString(CultureInfo.InvariantCulture) + "k", "-bufsize", (plan.BitrateKbps * 2).ToString(CultureInfo.InvariantCulture) + "k",
            "-g", gop, "-bf", "0", "-spatial-aq", config.UpscaleSpatialAq ? "1" : "0",
            "-c:a", "copy",
            "-f", "mpegts", "-muxdelay", "0", "-flush_packets", "1", "pipe:1"]);
        return args.ToArray();
    }

    static string Preset(string value)
    {
        var p = (value ?? string.Empty).Trim().ToLowerInvariant();
        // Only p1 through p7 pass; anything else, including null or empty, becomes p5.
        return p.Length == 2 && p[0] == 'p' && p[1] is >= '1' and <= '7' ? p : "p5";
    }

    /// <summary>
    /// Unrecognized or empty values fall back to lanczos.
    /// </summary>
    static string Interpolation(string value) => (value ?? string.Empty).ToLowerInvariant() switch
    {
        "bicubic" => "bicubic",
        "bilinear" => "bilinear",
        _ => "lanczos",
    };

    internal static async Task<OpenedStream?> StartAsync(FfmpegTools tools, OpenedStream source, string[] arguments, TimeSpan firstOutputTimeout, CancellationToken cancellationToken)
    {
        var process = new Process { StartInfo = tools.CreateStartInfo(tools.EncoderPath, arguments), EnableRaisingEvents = true };
        process.Start();
        // From here on, every failure path must dispose the session so this count is decremented
        // again.
        _ = Interlocked.Increment(ref _active);
        // Creating the session immediately starts pumping the source into stdin and collecting
        // stderr.
        var session = new UpscaleSession(process, source);
        try
        {
            // Primul pachet dovedește că NVENC a acceptat totul.
            var first = new byte[96256];
            using var boot = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source limits the first read to the timeout while still honoring the
            // caller's token.
            boot.CancelAfter(firstOutputTimeout);
            int n = await process.StandardOutput.BaseStream.ReadAsync(first, boot.Token).ConfigureAwait(false);
            // A zero-byte read means ffmpeg closed stdout. Otherwise the first chunk becomes the
            // prebuffer of the returned stream, and the session owns the cleanup.
            return n == 0 ? throw new IOException(T("ffmpeg s-a oprit fără să producă imagine: ", "ffmpeg stopped without producing a picture: ") + session.ErrorTail)
                : new OpenedStream(process.StandardOutput.BaseStream, first, n, session);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the timeout reaches this handler; cancellation by the caller falls to the
            // general catch and is rethrown.
            session.Dispose();
            throw new IOException(T("ffmpeg nu a produs imagine la timp: ", "ffmpeg did not produce a picture in time: ") + session.ErrorTail);
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    /// <summary>Leagă transcoderul GPU de ciclul de viață al stream-ului: canalul moare → ffmpeg moare, fără procese orfane.</summary>
    sealed class UpscaleSession : IDisposable
    {
        readonly Process _process;
        readonly OpenedStream _source;
        readonly CancellationTokenSource _stop = new();
        readonly StringBuilder _errors = new();
        /// <summary>
        /// Set to 1 by the first Dispose, so teardown and the counter decrement happen only once.
        /// </summary>
        int _disposed;

        public UpscaleSession(Process process, OpenedStream source)
        {
            _process = process;
            _source = source;
            _ = Task.Run(PumpAsync);
            _ = Task.Run(ReadErrorsAsync);
        }

        /// <summary>
        /// Keeps only the last 400 characters, enough for an exception message.
        /// </summary>
        public string ErrorTail { get { lock (_errors) { string t = _errors.ToString().Trim(); return t.Length <= 400 ? t : t[^400..]; } } }

        async Task PumpAsync()
        {
            var input = _process.StandardInput.BaseStream;
            try
            {
                // Bytes the source already read ahead are sent first, so ffmpeg sees the stream
                // from its start.
                await input.WriteAsync(_source.Prebuffer.AsMemory(0, _source.PrebufferLength), _stop.Token).ConfigureAwait(false);
                var chunk = new byte[96256];
                int read;
                while ((read = await _source.Body.ReadAsync(chunk, _stop.Token).ConfigureAwait(false)) > 0)
                    await input.WriteAsync(chunk.AsMemory(0, read), _stop.Token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException or InvalidOperationException) { }
            finally
            {
                // Closing stdin tells ffmpeg the input ended, whether the source finished or the
                // pump was cancelled.
                try { input.Close(); }
                catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
            }
        }

        async Task ReadErrorsAsync()
        {
            try
            {
                string? line;
                // Once the buffer passes 6000 characters, it is cut to its last 3000 to bound
                // memory and keep recent lines.
                while ((line = await _process.StandardError.ReadLineAsync().ConfigureAwait(false)) is not null)
                    lock (_errors) { _ = _errors.AppendLine(line.Trim()); if (_errors.Length > 6000) _ = _errors.Remove(0, _errors.Length - 3000); }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
            // Stops the pump before the process is killed and the source disposed.
            _stop.Cancel();
            StreamProber.TryKill(_process);
            _source.Dispose();
            _process.Dispose();
            _ = Interlocked.Decrement(ref _active);
        }
    }
}
