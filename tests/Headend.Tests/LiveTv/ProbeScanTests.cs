/*
 * Tests the live-TV pipeline on a generated SD transport stream. The stream is opened through the
 * shared StreamBroker and probed with ffprobe. Upscaler then re-encodes it to 1080p h264 through
 * the stubs/gpu-ffmpeg script, and the result is probed again. A second test runs a ChannelScanner
 * round over the SD channel and a channel that stalls after one packet, waits until the scanner
 * holds the stalled channel's session, and checks that YieldAsync ends the round, caches the SD
 * profile and frees the session. A theory checks which media source ids get FastStartMiddleware's
 * segment hints.
 */
using System.Diagnostics;
using Headend.LiveTv;
using Headend.Tests.Support;
using Headend.Transcode;
using MediaBrowser.Controller.LiveTv;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Headend.Tests.LiveTv;

/// <summary>An SD channel from Debian's ffmpeg: probed, upscaled through the GPU stand-in, scanned at night; FastStart's hints.</summary>
public sealed class ProbeScanTests : IDisposable
{
    /// <summary>
    /// Built once, on first use: ffmpeg writes two seconds of a 720x576, 25 fps interlaced MPEG-2
    /// test pattern with MP2 audio as MPEG-TS into the plugin folder. Every request for any path
    /// other than "stall" serves these bytes.
    /// </summary>
    private static readonly Lazy<byte[]> Sd = new(() =>
    {
        string path = Path.Combine(TestPlugin.Folder, "sd.ts");
        var ffmpeg = new ProcessStartInfo("ffmpeg");
        foreach (var a in "-loglevel error -y -f lavfi -i testsrc=size=720x576:rate=25 -f lavfi -i sine -t 2 -c:v mpeg2video -flags +ilme+ildct -top 1 -aspect 16:9 -b:v 2M -g 12 -c:a mp2 -f mpegts".Split(' '))
            ffmpeg.ArgumentList.Add(a);
        ffmpeg.ArgumentList.Add(path);
        // WaitForExit blocks until ffmpeg has finished writing, so ReadAllBytes reads the complete
        // file.
        Process.Start(ffmpeg)!.WaitForExit();
        return File.ReadAllBytes(path);
    });

    /// <summary>
    /// Looks for stubs/gpu-ffmpeg in the test output folder and up to seven parent folders, taking
    /// the nearest; First throws if none has it.
    /// </summary>
    private static readonly string Stub = Path.Combine(
        Enumerable.Range(0, 8).Select(up => Path.Combine([AppContext.BaseDirectory, .. Enumerable.Repeat("..", up)]))
            .First(d => File.Exists(Path.Combine(d, "stubs", "gpu-ffmpeg"))), "stubs", "gpu-ffmpeg");

    /// <summary>
    /// The script takes the place of the ffmpeg binary, while probing uses the system ffprobe, so
    /// only encoding goes through the script.
    /// </summary>
    private readonly FfmpegTools _tools = new(Stub, "/usr/bin/ffprobe");
    /// <summary>
    /// Path "stall" writes TsServer.Packets(0, 1), flushes it, then holds the connection open until
    /// cancelled, so the open succeeds but no more data arrives; any other path gets the whole SD
    /// file.
    /// </summary>
    private readonly TsServer _server = new((path, output, ct) => path == "stall"
        ? output.WriteAsync(TsServer.Packets(0, 1), ct).AsTask().ContinueWith(_ => output.FlushAsync(ct)).Unwrap().ContinueWith(_ => Task.Delay(Timeout.Infinite, ct)).Unwrap()
        : output.WriteAsync(Sd.Value, ct).AsTask());

    private Task<OpenedStream> OpenSd() => StreamBroker.Instance.OpenStreamAsync(
        "SD", _server.Open("sd"), TimeSpan.FromSeconds(5), TimeSpan.Zero, CancellationToken.None, null, TimeSpan.Zero);

