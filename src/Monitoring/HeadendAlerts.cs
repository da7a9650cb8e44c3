using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Database.Implementations.Entities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MediaBrowser.Model.Activity;

namespace Headend.Monitoring;

/// <summary>
/// Conditions that need an administrator's attention are written to Jellyfin's activity log when they first appear
/// and again while they persist. The dashboard's Administration card shows the latest of them.
/// </summary>
public sealed class HeadendAlerts : IHostedService, IDisposable
{
    private static readonly TimeSpan Repeat = TimeSpan.FromHours(6);
    private static readonly ConcurrentDictionary<string, HeadendAlert> Recent = new(StringComparer.Ordinal);
    private static HeadendAlerts? _instance;
    private readonly IActivityManager _activity;
    private readonly ILogger _logger;

    public HeadendAlerts(IActivityManager activity, ILoggerFactory logManager)
    {
        _activity = activity;
        _logger = logManager.CreateLogger("Headend");
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _instance = this;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <inheritdoc />
    public void Dispose()
    {
    }

    /// <summary>
    /// The alerts raised within the window, newest first — for the Administration card.
    /// </summary>
    public static List<HeadendAlert> Latest(TimeSpan window) =>
        Recent.Values.Where(a => DateTimeOffset.UtcNow - a.At < window).OrderByDescending(a => a.At).ToList();

    /// <summary>
    /// States a condition. It goes to the Jellyfin log when it first appears and then again each time the repeat
    /// interval has passed while it keeps being raised, so the log neither misses trouble nor repeats it constantly.
    /// </summary>
    /// <param name="key">The condition. It must be unchanging, so that the same fault is recognised as itself again.</param>
    /// <param name="title">Brief, the Jellyfin log view.</param>
    /// <param name="detail">The description, also used for Dashboard → Logs.</param>
    /// <param name="error">false for a warning, true for an error.</param>
    public static void Raise(string key, string title, string detail, bool error = true)
    {
        var now = DateTimeOffset.UtcNow;
        var logged = false;
        Recent.AddOrUpdate(
            key,
            _ =>
            {
                logged = true;
                return new HeadendAlert { Key = key, Title = title, Detail = detail, Error = error, At = now, Count = 1 };
            },
            (_, existing) =>
            {
                // Logged again only once the repeat interval has passed since it was last logged.
                logged = now - existing.At >= Repeat;
                return new HeadendAlert
                {
                    Key = key, Title = title, Detail = detail, Error = error,
                    At = logged ? now : existing.At, Count = existing.Count + 1,
                };
            });

        var instance = _instance;
        if (!logged || instance is null)
        {
            return;
        }

        try
        {
            instance._activity.CreateAsync(new ActivityLog($"Headend: {title}", "HeadendAlert", Guid.Empty)
            {
                Overview = detail,
                // The short overview is kept brief; the full text stays in the overview.
                ShortOverview = detail.Length > 120 ? detail[..117] + "..." : detail,
                LogSeverity = error ? LogLevel.Error : LogLevel.Warning,
            }).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            instance._logger.LogError(ex, "Headend: alerta nu a putut fi scrisa in jurnalul Jellyfin");
        }
    }

    /// <summary>The condition has receded; the dashboard card stops showing it.</summary>
    public static void Clear(string key) => Recent.TryRemove(key, out _);
}
