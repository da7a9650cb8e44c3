/*
 * Runs ffprobe over the first bytes of a stream, fed to its standard input as MPEG-TS, and turns
 * the JSON stream list into a StreamProfile built from the first video stream plus every subtitle
 * track. ProbeAsync starts the process, writes the prebuffer while draining stdout and stderr,
 * waits for exit and hands the JSON to Parse. Parse takes canvas sizes of image subtitles from the
 * prebuffer through DvbSubtitles. A process that fails to start, unreadable output or the absence
 * of a video stream gives null. Cancellation kills the process tree through TryKill and then
 * throws once the process has exited.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Headend.Transcode;

/// <summary>ffprobe pe primii octeti ai unui flux.</summary>
public static class StreamProber
{
    /// <summary>Profilul fluxului (imagine, cadre, subtitrari), sau null daca ffprobe nu gaseste imagine.</summary>
    public static async Task<StreamProfile?> ProbeAsync(FfmpegTools tools, byte[] prebuffer, int length, CancellationToken cancellationToken)
    {
        // The arguments print only errors, ask for JSON, force the mpegts demuxer and read from
        // pipe:0, which is standard input.
        using var process = new Process
        {
            StartInfo = tools.CreateStartInfo(tools.ProbePath,
                "-v", "error", "-print_format", "json", "-show_streams", "-f", "mpegts", "-i", "pipe:0")
        };
        try
        {
            process.Start();
        }
        catch (Win32Exception)
        {
            // A process that cannot be started gives the same null as a stream without video, so
            // callers need no separate error path.
            return null;
        }

        // The reads below use CancellationToken.None, so cancellation acts only by killing the
        // process. Killing closes its pipes, which lets the pending reads finish.
        using var kill = cancellationToken.Register(() => TryKill(process));
        // The input is written while stdout and stderr are read at the same time, so no full pipe
        // can leave ffprobe and this method waiting on each other.
        var input = WriteAsync(process, prebuffer, length);
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        string json = await process.StandardOutput.ReadToEndAsync(CancellationToken.None).ConfigureAwait(false);
        await Task.WhenAll(input, errors).ConfigureAwait(false);
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        // After a kill the output is partial, so the method throws here instead of parsing it.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            return Parse(json, prebuffer, length);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            return null;
        }
    }

    private static async Task WriteAsync(Process process, byte[] prebuffer, int length)
    {
        try
        {
            // Only the first length bytes are sent. Closing standard input marks end of file,
            // which ffprobe needs before it can finish.
            await process.StandardInput.BaseStream.WriteAsync(prebuffer.AsMemory(0, length)).ConfigureAwait(false);
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // ffprobe s-a oprit inainte sa citeasca tot.
        }
    }

    private static StreamProfile? Parse(string json, byte[] prebuffer, int length)
    {
        using var document = JsonDocument.Parse(json);
        StreamProfile? profile = null;
        var subtitles = new List<SubtitleTrack>();
        // A reply without a "streams" array throws KeyNotFoundException, which ProbeAsync turns
        // into null.
        foreach (var stream in document.RootElement.GetProperty("streams").EnumerateArray())
        {
            string type = Text(stream, "codec_type");
            // Only the first video stream with a positive width sets the profile; later video
            // streams are skipped.
            if (type == "video" && profile == null && stream.TryGetProperty("width", out var width) && width.GetInt32() > 0)
            {
                string fieldOrder = Text(stream, "field_order");
                profile = new StreamProfile
                {
                    Width = width.GetInt32(),
                    Height = stream.GetProperty("height").GetInt32(),
                    Codec = Text(stream, "codec_name"),
                    SampleAspectRatio = Text(stream, "sample_aspect_ratio"),
                    FieldOrder = fieldOrder == "unknown" ? string.Empty : fieldOrder,
                    FrameRate = Rate(Text(stream, "avg_frame_rate")) is > 0 and var average ? average : Rate(Text(stream, "r_frame_rate")),
                };
            }
            else if (type == "subtitle")
            {
                var track = new SubtitleTrack
                {
                    Codec = Text(stream, "codec_name"),
                    Language = stream.TryGetProperty("tags", out var tags) ? Text(tags, "language") : string.Empty,
                    Pid = Convert.ToInt32(Text(stream, "id"), 16),
                };
                // Only image subtitle tracks get a canvas; when DisplaySize finds none, the canvas
                // fields stay unset.
                if (track.IsImage && DvbSubtitles.DisplaySize(prebuffer, length, track.Pid) is { } size)
                {
                    (track.CanvasWidth, track.CanvasHeight) = size;
                }

                subtitles.Add(track);
            }
        }

        // Subtitle tracks are kept only when a video stream was found; with no video the result is
        // null even if subtitles exist.
        if (profile != null)
        {
            profile.Subtitles = subtitles;
            profile.ProbedAt = DateTimeOffset.UtcNow;
        }

        return profile;
    }

    /// <summary>
    /// A missing property or a value that is not a JSON string both give an empty string, never
    /// null.
    /// </summary>
    private static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

    private static double Rate(string value)
    {
        // "30000/1001" gives about 29.97. Text that is not of the form a/b, does not parse, or has
        // a denominator of zero or less gives 0.
        var parts = value.Split('/');
        return parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den)
            && den > 0 ? num / den : 0;
    }

    /// <summary>Opreste procesul si copiii lui; un proces deja oprit se ignora.</summary>
    public static void TryKill(Process process)
    {
        // HasExited throws InvalidOperationException for a process that was never started. A
        // process that exits between the check and Kill is covered by the same catch.
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException)
        {
        }
    }
}
