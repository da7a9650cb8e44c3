/*
 * Hosted service that owns the single licence client. It builds the client in its constructor,
 * publishes itself as Instance when it starts, and then runs a check right away and every 12
 * hours. After each check it uploads the redacted plugin log lines if the administrator allowed
 * automatic sending and no upload happened in the last day. Stopping disposes the timer and
 * cancels the token shared by the checks and uploads.
 */
using System.IO;
using Headend.Localization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using Microsoft.Extensions.Logging;

namespace Headend.Licensing;

/// <summary>Pornește clientul de licență odată cu plugin-ul: verifică la pornire și apoi periodic, și trimite
/// jurnalul la suport automat când administratorul a fost de acord.</summary>
public sealed class LicenseEntryPoint : Microsoft.Extensions.Hosting.IHostedService, IDisposable
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(12);
    private static readonly TimeSpan AutoSendEvery = TimeSpan.FromDays(1);
    /// <summary>
    /// At most this many of the newest matching log lines are sent per upload.
    /// </summary>
    private const int MaxLogLines = 5000;

    private readonly IApplicationPaths _paths;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _shutdown = new();
    private Timer? _timer;

    public LicenseEntryPoint(IServerApplicationHost appHost, IApplicationPaths paths, ILoggerFactory logManager)
    {
        Plugin plugin = Plugin.Instance
            ?? throw new InvalidOperationException(L.T("Plugin-ul Headend nu este încărcat.", "The Headend plugin is not loaded."));
        _paths = paths;
        _logger = logManager.CreateLogger("Headend");
        // The client is built from the plugin's data folder and secrets, the server's SystemId and
        // the licence server address.
        Client = new LicenseClient(plugin.DataFolderPath, plugin.Secrets, appHost.SystemId, LicenseConfig.Server, _logger);
    }

    /// <summary>
    /// Null until StartAsync runs; LicenseGate and LicenseController reach the client only through
    /// this property.
    /// </summary>
    public static LicenseEntryPoint? Instance { get; private set; }

    public LicenseClient Client { get; }

    public Task<string> SendLogsAsync(string reason, string? note)
    {
        // Without a current log file, the localized message is returned as the result and nothing
        // is sent.
        FileInfo? log = LogsController.CurrentLog(_paths);
        if (log == null)
        {
            return Task.FromResult(L.T("Jurnalul Jellyfin nu a fost găsit.", "The Jellyfin log was not found."));
        }

        // Only lines containing one of the log markers are kept, each one redacted, and then only
        // the last 5000 are kept; the same shutdown token cancels the upload.
        List<string> lines = LicenseSecurity.Select(LogsController.ReadShared(log), LogsController.Markers).TakeLast(MaxLogLines).ToList();
        return Client.SendLogsAsync(lines, reason, note, _shutdown.Token);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Instance = this;
        // The zero due time runs the first check at once. The callback discards the task, so
        // TickAsync must handle its own failures.
        _timer = new Timer(_ => _ = TickAsync(), null, TimeSpan.Zero, CheckEvery);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        // Cancelling after the timer is gone stops a check or upload that is still running.
        _shutdown.Cancel();
    }

    private async Task TickAsync()
    {
        try
        {
            await Client.FlowAsync("check", null, _shutdown.Token).ConfigureAwait(false);
            // A null LastLogUploadAt makes the comparison false, so the first upload goes out at
            // once. For example, an upload 30 hours ago is older than one day, so a new one is
            // sent; one 10 hours ago is not.
            if (Client.State.AutoSendLogs && !(Client.State.LastLogUploadAt > DateTimeOffset.UtcNow - AutoSendEvery))
            {
                await SendLogsAsync("auto", null).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Headend: verificarea periodica a licentei s-a oprit: {0}", e.Message);
        }
    }
}
