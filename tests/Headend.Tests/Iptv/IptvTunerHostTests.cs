/*
 * Opens one internet channel twice through IptvTunerHost and checks that both viewers read from
 * one shared live feed backed by a single upstream connection. TsServer streams live TS, and the
 * catalogue holds that one channel. Each viewer reads one packet, and closing both viewers plus
 * all feeds must leave LiveFeeds empty for later tests.
 */
using Headend.Iptv;
using Headend.LiveTv;
using Headend.Tests.Support;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.MediaEncoding;
using MediaBrowser.Model.LiveTv;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Headend.Tests.Iptv;

public class IptvTunerHostTests
{
    [Fact]
    public async Task InternetChannelPlays_SharedBetweenViewers()
    {
        using var server = new TsServer((_, output, ct) => TsServer.Live(output, ct));
        TestPlugin.Create(c => { c.IptvAllowLanSources = true; c.UpscaleEnabled = false; c.JoinBufferSeconds = 1; c.FfmpegPath = "/usr/bin/ffmpeg"; });
        IptvCatalog.Save(new IptvData { Channels = [new IptvChannel { Id = "iptv_test_ro", Name = "Test TV", Url = server.Url + "live" }] });
        var appHost = Fake<IServerApplicationHost>.Of(("GetApiUrlForLocalAccess", _ => "http://127.0.0.1:8096"));
        _ = new HeadendTunerHost(Fake<IServerConfigurationManager>.Of(), appHost, Fake<IMediaSourceManager>.Of(), Fake<IMediaEncoder>.Of(), NullLogger<HeadendTunerHost>.Instance);
        var host = new IptvTunerHost(Fake<IServerConfigurationManager>.Of(), appHost, Fake<IMediaSourceManager>.Of(), NullLogger<IptvTunerHost>.Instance);
        var tuner = IptvTunerHost.CreateDefaultConfiguration();
        tuner.Id = "iptv";
        // TunerChannelId must equal the catalogue id for the host to find the channel's URL.
        var channel = new ChannelInfo { Name = "Test TV", TunerChannelId = "iptv_test_ro" };
        var modes = new List<string>();

        // modes.Add receives the mode text reported on opening; across the two opens exactly one
        // report is expected.
        var first = await host.OpenPreparedAsync(tuner, channel, modes.Add, CancellationToken.None);
        var second = await host.OpenPreparedAsync(tuner, channel, modes.Add, CancellationToken.None);
        try
        {
            foreach (var viewer in new[] { first, second })
            {
                var packet = new byte[188];
                // The five-second limit turns a stalled feed into a failure instead of a hung
                // test.
                await viewer.GetStream().ReadExactlyAsync(packet).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
                Assert.Equal(0x47, packet[0]);
            }

            var feed = Assert.Single(LiveFeeds.All);
            // Feeds are keyed by tuner id, a bar, then the channel id.
            Assert.Equal(("iptv|iptv_test_ro", 2), (feed.Key, feed.Viewers));
            Assert.Equal(["internet, partajat"], modes);
            // One upstream connection shows that the second viewer joined the existing feed
            // instead of opening its own.
            Assert.Equal(1, server.Connections);
        }
        finally
        {
            await first.Close();
            await second.Close();
            // LiveFeeds is static, so every remaining feed is closed explicitly before checking
            // that it is empty.
            await Task.WhenAll(LiveFeeds.All.Select(f => f.CloseAsync("test")));
        }

        Assert.Empty(LiveFeeds.All);
    }
}
