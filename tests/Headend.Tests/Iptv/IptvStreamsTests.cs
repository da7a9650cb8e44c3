/*
 * Exercises IptvStreams against a LocalHttp server on loopback. CheckAsync answers null for a
 * playable stream and a reason string otherwise, and OpenAsync passes TS through with the
 * channel's referrer and user agent and remuxes HLS through ffmpeg. Each test reconfigures the
 * plugin with TestPlugin.Create, because the LAN-source switch decides whether loopback is
 * reachable at all. The HLS parts need ffmpeg at /usr/bin/ffmpeg.
 */
using System.Diagnostics;
using Headend.Iptv;
using Headend.Net;
using Headend.Tests.Support;
using Headend.Transcode;
using Xunit;

namespace Headend.Tests.Iptv;

public class IptvStreamsTests
{
    [Fact]
    public async Task Check_GivesNullForMedia_AndTheReasonOtherwise()
    {
        using var http = new LocalHttp();
        http.Routes["/media.m3u8"] = (200, "application/vnd.apple.mpegurl", "#EXTM3U\n#EXT-X-TARGETDURATION:2\n#EXTINF:2,\nseg1.ts\n"u8.ToArray());
        http.Routes["/master.m3u8"] = (200, "application/x-mpegurl", "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=1\nmedia.m3u8\n"u8.ToArray());
        http.Routes["/empty.m3u8"] = (200, "application/x-mpegurl", "#EXTM3U\n#EXT-X-ENDLIST\n"u8.ToArray());
        http.Routes["/ts"] = (200, "video/mp2t", LocalHttp.Ts);
        http.Routes["/page"] = (200, "text/html", "<html><body>Not here</body></html>"u8.ToArray());
        // Local addresses are refused until "IPTV sources on the local network" is on.
        TestPlugin.Create(c => c.IptvAllowLanSources = false);
        // StartsWith lets the refusal text carry more after the standard SafeHttp.Refused message
        // for 127.0.0.1.
        Assert.StartsWith(SafeHttp.Refused("127.0.0.1"), await IptvStreams.CheckAsync(new IptvChannel { Url = http.Url + "ts" }, CancellationToken.None));
        TestPlugin.Create(c => c.IptvAllowLanSources = true);

        // "master.m3u8" passes by following its variant to the media playlist. "dead" has no
        // route, so the server answers 404.
        foreach (var (path, expected) in new[]
        {
            ("media.m3u8", null), ("master.m3u8", null), ("ts", null), ("empty.m3u8", "The HLS playlist lists no segments."),
            ("page", "The answer is not a video stream (text/html)."), ("dead", "HTTP 404"),
        })
        {
            Assert.Equal(expected, await IptvStreams.CheckAsync(new IptvChannel { Url = http.Url + path }, CancellationToken.None));
        }

    }

    [Fact]
    public async Task Open_PassesTsWithReferrerAndUserAgent_AndRemuxesHls()
    {
        var segment = Path.Combine(TestPlugin.Folder, "seg.ts");
        // ffmpeg generates one second of test pattern as MPEG-2 in a TS file, giving the playlist
        // a real segment to remux.
        using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=64x48:rate=10", "-t", "1", "-c:v", "mpeg2video", "-f", "mpegts", segment]))
        {
            // Waiting for exit makes sure the file is complete before it is read into the route.
            await ffmpeg.WaitForExitAsync();
        }

        using var http = new LocalHttp();
        http.Routes["/ts"] = (200, "video/mp2t", LocalHttp.Ts);
        http.Routes["/seg.ts"] = (200, "video/mp2t", File.ReadAllBytes(segment));
        http.Routes["/v.m3u8"] = (200, "application/vnd.apple.mpegurl",
            "#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:1\n#EXTINF:1.0,\nseg.ts\n#EXT-X-ENDLIST\n"u8.ToArray());
        TestPlugin.Create(c => c.IptvAllowLanSources = true);
        var tools = new FfmpegTools("/usr/bin/ffmpeg");

        using (var ts = await IptvStreams.OpenAsync(new IptvChannel { Url = http.Url + "ts", Referrer = "http://ref/", UserAgent = "HeadendTest" }, tools, CancellationToken.None))
        {
            Assert.Equal(LocalHttp.Ts, await ts.Content.ReadAsByteArrayAsync());
            // Seen records request headers per path; the referrer goes out under the HTTP header
            // name Referer.
            Assert.Equal(("http://ref/", "HeadendTest"), (http.Seen["/ts"]["Referer"], http.Seen["/ts"]["User-Agent"]));
        }

        using var hls = await IptvStreams.OpenAsync(new IptvChannel { Url = http.Url + "v.m3u8" }, tools, CancellationToken.None);
        var body = await hls.Content.ReadAsByteArrayAsync();
        // TS packets are 188 bytes, each starting with the sync byte 0x47. Checking bytes 0 and
        // 188 confirms at least two aligned packets.
        Assert.True(body.Length > 188 && body[0] == 0x47 && body[188] == 0x47);
        Assert.True(http.Seen.ContainsKey("/seg.ts"));

        // What the playlist lists passes the same guard before ffmpeg asks for it: the user's own playlist host is
        // followed, a segment that a variant puts on another local address is refused.
        TestPlugin.Create(c => c.IptvPlaylists = http.Url + "list.m3u");
        http.Routes["/master.m3u8"] = (200, "application/vnd.apple.mpegurl", "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=1\nlocal.m3u8\n"u8.ToArray());
        http.Routes["/local.m3u8"] = (200, "application/vnd.apple.mpegurl",
            System.Text.Encoding.UTF8.GetBytes("#EXTM3U\n#EXT-X-TARGETDURATION:1\n#EXTINF:1.0,\n" + http.Url.Replace("127.0.0.1", "localhost") + "seg.ts\n"));
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => IptvStreams.OpenAsync(new IptvChannel { Url = http.Url + "master.m3u8" }, tools, CancellationToken.None));
        Assert.Equal(SafeHttp.Refused("localhost"), refused.Message);
    }
}
