using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Headend.Transcode;

/// <summary>Ce contine un canal, dobandit cu ffprobe; pastrat in memorie si pe disc.</summary>
public sealed class StreamProfile
{
    public int Width { get; set; }

    public int Height { get; set; }

    public string Codec { get; set; } = string.Empty;

    public string SampleAspectRatio { get; set; } = string.Empty;

    public string FieldOrder { get; set; } = string.Empty;

    public double FrameRate { get; set; }

    public DateTimeOffset ProbedAt { get; set; }

    /// <summary>
    /// null = canalul n-a fost inspectat pentru subtitrari: NU e ca si cum
    /// n-ar avea subtitrari; un astfel de profil nu e folosit din cache.
    /// </summary>
    public List<SubtitleTrack>? Subtitles { get; set; }

    /// <summary>
    /// Any other value, including "progressive" or empty, counts as not interlaced.
    /// </summary>
    [JsonIgnore]
    public bool IsInterlaced => FieldOrder is "tt" or "bb" or "tb" or "bt";

    /// <summary>Aspect-ratio-ul afisat: W×H ori sample-aspect-ratio-ul (ex. 720:576 cu 16:15 = 4:3).</summary>
    [JsonIgnore]
    public double DisplayAspect
    {
        get
        {
            if (Width <= 0 || Height <= 0)
            {
                // Without known dimensions the profile assumes 16:9.
                return 16.0 / 9.0;
            }

            // An unparseable or non-positive ratio, e.g. "0:1", leaves square pixels.
            var sar = 1.0;
            var parts = SampleAspectRatio.Split(':');
            if (parts.Length == 2
                && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den)
                && num > 0 && den > 0)
            {
                sar = num / den;
            }

            return Width * sar / Height;
        }
    }
}

/// <summary>
/// O pista de subtitrare a canalului, dobandita cu ffprobe.
/// </summary>
public sealed class SubtitleTrack
{
    public string Codec { get; set; } = string.Empty;

    public string Language { get; set; } = string.Empty;

    /// <summary>
    /// Dimensiunea canvasului pe care e desenata subtitrarea de tip imagine.
    /// </summary>
    public int CanvasWidth { get; set; } = 720;

    public int CanvasHeight { get; set; } = 576;

    /// <summary>
    /// PID-ul pistei in stream-ul TS.
    /// </summary>
    public int Pid { get; set; }

    [JsonIgnore]
    public bool IsImage => Codec is "dvb_subtitle" or "dvd_subtitle" or "hdmv_pgs_subtitle" or "xsub";
}

public static class StreamProfileCache
{
    /// <summary>
    /// Channel ids differing only in case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, StreamProfile> Profiles = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions Json = new();
    private static readonly object FileLock = new();
    private static bool _loaded;

    public static StreamProfile? Get(string? channelId, TimeSpan maxAge)
    {
        EnsureLoaded();
        return Profiles.TryGetValue(channelId!, out var profile)
               && profile.Subtitles is not null // profilele fara informatii despre subtitrari se inspecteaza din nou
               && DateTimeOffset.UtcNow - profile.ProbedAt < maxAge
               ? profile
               : null;
    }

    /// <summary>Ultimul profil cunoscut, indiferent de vechime.</summary>
    public static StreamProfile? Peek(string? channelId)
    {
        EnsureLoaded();
        return Profiles.TryGetValue(channelId!, out var profile) ? profile : null;
    }

    public static void Set(string channelId, StreamProfile profile)
    {
        EnsureLoaded();
        Profiles[channelId] = profile;
        Save();
    }

    private static string? FilePath => Plugin.Instance is null
        ? null
        : Path.Combine(Plugin.Instance.DataFolderPath, "stream-profiles.json");

    private static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        lock (FileLock)
        {
            if (_loaded)
            {
                return;
            }

            // When the plugin is not yet available no file is read, yet the cache is still marked
            // loaded.
            var path = FilePath;
            if (path is not null && File.Exists(path))
            {
                // An unreadable or malformed file leaves the cache empty, and the next Set
                // replaces it with only the profiles in memory.
                try
                {
                    foreach (var (channelId, profile) in JsonSerializer.Deserialize<Dictionary<string, StreamProfile>>(File.ReadAllText(path), Json) ?? [])
                    {
                        Profiles[channelId] = profile;
                    }
                }
                catch (Exception ex) when (ex is IOException or JsonException)
                {
                }
            }

            _loaded = true;
        }
    }

    private static void Save()
    {
        var path = FilePath;
        if (path is null)
        {
            return;
        }

        // The lock also keeps concurrent saves from sharing the same .tmp file.
        lock (FileLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The dictionary is copied first, so serialisation sees a snapshot while other
                // threads keep writing.
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new Dictionary<string, StreamProfile>(Profiles), Json));
                // Writing to a temporary file and then moving it over the target means a crash
                // mid-write does not leave a half-written profile file in place.
                File.Move(path + ".tmp", path, overwrite: true);
            }
            catch (IOException)
            {
                // Profilul ramane doar in memorie; dupa restart canalul se inspecteaza din nou.
            }
        }
    }
}
