/*
 * Runs IptvSync.RefreshAsync end to end on a local M3U file plus cached iptv-org data, with both
 * pointing at LocalHttp and LAN sources allowed. It then checks the merged channel list, the probe
 * error of a dead channel, which channels resolve as visible, and the stored logo.
 */
using Headend.Iptv;
using Headend.Tests.Support;
using MediaBrowser.Controller.LiveTv;
using Microsoft.Extensions.Logging.Abstractions;
using SkiaSharp;
using Xunit;

namespace Headend.Tests.Iptv;

public class IptvSyncTests
{
    [Fact]
    public async Task Refresh_FromLocalM3uAndIptvOrgData_BuildsTheChannelList()
    {
        using var http = new LocalHttp();
        http.Routes["/live.m3u8"] = (200, "application/vnd.apple.mpegurl", "#EXTM3U\n#EXTINF:2,\nseg.ts\n"u8.ToArray());
        http.Routes["/ts"] = (200, "video/mp2t", LocalHttp.Ts);
        // A 300x100 transparent image with a red rectangle in its middle. The stored logo is
        // expected at 220x132, not at the downloaded size.
        http.Routes["/logo.png"] = (200, "image/png", LocalHttp.Image(300, 100, SKColors.Transparent, new SKRect(100, 20, 200, 80), SKColors.Red));
        var m3u = Path.Combine(TestPlugin.Folder, "list.m3u");
        // "Kanal D (720p)" is expected as "Kanal D", so the quality suffix is dropped from names.
        File.WriteAllText(m3u, $"#EXTM3U\n#EXTINF:-1 tvg-id=\"KanalD.ro\" tvg-logo=\"{http.Url}logo.png\",Kanal D (720p)\n{http.Url}ts\n"
            + $"#EXTINF:-1 tvg-id=\"Gone.ro\",Gone TV\n{http.Url}dead\n");
        var settings = TestPlugin.Create(c => { c.IptvAllowLanSources = true; c.IptvOrgCountries = "RO"; c.IptvPlaylists = m3u; }).Configuration;
        IptvOrgCatalogTests.WriteCache(
            """[{"id":"ProTV.ro","name":"Pro TV","country":"RO","categories":["general"]}]""",
            $$"""[{"channel":"ProTV.ro","url":"{{http.Url}}live.m3u8"}]""");
        // An empty catalogue is saved first, so channels from earlier tests do not carry over.
        IptvCatalog.Save(new IptvData());
        TestPlugin.LiveTv.TunerHosts = []; // no receiver channels to mark duplicates of

        await new IptvSync(Fake<ILiveTvManager>.Of(), NullLoggerFactory.Instance).RefreshAsync(CancellationToken.None);

        // The list is expected sorted by name, and the dead channel stays listed with its error.
        Assert.Equal(["Gone TV", "Kanal D", "Pro TV"], IptvCatalog.Data.Channels.Select(c => c.Name));
        Assert.Equal("HTTP 404", IptvCatalog.Get("iptv_gone_ro")!.LastError);
        // Ids are "iptv_" plus the lower-cased tvg id with the dot as underscore (KanalD.ro gives
        // iptv_kanald_ro). The dead channel is not among the visible ones.
        Assert.Equal(["iptv_kanald_ro", "iptv_protv_ro"], IptvCatalog.Resolve(settings).Where(c => c.Visible).Select(c => c.Source.Id));
        using var logo = SKBitmap.Decode(IptvCatalog.LogoPath("iptv_kanald_ro"));
        Assert.Equal((220, 132), (logo.Width, logo.Height));
    }
}
