using System.Diagnostics;
using Headend.Api;
using Headend.Enigma2;
using Headend.LiveTv;
using Headend.Monitoring;
using Headend.Net;
using Headend.Stubs.Receiver;
using Headend.Tests.Support;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.MediaEncoding;
using MediaBrowser.Model.LiveTv;
using Microsoft.Extensions.Logging.Abstractions;
using Decision = Headend.Monitoring.BoxWatchdog.Decision;

namespace Headend.Tests.Monitoring;

/// <summary>The receiver watchdog against the receiver stand-in in process and the receiver's SSH stand-in (a real sshd on 127.0.0.1).</summary>
public sealed class BoxWatchdogTests : IClassFixture<BoxWatchdogTests.ReceiverSsh>, IAsyncLifetime
{
    /// <summary>
    /// Config returns TestPlugin.LiveTv, the same object Configure writes TunerHosts into, so
    /// SetupController sees tuner w10.
    /// </summary>
    private static readonly IServerConfigurationManager Config = Fake<IServerConfigurationManager>.Of(("GetConfiguration", _ => TestPlugin.LiveTv));
    private readonly ReceiverSsh _ssh;
    private readonly TunerHostInfo _tuner = new() { Id = "w10", Type = "headend", FriendlyName = "Box", Url = "http://127.0.0.1", TunerCount = 1 };
    private readonly BoxWatchdog _watchdog = new(null!, NullLoggerFactory.Instance);
    /// <summary>
    /// Base time for every TickAsync; later ticks add minutes to it instead of waiting.
    /// </summary>
    private readonly DateTimeOffset _t0 = DateTimeOffset.UtcNow;
    /// <summary>
    /// The receiver's web URI, its stream port and a handle that stops it; a test may replace it
    /// after starting the receiver again on the same ports.
    /// </summary>
    private (Uri Web, int Stream, IAsyncDisposable Stop) _box;

    public BoxWatchdogTests(ReceiverSsh ssh) => _ssh = ssh;

    /// <summary>
    /// The restart command touches this file over SSH, so its existence shows that command ran.
    /// </summary>
    private string Marker => Path.Combine(_ssh.Folder, "restarted");

    public async Task InitializeAsync()
    {
        // The receiver accepts the same user and password that Configure writes into BoxOptions.
        _box = ReceiverStandIn.Start(AppContext.BaseDirectory + "sample.json", "root", "pw10");
        Configure(_ => { });
        // The sshd and its folder are shared by the class, so host keys and the marker are cleared
        // before the watchdog starts, keeping one test's pinned key or restart out of the next.
        SshHostKeys.Reset();
        File.Delete(Marker);
        await _watchdog.StartAsync(default);
    }

    public async Task DisposeAsync()
    {
        await _watchdog.StopAsync(default);
        // Resets the static receiver list to empty.
        SafeHttp.Receivers = () => [];
        await Task.WhenAll(LiveFeeds.All.Select(f => f.CloseAsync("test")));
        await _box.Stop.DisposeAsync();
    }

    private void Configure(Action<PluginConfiguration> configure)
    {
        TestPlugin.LiveTv.TunerHosts = [_tuner];
        TestPlugin.Create(c =>
        {
            // The box maps tuner w10 to the receiver's web and stream ports.
            c.Boxes = [new BoxOptions { TunerId = "w10", WebPort = _box.Web.Port, StreamPort = _box.Stream, Username = "root", Password = "pw10" }];
            (c.BoxWatchdogEnabled, c.BoxSshUser, c.BoxSshPort, c.BoxSshKeyPath) = (true, Environment.UserName, _ssh.Port, Path.Combine(_ssh.Folder, "client_key"));
            (c.BoxRestartCommand, c.BoxRebootCommand) = ($"touch '{Marker}'; echo restart-sent", "echo reboot-sent");
            (c.HeadendStartupBufferSeconds, c.JoinBufferSeconds, c.WarmChannelSeconds) = (0, 1, 0);
            // The test's action runs last, so its values override the settings above.
            configure(c);
        });
    }

