/*
 * Tests HeadendTunerHost, StreamBroker and LiveFeed against a local TsServer whose paths behave
 * three ways: "silent" never writes, "file" writes 3000 packets and ends, and any other path
 * streams live packets. The constructor writes short buffer settings and builds a host whose fake
 * IMediaSourceManager records each CloseLiveStream id. Open wraps OpenPreparedAsync for the
 * one-tuner box t1. The tests cover a refused silent receiver, prebuffer-then-body reads, shared
 * and warm feeds, tuner contention between multiplexes, joining behind the live edge, cancellation
 * during the startup buffer, LiveFeed reconnects and the adult PIN refusal. Dispose closes every
 * feed left in the process-wide LiveFeeds.All.
 */
using Headend.Adult;
using Headend.Iptv;
using Headend.LiveTv;
using Headend.Tests.Support;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.MediaEncoding;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.LiveTv;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Headend.Tests.LiveTv;

/// <summary>Opening channels behind the licence gate: broker, shared and warm feeds, tuner plan, live streams.</summary>
public sealed class WatchingTests : IDisposable
{
    /// <summary>
    /// TunerCount 1 means a second multiplex must compete for the single tuner.
    /// </summary>
    private static readonly TunerHostInfo Tuner = new() { Id = "t1", FriendlyName = "Box", TunerCount = 1 };
    private readonly TsServer _server = new((path, output, ct) => path switch
    {
        "silent" => Task.Delay(Timeout.Infinite, ct),
        "file" => output.WriteAsync(TsServer.Packets(0, 3000), ct).AsTask(),
        _ => TsServer.Live(output, ct),
    });
    /// <summary>
    /// Ids passed to CloseLiveStream, in call order; the unclaimed-stream test expects exactly one.
    /// </summary>
    private readonly List<string> _closedByJellyfin = [];
    private readonly HeadendTunerHost _host;

    public WatchingTests()
    {
        // No startup buffer and one-second join and unclaimed limits keep the tests short; the
        // 1500 ms waits below are sized to pass these one-second limits.
        TestPlugin.Create(c => { c.HeadendStartupBufferSeconds = 0; c.JoinBufferSeconds = 1; c.UnclaimedStreamSeconds = 1; });
        _host = new HeadendTunerHost(
            Fake<IServerConfigurationManager>.Of(),
            Fake<IServerApplicationHost>.Of(("GetApiUrlForLocalAccess", _ => "http://127.0.0.1:8096")),
            Fake<IMediaSourceManager>.Of(("CloseLiveStream", a => { _closedByJellyfin.Add((string)a[0]!); return Task.CompletedTask; })),
            Fake<IMediaEncoder>.Of(),
            NullLogger<HeadendTunerHost>.Instance);
    }

    /// <summary>
    /// The channel id is also the TsServer path, so "a", "b" and "c" all get the live source; mode
    /// defaults to a callback that ignores the reported mode.
    /// </summary>
    private Task<ILiveStream> Open(string id, string mux, Action<string>? mode = null, params string[] tags)
        => _host.OpenPreparedAsync(Tuner, new ChannelInfo { Name = id, TunerChannelId = id, Tags = tags }, mux, _server.Open(id),
            TimeSpan.FromSeconds(5), null, mode ?? (_ => { }), CancellationToken.None);

    /// <summary>
    /// Reads exactly one 188-byte packet within five seconds and returns the 64-bit value after its
    /// 4-byte header. The tests compare that value with packet counts: 0 at the start of a feed,
    /// higher when joining later.
    /// </summary>
    private static async Task<long> FirstPacket(ILiveStream stream)
    {
        var packet = new byte[188];
        await stream.GetStream().ReadExactlyAsync(packet).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        return BitConverter.ToInt64(packet, 4);
    }

