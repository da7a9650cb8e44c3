/*
 * Checks that HeadendHistory keeps recorded channel starts across dispose and reload, and that a
 * corrupt history file loads as empty. Also checks that LimitedStream refuses content past its
 * byte cap, whether read from HTTP content or from a file.
 */
using System.Net;
using Headend.Monitoring;
using Headend.Net;
using Headend.Tests.Support;
using Microsoft.Extensions.Logging.Abstractions;

namespace Headend.Tests.Platform;

public class HistoryAndLimitsTests
{
    [Fact]
    public async Task ChannelStartsSurviveARestartAndAnUnreadableFileStartsEmpty()
    {
        var plugin = TestPlugin.Create();
        // RecordStart is static, and the entry reaches disk when an instance is disposed. The
        // start recorded after that dispose is gone after the reload.
        HeadendHistory.RecordStart("TVR 1", "rece", TimeSpan.FromSeconds(2));
        new HeadendHistory(NullLoggerFactory.Instance).Dispose(); // saves
        HeadendHistory.RecordStart("never saved", "rece", TimeSpan.Zero);

        var restarted = new HeadendHistory(NullLoggerFactory.Instance);
        await restarted.StartAsync(CancellationToken.None);
        var starts = HeadendHistory.Snapshot().Starts;
        // Filtered to the two test channels, because the history is static state that other tests
        // may also fill.
        Assert.Equal(["TVR 1"], starts.Select(s => s.Channel).Where(c => c is "TVR 1" or "never saved"));

        await restarted.StopAsync(CancellationToken.None);
        // history.json in the plugin data folder is the file a started instance reads, and
        // unparsable text there yields no starts.
        File.WriteAllText(Path.Combine(plugin.DataFolderPath, "history.json"), "{ not json");
        var broken = new HeadendHistory(NullLoggerFactory.Instance);
        await broken.StartAsync(CancellationToken.None);
        Assert.Empty(HeadendHistory.Snapshot().Starts);
        await broken.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task APlaylistOrGuideLargerThanItsCapIsRefused()
    {
        // 5000 bytes with no declared length against a 4096 cap throw IOException. Exactly 4096
        // bytes are read in full.
        var body = new StreamContent(new MemoryStream(new byte[5000])); // no Content-Length check to lean on
        body.Headers.ContentLength = null;
        await Assert.ThrowsAsync<IOException>(() => LimitedStream.ReadStringAsync(body, 4096, CancellationToken.None));
        Assert.Equal(4096, (await LimitedStream.ReadStringAsync(new ByteArrayContent(new byte[4096]), 4096, CancellationToken.None)).Length);

        var playlist = Path.Combine(TestPlugin.Folder, "big.m3u");
        // 8 + 5000 characters, over the 4096 cap.
        File.WriteAllText(playlist, "#EXTM3U\n" + new string('x', 5000));
        await Assert.ThrowsAsync<IOException>(() => LimitedStream.ReadFileAsync(playlist, 4096, CancellationToken.None));
    }
}