    [Fact]
    public async Task Probes_the_receiver_wires_the_guard_and_the_status_shows_it()
    {
        // The configured box appears in SafeHttp.Receivers with its host, web port and stream
        // port.
        Assert.Contains(new SafeHttp.Receiver("127.0.0.1", _box.Web.Port, _box.Stream), SafeHttp.Receivers());

        await _watchdog.TickAsync(_t0, default);

        // GetStatus hands back the watchdog's own Status object. One good probe shows it enabled,
        // Working at the tick time, not in standby, and with no hang.
        var status = new SetupController(null!, null!, Config, null!, Fake<IMediaEncoder>.Of(("get_EncoderPath", _ => "/usr/bin/ffmpeg")))
            .GetStatus(null) as StatusResult;
        Assert.Same(_watchdog.Status, status!.BoxWatchdog);
        Assert.Equal((true, "Working", _t0, false, null), (status.BoxWatchdog!.Enabled, status.BoxWatchdog.LastResult, status.BoxWatchdog.LastProbe, status.BoxWatchdog.InStandby, status.BoxWatchdog.HungSince));
    }

    [Fact]
    public async Task Restarts_the_stopped_receiver_over_ssh_after_the_set_failures()
    {
        Configure(c => (c.BoxWatchdogFailuresBeforeRestart, c.BoxCollectDiagnostics) = (2, true));
        // Two failures trigger a restart, with diagnostics collected; stopping the receiver makes
        // every probe fail.
        await _box.Stop.DisposeAsync();

        await _watchdog.TickAsync(_t0, default);
        // After one failure the result is Failed and HungSince is the tick time, but there is no
        // restart yet.
        Assert.Equal(("Failed", _t0, false), (_watchdog.Status.LastResult, _watchdog.Status.HungSince, File.Exists(Marker)));

        // The second failing tick, three minutes later, reaches the threshold, so the restart
        // command runs over SSH.
        await _watchdog.TickAsync(_t0.AddMinutes(3), default);
        Assert.True(File.Exists(Marker));
        var status = _watchdog.Status;
        Assert.Equal(("Restart", "restart-sent", 1), (status.LastRestartKind, status.LastRestartOutput, status.Restarts24h));
        // Diagnostics fetched over SSH include load-average output.
        Assert.Contains("load average", status.LastDiagnostics);

        // The box comes back (the stand-in's respawn, here in process): a failure while it starts is not counted.
        await _watchdog.TickAsync(_t0.AddMinutes(6), default);
        Assert.Equal("Warming", _watchdog.Status.LastResult);
        // The receiver restarts on the same ports, so the configured box can reach it again.
        _box = ReceiverStandIn.Start(AppContext.BaseDirectory + "sample.json", "root", "pw10", _box.Web.Port, _box.Stream);
        await _watchdog.TickAsync(_t0.AddMinutes(9), default);
        // A working probe clears HungSince.
        Assert.Equal(("Working", null), (_watchdog.Status.LastResult, _watchdog.Status.HungSince));
    }

    [Fact]
    public async Task Restart_on_request_runs_the_restart_or_the_reboot_command()
    {
        Configure(c => c.BoxCollectDiagnostics = false);

        // RestartAsync returns the command's output, and the restart command creates the marker.
        Assert.Equal(("restart-sent", true), (await _watchdog.RestartAsync(_tuner, false, "test", default), File.Exists(Marker)));
        Assert.Equal("Restart", _watchdog.Status.LastRestartKind);

        File.Delete(Marker);
        // The reboot prints reboot-sent without touching the marker and is recorded as Reset. The
        // 24-hour count reaches 2, and with collection off no diagnostics are kept.
        Assert.Equal(("reboot-sent", false), (await _watchdog.RestartAsync(_tuner, true, "test", default), File.Exists(Marker)));
        Assert.Equal(("Reset", 2, null), (_watchdog.Status.LastRestartKind, _watchdog.Status.Restarts24h, _watchdog.Status.LastDiagnostics));
    }

