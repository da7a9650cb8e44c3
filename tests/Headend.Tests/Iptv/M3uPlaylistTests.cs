/*
 * Checks M3uPlaylist.Parse. An #EXTINF line gives the title and tvg attributes, #EXTVLCOPT lines
 * add referrer and user agent, and the next URL line completes the entry. Of the sample, only two
 * entries are expected: those with no URL, an empty title or a non-URL line are dropped, and so is
 * a URL without an #EXTINF.
 */
using Headend.Iptv;
using Xunit;

namespace Headend.Tests.Iptv;

public class M3uPlaylistTests
{
    [Fact]
    public void Parse_ReadsAttributesAndOptions_SkipsBrokenEntries()
    {
        var entries = M3uPlaylist.Parse("""
            #EXTM3U x-tvg-url="http://guide"
            #EXTINF:-1 tvg-id="ProTV.ro@HD" tvg-logo="http://l/p.png" group-title="General, Romania",Pro TV (1080p)
            #EXTVLCOPT:http-referrer=http://ref/
            #EXTVLCOPT:http-user-agent=Mozilla/5.0 (X)
            http://s/protv.m3u8
            #EXTINF:-1 tvg-id="NoUrl.ro",No URL
            #EXTINF:-1 tvg-id="NoTitle.ro",
            http://s/notitle.ts
            http://s/orphan.ts
            #EXTINF:-1,Bare
            not a url
            #EXTINF:-1,Plain
            http://s/plain.ts
            """).ToList();

        // Entries compare by value. Missing attributes are null, and a comma inside a quoted
        // group-title stays part of it.
        Assert.Equal(
            [
                new M3uEntry("Pro TV (1080p)", "http://s/protv.m3u8", "ProTV.ro@HD", "http://l/p.png", "General, Romania", "http://ref/", "Mozilla/5.0 (X)"),
                new M3uEntry("Plain", "http://s/plain.ts", null, null, null, null, null),
            ],
            entries);
    }
}