    [Fact]
    public async Task BrokerRefusesASilentReceiverAndReopensALiveOne()
    {
        var broker = StreamBroker.Instance;
        // A receiver that sends nothing within 500 ms is refused with a LiveTvConflictException,
        // whose message names the receiver and the likely causes.
        var ex = await Assert.ThrowsAsync<LiveTvConflictException>(() => broker.OpenStreamAsync(
            "X", _server.Open("silent"), TimeSpan.FromMilliseconds(500), TimeSpan.Zero, CancellationToken.None, null, TimeSpan.Zero));
        Assert.Contains("The receiver", ex.Message);
        Assert.Contains("tuner busy or no signal", ex.Message);

        int before = broker.ActiveSessions;
        // ReopenAsync adds one broker session for the life of the returned handle; disposing it at
        // the end of the block brings the count back to the baseline.
        using (var again = await broker.ReopenAsync("X", _server.Open("live"), TimeSpan.FromSeconds(2), null, CancellationToken.None))
        {
            Assert.Equal(before + 1, broker.ActiveSessions);
        }

        Assert.Equal(before, broker.ActiveSessions);
    }

    [Fact]
    public async Task StreamGivesThePrebufferThenTheBody()
    {
        // The prebuffer is non-empty, yet Stream still yields every byte from the start, so the
        // prebuffered bytes are replayed before the rest rather than skipped.
        using var opened = await StreamBroker.Instance.OpenStreamAsync(
            "F", _server.Open("file"), TimeSpan.FromSeconds(2), TimeSpan.Zero, CancellationToken.None, null, TimeSpan.Zero);
        Assert.True(opened.PrebufferLength > 0);
        var all = new MemoryStream();
        await opened.Stream.CopyToAsync(all);
        Assert.Equal(TsServer.Packets(0, 3000), all.ToArray());
    }