    [Fact]
    public async Task Host_key_is_shown_and_forgotten_and_a_changed_one_refuses_the_command()
    {
        var controller = new SetupController(null!, null!, Config, null!, null!);
        // The first SSH connection saves the server's host key, which GetBoxHostKey then shows as
        // one ED25519 fingerprint.
        await _watchdog.RestartAsync(_tuner, false, "test", default);
        Assert.Contains("ED25519", Assert.Single(controller.GetBoxHostKey().Fingerprints));

        // Another key saved for the box, as after a reflash or a man in the middle.
        var other = Path.Combine(_ssh.Folder, "other");
        ReceiverSsh.Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", other);
        File.WriteAllText(SshHostKeys.KnownHostsPath, $"[127.0.0.1]:{_ssh.Port} " + File.ReadAllText(other + ".pub"));
        File.Delete(Marker);

        var refused = await _watchdog.RestartAsync(_tuner, false, "test", default);
        // The mismatch refuses the command: RestartAsync returns ChangedMessage, no marker
        // appears, and Restarts24h stays 1.
        Assert.Equal((SshHostKeys.ChangedMessage("127.0.0.1"), false, 1), (refused, File.Exists(Marker), _watchdog.Status.Restarts24h));
        var history = Assert.IsType<HistoryResult>(new MonitoringController().GetHistory(new GetHistory()));
        // The refusal is also recorded as an alert keyed box-ssh-hostkey plus the host, with the
        // same message as its detail.
        Assert.Contains(history.Alerts, a => a.Key == "box-ssh-hostkey:127.0.0.1" && a.Detail == refused);

        // ResetBoxHostKey forgets the saved key, so the next restart saves the current key again
        // and runs.
        Assert.Empty(controller.ResetBoxHostKey().Fingerprints);
        Assert.Equal("restart-sent", await _watchdog.RestartAsync(_tuner, false, "test", default));
    }

    [Fact]
    public async Task Standby_after_the_last_viewer_and_awake_before_the_next_stream()
    {
        // Probing is off and standby keeping is on, with standby after 10 minutes without viewers.
        Configure(c => (c.BoxWatchdogEnabled, c.BoxKeepStandby, c.BoxStandbyAfterMinutes) = (false, true, 10));
        using var server = new TsServer((_, output, ct) => TsServer.Live(output, ct));
        var host = new HeadendTunerHost(Fake<IServerConfigurationManager>.Of(), Fake<IServerApplicationHost>.Of(("GetApiUrlForLocalAccess", _ => "http://127.0.0.1:8096")),
            Fake<IMediaSourceManager>.Of(), Fake<IMediaEncoder>.Of(), NullLogger<HeadendTunerHost>.Instance);
        // Opens channel a on m1 through a fresh HeadendTunerHost reading a live TsServer.
        Task<ILiveStream> Watch() => host.OpenPreparedAsync(_tuner, new ChannelInfo { Name = "a", TunerChannelId = "a" }, "m1", server.Open("a"), TimeSpan.FromSeconds(5), null, _ => { }, default);

        var stream = await Watch();
        await _watchdog.TickAsync(_t0, default);
        await stream.Close();
        await _watchdog.TickAsync(_t0.AddMinutes(1), default); // the last viewer has left
        // Counted from the 1-minute tick when the viewer had gone, this tick is 9 minutes idle, so
        // InStandby stays null; the 11-minute tick reaches 10 minutes.
        await _watchdog.TickAsync(_t0.AddMinutes(10), default);
        Assert.Null(_watchdog.Status.InStandby);

        await _watchdog.TickAsync(_t0.AddMinutes(11), default);
        Assert.True(_watchdog.Status.InStandby);

        // Opening a stream wakes the box first, so InStandby becomes false and a standby command
        // has been recorded.
        await (await Watch()).Close();
        Assert.Equal(false, _watchdog.Status.InStandby);
        Assert.NotNull(_watchdog.Status.LastStandbyCommand);
    }

