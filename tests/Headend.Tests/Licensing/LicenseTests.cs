using System.IO.Compression;
using Headend.Licensing;
using Headend.Secrets;
using Headend.Stubs.LicenseServer;
using Headend.Tests.Support;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.LiveTv;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Headend.Tests.Licensing;

/// <summary>The licence stand-in, started once for the class; the plugin is pointed at it.</summary>
public sealed class LicenseStandIn : IAsyncLifetime
{
    private WebApplication? _app;
    /// <summary>
    /// Holds the variable's earlier value, which may be null; restoring null removes the variable.
    /// </summary>
    private string? _previous;

    public string Url { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port; the real address is then read from Urls.
        _app = await LicenseServerStandIn.StartAsync("http://127.0.0.1:0");
        Url = _app.Urls.First();
        _previous = Environment.GetEnvironmentVariable("HEADEND_LICENSE_SERVER");
        Environment.SetEnvironmentVariable("HEADEND_LICENSE_SERVER", Url);
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("HEADEND_LICENSE_SERVER", _previous);
        await _app!.DisposeAsync();
    }
}

public sealed class LicenseTests(LicenseStandIn standIn) : IClassFixture<LicenseStandIn>
{
    /// <summary>
    /// Used both to bind the SecretStore and to identify the client to the server.
    /// </summary>
    private const string ServerId = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Static, so the log folder is created once and shared by every test in the class.
    /// </summary>
    private static readonly IApplicationPaths Paths = LogFolder();

    private static IApplicationPaths LogFolder()
    {
        string dir = Directory.CreateTempSubdirectory("headend-log-").FullName;
        // A server-style log file with two plugin lines that carry credentials, tokens and an
        // email address, and one line from another component.
        File.WriteAllLines(Path.Combine(dir, "embyserver_20250101.txt"),
        [
            "[INF] Headend: deschid http://provider.example/live/ana/hunter2/42.ts?token=SECRET123 pentru ana@example.com",
            "[INF] Emby.Server: password=hunter2",
            "[INF] Headend: deschid canalul de internet A (http://provider.example/hls/sess42/tok42) si B (http://provider.example/play/tok43)",
        ]);
        // Only the log directory is faked; the export reads from there.
        return Fake<IApplicationPaths>.Of(("get_LogDirectoryPath", _ => dir));
    }

    private (LicenseClient Client, SecretStore Secrets, string Folder) NewClient()
    {
        string folder = Directory.CreateTempSubdirectory("headend-license-").FullName;
        // The store is bound to the folder, the server id and "headend"; the client keeps its
        // licence key in it.
        var secrets = new SecretStore(folder, ServerId, "headend");
        return (new LicenseClient(folder, secrets, ServerId, standIn.Url, NullLogger.Instance), secrets, folder);
    }

    private static LicenseEntryPoint NewEntryPoint()
    {
        TestPlugin.Create();
        // The entry point takes the server id from the host's SystemId.
        var host = Fake<IServerApplicationHost>.Of(("get_SystemId", _ => ServerId));
        return new LicenseEntryPoint(host, Paths, NullLoggerFactory.Instance);
    }

    [Fact]
    public void Gate_without_licence_refuses_the_stream_with_its_reason()
    {
        // With no licence the static gate refuses, and Require throws with the same Reason text.
        Assert.False(LicenseGate.AllowsFull);
        Assert.NotEmpty(LicenseGate.Reason);
        var refused = Assert.Throws<LiveTvConflictException>(LicenseGate.Require);
        Assert.Equal(LicenseGate.Reason, refused.Message);
    }