    [Fact]
    public async Task SecondViewerSharesAndAClosedChannelStaysWarm()
    {
        var modes = new List<string>();
        // The adult tag on the first open marks the feed adult. The second open of the same
        // channel and multiplex joins that feed, giving one feed with two viewers.
        var first = await Open("a", "m1", modes.Add, "headend-adult");
        var second = await Open("a", "m1", modes.Add);
        var feed = Assert.Single(LiveFeeds.All);
        Assert.Equal(("m1", true, 2), (feed.Mux, feed.Adult, feed.Viewers));

        await first.Close();
        await second.Close();
        // With both viewers closed, the feed is kept warm rather than disposed, and WarmSince
        // records it.
        Assert.NotNull(feed.WarmSince);

        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Reopening the warm channel must take under a second and open no new connection: one
        // connection is counted across all three opens.
        await Open("a", "m1", modes.Add);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(1));
        // Three opens leave exactly two mode reports, in this order.
        Assert.Equal(["partajat", "cald"], modes);
        Assert.Equal(1, _server.Connections);
    }

    [Fact]
    public async Task AnotherMultiplexWaitsForAWarmChannelToGiveWay()
    {
        var a = await Open("a", "m1");
        var c = await Open("c", "m1"); // same multiplex: same tuner
        // a and c share m1 and so one tuner; b on m2 needs a second tuner that TunerCount 1 does
        // not provide, so it is refused while both viewers watch.
        var busy = await Assert.ThrowsAsync<LiveTvConflictException>(() => Open("b", "m2"));
        Assert.Contains("all 1 tuners are busy", busy.Message);

        await a.Close();
        await c.Close(); // WarmChannelMax 1: the older warm channel goes
        // Only c, the later channel to go warm, stays in LiveFeeds.All, keyed by tuner id and
        // channel id.
        Assert.Equal("t1|c", Assert.Single(LiveFeeds.All).Key);

        // With no viewers left, the warm feed gives way: b opens on m2 and replaces c as the only
        // feed.
        await Open("b", "m2");
        Assert.Equal("t1|b", Assert.Single(LiveFeeds.All).Key);
    }

    [Fact]
    public async Task LiveStreamJoinsBehindTheEdgeClosesUnclaimedAndReleasesWarm()
    {
        var first = await Open("a", "m1");
        // The media source path is the local API URL from GetApiUrlForLocalAccess plus
        // LiveStreamFiles and the stream's UniqueId.
        Assert.Equal("http://127.0.0.1:8096/LiveTv/LiveStreamFiles/" + first.UniqueId + "/stream.ts", first.MediaSource.Path);
        // The first viewer starts at packet 0, the start of the feed.
        Assert.Equal(0, await FirstPacket(first));

        // After 1.5 s the feed has run past the one-second join buffer, so a new viewer no longer
        // starts at packet 0.
        await Task.Delay(1500);
        var feed = Assert.Single(LiveFeeds.All);
        var second = await Open("a", "m1");
        long joined = await FirstPacket(second);
        // perSecond is the average packet rate since the feed started.
        double perSecond = feed.TotalBytes / 188.0 / (DateTimeOffset.UtcNow - feed.Started).TotalSeconds;
        // The join point must sit between half a second and three seconds of packets behind the
        // edge. For example, at 1000 packets per second with 2000 packets received, 2000 - joined
        // must be 500 to 3000.
        Assert.InRange(feed.TotalBytes / 188 - joined, (long)(perSecond / 2), (long)(perSecond * 3));

        var unclaimed = await Open("a", "m1");
        // This stream is never read. Once its LiveStreamId is set, waiting past the one-second
        // unclaimed limit makes the host close it through IMediaSourceManager by that id, and it
        // does not count as a viewer.
        unclaimed.MediaSource.LiveStreamId = "never-read";
        await Task.Delay(1500);
        Assert.Equal(["never-read"], _closedByJellyfin);
        Assert.Equal(2, feed.Viewers);

        await first.Close();
        await second.Close();
        // Closing the two readers leaves the feed warm again and not disposed.
        Assert.True(feed.WarmSince != null && !feed.Disposed);
    }

    [Fact]
    public async Task AnOpenGivenUpDuringTheStartupBufferLeavesNoFeedBehind()
    {
        // A five-second startup buffer leaves the open still waiting when the token is cancelled.
        TestPlugin.Create(c => c.HeadendStartupBufferSeconds = 5);
        using var giveUp = new CancellationTokenSource();
        // The task waits, at most five seconds, until some feed has received bytes, then cancels
        // the open's token.
        _ = Task.Run(() => { SpinWait.SpinUntil(() => LiveFeeds.All.Any(f => f.TotalBytes > 0), TimeSpan.FromSeconds(5)); giveUp.Cancel(); }); // while it buffers

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _host.OpenPreparedAsync(Tuner, new ChannelInfo { Name = "a", TunerChannelId = "a" }, "m1",
            _server.Open("a"), TimeSpan.FromSeconds(5), null, _ => { }, giveUp.Token));

        // The cancelled open must not leave its half-started feed in LiveFeeds.All.
        Assert.Empty(LiveFeeds.All);
    }

    /// <summary>A source of <paramref name="packets"/> packets that then ends, as a dropped connection does.</summary>
    private static OpenedStream Ending(int packets, IDisposable? owner = null)
        => new(new MemoryStream(TsServer.Packets(0, packets)), [], 0, owner);

    [Fact]
    public async Task AReaderThatReachedTheEndOfAFileIsToldOnceTheReconnectCompletesIt()
    {
        // The first source ends after 10 packets, and the reconnect callback supplies a 20-packet
        // source; the ring folder holds the feed's numbered files.
        var feed = new LiveFeed("t1|r", "t1", "r", Path.Combine(TestPlugin.Folder, "ring-r"), Ending(10), _ => Task.FromResult(Ending(20)), NullLogger.Instance);
        feed.Start();
        var completed = new List<int>();
        // Read copies from a byte offset, accepts every write, and records the Number of each file
        // reported as complete.
        Task Read(long offset) => feed.CopyToAsync(0, offset, (_, _) => ValueTask.FromResult(true), f => completed.Add(f.Number), CancellationToken.None);
        try
        {
            // 10 × 188 bytes means the whole first source has been taken into the feed.
            Assert.True(SpinWait.SpinUntil(() => feed.TotalBytes == 10 * 188, TimeSpan.FromSeconds(5)));
            await Read(0); // up to the live edge of the first file
            Assert.Empty(completed);

            // Once the reconnect has moved the feed to file 1, a read from the old edge reaches
            // the end of file 0, which is reported complete exactly once.
            Assert.True(SpinWait.SpinUntil(() => feed.CurrentFile?.EndsWith("0000001.ts") == true, TimeSpan.FromSeconds(10)));
            await Read(10 * 188);
            Assert.Equal([0], completed);
        }
        finally
        {
            // Closing in finally stops the feed's loop even when an assert fails.
            await feed.CloseAsync("test");
        }
    }

    [Fact]
    public async Task ASourceReopenedWhileTheFeedClosesIsReleased()
    {
        var reopening = new TaskCompletionSource();
        var reopened = new TaskCompletionSource<OpenedStream>();
        // The reconnect callback signals reopening and then waits on reopened, so the feed can be
        // closed while a reconnect is in progress.
        var feed = new LiveFeed("t1|s", "t1", "s", Path.Combine(TestPlugin.Folder, "ring-s"), Ending(10), _ => { reopening.TrySetResult(); return reopened.Task; }, NullLogger.Instance);
        feed.Start();
        await reopening.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // CloseAsync starts before the reopened source exists; the source arrives afterwards, with
        // tuner as its owner.
        var closing = feed.CloseAsync("test");
        var tuner = new MemoryStream(); // what the reopened source holds; closed with it
        reopened.SetResult(Ending(10, tuner));
        await closing;

        // A disposed MemoryStream reports CanRead false, so this shows the feed disposed the late
        // source's owner.
        Assert.False(tuner.CanRead);
    }

    [Fact]
    public async Task AdultChannelIsRefusedWhileLocked()
    {
        // What follows the licence check: the PIN check refuses before the source is asked.
        TestPlugin.Create(c => c.AdultProtectionEnabled = true);
        // The catalog's one channel points at the server's live path, so any attempt to open it
        // would show up in Connections.
        IptvCatalog.Save(new IptvData { Channels = [new IptvChannel { Id = "iptv_adult", Name = "Adult TV", Url = _server.Url + "live" }] });
        // The fake session manager answers the add and remove calls for the PlaybackStart and
        // PlaybackProgress events.
        var guard = new AdultGuard(new FakeUsers().Manager, Fake<ISessionManager>.Of(
            ("add_PlaybackStart", _ => null), ("add_PlaybackProgress", _ => null),
            ("remove_PlaybackStart", _ => null), ("remove_PlaybackProgress", _ => null)), NullLoggerFactory.Instance);
        await guard.StartAsync(CancellationToken.None);
        var iptv = new IptvTunerHost(Fake<IServerConfigurationManager>.Of(), Fake<IServerApplicationHost>.Of(), Fake<IMediaSourceManager>.Of(), NullLogger<IptvTunerHost>.Instance);
        try
        {
            // With protection on and the channel tagged headend-adult, the open is refused with a
            // message pointing at /Headend/Unlock, and the server is never contacted.
            var refused = await Assert.ThrowsAsync<LiveTvConflictException>(() => iptv.OpenPreparedAsync(IptvTunerHost.CreateDefaultConfiguration(),
                new ChannelInfo { Name = "Adult TV", TunerChannelId = "iptv_adult", Tags = ["headend-adult"] }, _ => { }, CancellationToken.None));
            Assert.Contains("/Headend/Unlock", refused.Message);
            Assert.Equal(0, _server.Connections);
        }
        finally
        {
            // StopAsync in finally keeps the guard from staying started after the test.
            await guard.StopAsync(CancellationToken.None);
        }
    }

    public void Dispose()
    {
        // Closes every feed still in LiveFeeds.All, warm ones included, and blocks until all are
        // closed before the server stops.
        Task.WaitAll([.. LiveFeeds.All.Select(f => f.CloseAsync("test"))]);
        _server.Dispose();
    }
}