    /// <summary>
    /// With default settings, the cases imply: a restart after 2 failures, a wait of up to 15
    /// minutes while someone watches, a reboot after two failed restarts, and a cap of four
    /// interventions within 24 hours.
    /// </summary>
    [Theory]
    [InlineData(1, 0, "", 0, "None")] // fewer failures than set
    [InlineData(2, 0, "", 0, "Restart")]
    [InlineData(2, 0, "", 5, "Wait")] // somebody watches: 5 of the 15 minutes waited
    [InlineData(2, 0, "", 15, "Restart")] // waited the longest
    [InlineData(2, 2, "", 0, "Reboot")] // two restarts did not help
    [InlineData(2, 0, "1 2 3 4", 0, "Capped")] // four interventions in the last 24 hours
    [InlineData(2, 0, "25 26 27 28", 0, "Restart")] // older ones no longer count
    public void Decides_from_failures_viewers_restarts_and_the_daily_cap(int failures, int failedRestarts, string hoursAgo, int waited, string expected)
    {
        var now = DateTimeOffset.UtcNow;
        // WaitingSince is set only when waited > 0, and the same condition tells Decide that
        // somebody is watching.
        var box = new BoxWatchdog.BoxState { Failures = failures, FailedRestarts = failedRestarts, WaitingSince = waited > 0 ? now.AddMinutes(-waited) : null };
        // Each number in hoursAgo adds one intervention that many hours before now; 25 to 28 hours
        // lie outside the 24-hour window.
        box.Interventions.AddRange(hoursAgo.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(h => now.AddHours(-int.Parse(h))));

        Decision decision = BoxWatchdog.Decide(box, new PluginConfiguration(), waited > 0, now);

        // Decision is compared by its ToString name.
        Assert.Equal(expected, decision.ToString());
    }

    /// <summary>The receiver's SSH: stubs/receiver-ssh (Debian's sshd) over a temporary folder, for the whole class.</summary>
    public sealed class ReceiverSsh : IDisposable
    {
        private readonly Process _sshd;

        public ReceiverSsh()
        {
            // Stops the class early, with an install hint, when sshd is not present.
            if (!File.Exists("/usr/sbin/sshd"))
            {
                throw new InvalidOperationException("/usr/sbin/sshd is missing: install openssh-server (.ci/run does) to run the watchdog's SSH tests");
            }

            var root = AppContext.BaseDirectory;
            // Walks up the parent folders until one holds stubs/receiver-ssh.
            while (!File.Exists(Path.Combine(root, "stubs", "receiver-ssh")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'))!;
            }

            // The script gets the temporary Folder, and its stderr is redirected so sshd's log can
            // be read.
            _sshd = Process.Start(new ProcessStartInfo("bash", [Path.Combine(root, "stubs", "receiver-ssh"), Folder]) { RedirectStandardError = true })!;
            var listening = new TaskCompletionSource();
            var log = new System.Collections.Concurrent.ConcurrentQueue<string?>();
            // Every stderr line is kept for the error message, and the first line containing
            // Server listening marks sshd as ready.
            _sshd.ErrorDataReceived += (_, e) => { log.Enqueue(e.Data); if (e.Data?.Contains("Server listening") == true) listening.TrySetResult(); };
            _sshd.BeginErrorReadLine();
            // Waits up to 20 seconds for that line, then fails with the log collected so far.
            if (!listening.Task.Wait(TimeSpan.FromSeconds(20)))
            {
                throw new InvalidOperationException("stubs/receiver-ssh did not start sshd: " + string.Join('\n', log));
            }

            // The script writes the chosen port into Folder/port, which is read only after sshd is
            // listening.
            Port = int.Parse(File.ReadAllText(Path.Combine(Folder, "port")));
        }

        /// <summary>
        /// The property initialiser runs before the constructor body, so Folder already exists when
        /// the script is started.
        /// </summary>
        public string Folder { get; } = Directory.CreateTempSubdirectory("headend-ssh-").FullName;

        public int Port { get; }

        /// <summary>
        /// Starts a program and blocks until it exits; ssh-keygen uses it.
        /// </summary>
        public static void Run(string file, params string[] arguments) => Process.Start(file, arguments).WaitForExit();

        public void Dispose()
        {
            // Kills sshd together with the process tree the script started, waits for it to exit,
            // then deletes the folder with its keys, port file and marker.
            _sshd.Kill(entireProcessTree: true);
            _sshd.WaitForExit();
            Directory.Delete(Folder, recursive: true);
        }
    }
}