    [Theory]
    [InlineData(LicenseMode.None, 0, 0, null, "No active licence")]
    [InlineData(LicenseMode.Pending, 0, 0, null, "payment")]
    [InlineData(LicenseMode.Locked, 0, 0, null, "locked")]
    [InlineData(LicenseMode.Trial, -1, 0, null, "expired")]
    [InlineData(LicenseMode.PastDue, -30, -1, null, "expired")]
    [InlineData(LicenseMode.None, 0, 0, "refused by the server", "refused by the server")]
    public void Reason_says_why_not(LicenseMode mode, int expiresDays, int graceDays, string? lastError, string expected)
    {
        var now = DateTimeOffset.UtcNow;
        var state = new LicenseClientState
        {
            Mode = mode, ExpiresAt = now.AddDays(expiresDays), GraceUntil = now.AddDays(graceDays), LastError = lastError,
        };

        Assert.False(LicenseGate.Allows(state, now));
        Assert.Contains(expected, LicenseGate.ReasonFor(state, now), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task Entry_point_checks_the_stand_in_at_start_and_stays_unlicensed_with_its_refusal()
    {
        LicenseEntryPoint entry = NewEntryPoint();
        await entry.StartAsync(CancellationToken.None);
        try
        {
            // The start check runs in the background. The test waits up to ten seconds for
            // LastCheckAt to be set.
            Assert.True(SpinWait.SpinUntil(() => entry.Client.State.LastCheckAt != null, TimeSpan.FromSeconds(10)));
            // StartAsync installs its client in the static LicenseGate.
            Assert.Same(entry.Client, LicenseGate.Client);
            Assert.False(LicenseGate.AllowsFull);
            Assert.Equal(LicenseServerStandIn.Message, LicenseGate.Reason);
        }
        finally
        {
            // Stopped in finally, so a failed assert does not leave the entry point running.
            await entry.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task A_saved_active_state_opens_nothing_while_the_server_cannot_be_reached()
    {
        var (_, secrets, folder) = NewClient();
        // A saved state that claims Active with a masked key.
        File.WriteAllText(Path.Combine(folder, LicenseClient.StateFile), """{"Mode":"Active","KeyMasked":"****0000"}""");
        // Takes a free port and closes the listener, so connecting to it is refused.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        int port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var client = new LicenseClient(folder, secrets, ServerId, "http://127.0.0.1:" + port, NullLogger.Instance);

        LicenseFlowResult result = await client.FlowAsync("check");

        Assert.Equal("unreachable", result.Status);
        Assert.Equal("****0000", client.State.KeyMasked);
        // The saved Active state alone is not enough; the masked key survives but the gate
        // refuses.
        Assert.False(LicenseGate.Allows(client.State, DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task Refused_activation_stores_no_key_and_gives_the_refusal_as_reason()
    {
        var (client, secrets, _) = NewClient();

        LicenseFlowResult result = await client.FlowAsync("activate", new() { ["key"] = "HDND-0000-0000" });

        Assert.Equal("refused", result.Status);
        Assert.Equal(LicenseServerStandIn.Message, result.Message);
        Assert.Equal(LicenseMode.None, client.State.Mode);
        Assert.Null(client.State.KeyMasked);
        Assert.False(secrets.Has(LicenseClient.KeySecret));
        Assert.Equal(LicenseServerStandIn.Message, LicenseGate.ReasonFor(client.State, DateTimeOffset.UtcNow));
    }

    [Theory]
    [InlineData("trial", "email")]
    [InlineData("activate", "key")]
    public async Task Missing_email_or_key_is_an_error_without_asking_the_server(string flow, string field)
    {
        var (client, _, _) = NewClient();

        // A value of only whitespace counts as missing. A null LastCheckAt shows that no request
        // was made.
        LicenseFlowResult result = await client.FlowAsync(flow, new() { [field] = " " });

        Assert.Equal("error", result.Status);
        Assert.True(result.Errors!.ContainsKey(field));
        Assert.Null(client.State.LastCheckAt);
    }

    [Fact]
    public void Forget_clears_the_stored_key_and_state()
    {
        var (client, secrets, folder) = NewClient();
        secrets.Set(LicenseClient.KeySecret, "HDND-0000-0000");
        client.State.Mode = LicenseMode.Pending;
        client.State.KeyMasked = "****0000";
        client.State.LastError = "x";

        client.Forget();

        // A new client over the same folder reads the persisted state, showing that Forget cleared
        // the file as well as memory.
        var reloaded = new LicenseClient(folder, secrets, ServerId, standIn.Url, NullLogger.Instance).State;
        Assert.False(secrets.Has(LicenseClient.KeySecret));
        Assert.All(new[] { client.State, reloaded }, s =>
        {
            Assert.Equal(LicenseMode.None, s.Mode);
            Assert.Null(s.KeyMasked);
            Assert.Null(s.LastError);
        });
    }

    [Fact]
    public void A_secrets_file_that_cannot_be_read_for_a_moment_is_read_again_and_never_written_over()
    {
        var (_, secrets, folder) = NewClient();
        secrets.Set(LicenseClient.KeySecret, "HDND-0000-0000");
        var reopened = new SecretStore(folder, ServerId, "headend");

        // The exclusive lock keeps any other reader or writer away from the secrets file while the
        // asserts run.
        using (new FileStream(Path.Combine(folder, SecretStore.FileName), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // While locked, the key reads as absent, and Set throws instead of writing a file that
            // holds only the new secret.
            Assert.False(reopened.Has(LicenseClient.KeySecret));
            Assert.Throws<IOException>(() => reopened.Set("other", "x"));
        }

        // After the lock is released, Set succeeds and the earlier key is still there; a fresh
        // store reads "other" from disk.
        reopened.Set("other", "x");
        Assert.Equal(("HDND-0000-0000", "x"), (reopened.Get(LicenseClient.KeySecret), new SecretStore(folder, ServerId, "headend").Get("other")));
    }

    [Fact]
    public void Auto_send_consent_is_kept_in_the_data_folder()
    {
        var (client, secrets, folder) = NewClient();

        client.SetAutoSendLogs(true);

        // A new client over the same folder sees the consent, so it was written to disk.
        Assert.True(new LicenseClient(folder, secrets, ServerId, standIn.Url, NullLogger.Instance).State.AutoSendLogs);
    }

    [Fact]
    public async Task Sending_the_logs_to_a_refusing_server_answers_its_refusal()
    {
        LicenseEntryPoint entry = NewEntryPoint();

        // The refusal message comes back as the status, and no upload time is recorded.
        string status = await entry.SendLogsAsync("manual", "note");

        Assert.Equal(LicenseServerStandIn.Message, status);
        Assert.Null(entry.Client.State.LastLogUploadAt);
    }

    [Fact]
    public void Export_gives_a_zip_and_a_gz_of_the_plugin_lines_redacted()
    {
        var controller = new LogsController(Paths);

        // Zip is the default format; "gz" gives a gzip with a .txt.gz download name.
        var zip = (FileContentResult)controller.GetPluginLogExport(new GetPluginLogExport());
        var gz = (FileContentResult)controller.GetPluginLogExport(new GetPluginLogExport { Format = "gz" });

        using var archive = new ZipArchive(new MemoryStream(zip.FileContents));
        // The zip must contain exactly one entry.
        string fromZip = new StreamReader(Assert.Single(archive.Entries).Open()).ReadToEnd();
        string fromGz = new StreamReader(new GZipStream(new MemoryStream(gz.FileContents), CompressionMode.Decompress)).ReadToEnd();
        Assert.EndsWith(".txt.gz", gz.FileDownloadName);
        // Both formats must redact the same way: only plugin lines stay, the host stays,
        // passwords, tokens and the email go, and the path segments after hls become ***.
        Assert.All(new[] { fromZip, fromGz }, text =>
        {
            Assert.Contains("Headend: deschid", text);
            Assert.Contains("provider.example", text);
            Assert.DoesNotContain("Emby.Server", text);
            Assert.DoesNotContain("hunter2", text);
            Assert.DoesNotContain("SECRET123", text);
            Assert.DoesNotContain("ana@example.com", text);
            Assert.Contains("provider.example/hls/***/***", text);
            Assert.DoesNotContain("tok43", text);
        });
    }
}