    [Fact]
    public async Task SdChannelIsProbedAndUpscaledThroughTheGpuStandIn()
    {
        var raw = await OpenSd();
        // ProbeAsync sees only raw.Prebuffer up to PrebufferLength, so EnsureProbeDataAsync fills
        // it first.
        await HeadendTunerHost.EnsureProbeDataAsync(raw, CancellationToken.None);
        var sd = await StreamProber.ProbeAsync(_tools, raw.Prebuffer, raw.PrebufferLength, CancellationToken.None);
        Assert.NotNull(sd);
        // These values follow from the ffmpeg arguments: 720x576 at 25 fps, -top 1 gives field
        // order tt, and a 16:9 display on 720x576 gives a sample aspect of 16/9 × 576/720 = 64/45.
        Assert.Equal((720, 576, "mpeg2video", "tt", 25.0, "64:45"), (sd.Width, sd.Height, sd.Codec, sd.FieldOrder, sd.FrameRate, sd.SampleAspectRatio));
        Assert.Empty(sd.Subtitles!);
        // 1880 zero bytes is ten packet lengths; ProbeAsync returns null for it rather than
        // throwing.
        Assert.Null(await StreamProber.ProbeAsync(_tools, new byte[1880], 1880, CancellationToken.None)); // ffprobe answers {} for what it cannot read

        var plan = new UpscalePlan(1920, 1080, false, 4000, true, null, true);
        // Upscaler reads from raw, the already opened SD stream, with arguments built from the
        // plan and the probed SD profile.
        using var hd = await Upscaler.StartAsync(_tools, raw, Upscaler.BuildArguments(plan, sd, new PluginConfiguration()), TimeSpan.FromSeconds(20), CancellationToken.None);
        // The count is 1 while hd is undisposed; the using declaration ends the session when the
        // test returns.
        Assert.Equal(1, Upscaler.ActiveSessions);
        await HeadendTunerHost.EnsureProbeDataAsync(hd!, CancellationToken.None);
        var up = await StreamProber.ProbeAsync(_tools, hd!.Prebuffer, hd.PrebufferLength, CancellationToken.None);
        // The output is probed the same way as the input, prebuffer first.
        Assert.Equal((1920, 1080, "h264"), (up!.Width, up.Height, up.Codec));
    }

    [Fact]
    public async Task ScanProbesIntoTheCacheAndYieldsToAViewer()
    {
        // A scan window from hour 0 to 24 lets the round run at any time of day.
        TestPlugin.Create(c => { c.ChannelScanStartHour = 0; c.ChannelScanEndHour = 24; });
        var scanner = new ChannelScanner(Fake<ILiveTvManager>.Of(), NullLoggerFactory.Instance);
        // StreamBroker.Instance is shared across tests, so sessions are compared against this
        // baseline rather than zero.
        int before = StreamBroker.Instance.ActiveSessions;
        // The SD channel is listed before the stalling one, so it has been scanned by the time the
        // stall channel holds a session.
        var round = scanner.ScanAsync([new("scan-sd", "SD", _server.Open("sd")), new("scan-stall", "Stall", _server.Open("stall"))], _tools);

        var clock = Stopwatch.StartNew();
        // Polls every 20 ms, for up to ten seconds, until the scanner is on Stall and the broker
        // holds an extra session. On timeout the loop just ends, and the asserts below catch it.
        while (!(scanner.Status.Current == "Stall" && StreamBroker.Instance.ActiveSessions > before) && clock.Elapsed < TimeSpan.FromSeconds(10))
            await Task.Delay(20);
        // Once YieldAsync finishes, within two seconds, the round must be complete, one channel
        // counted, the stop reason must name the viewer, and the stalled session must be released.
        await scanner.YieldAsync().WaitAsync(TimeSpan.FromSeconds(2));

        Assert.True(round.IsCompleted);
        Assert.Equal((false, 1, "gave the tuner to a viewer"), (scanner.Status.Running, scanner.Status.ScannedLastRun, scanner.Status.LastStop));
        // Peek reads the cached profile for scan-sd; its height is the SD source's 576.
        Assert.Equal(576, StreamProfileCache.Peek("scan-sd")?.Height);
        Assert.Equal(before, StreamBroker.Instance.ActiveSessions);
    }

    [Theory]
    [InlineData("headend_t1_a", true)]
    [InlineData("m3u_x", false)]
    public void FastStartHintsOnlyHeadendPlaylists(string source, bool hinted)
    {
        // The two cases differ only in MediaSourceId on a request for an HLS master playlist.
        var request = new DefaultHttpContext().Request;
        request.Path = "/videos/abc/master.m3u8";
        request.QueryString = new QueryString("?MediaSourceId=" + source);
        FastStartMiddleware.Apply(request, new PluginConfiguration { LiveSegmentSeconds = 2 });
        // The check is a substring match, so it tests only whether the hint pair was appended.
        Assert.Equal(hinted, request.QueryString.Value!.Contains("SegmentLength=2&MinSegments=1"));
    }

    /// <summary>
    /// Only the server is disposed; the static Sd bytes and Stub path remain for later tests.
    /// </summary>
    public void Dispose() => _server.Dispose();
}
