/*
 * Keeps each user's BlockedTags in step with the channel genres the plugin configuration allows
 * that user. On start it subscribes to the user-created, policy-updated and configuration-changed
 * events, then runs a pass over every user in the background. A configuration change starts
 * another full pass, while a user event re-applies only to that user. Apply computes the new list
 * with BlockedTags and writes it only when it differs from the stored one, holding
 * AdultGuard.PolicyLock from the read to the write. _updating marks users whose policy is being
 * written here, so a policy-updated event raised for that user during the write returns early
 * instead of re-entering.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Headend.Channels;
using Headend.Platform;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MediaBrowser.Controller.Library;

namespace Headend.Users;

/// <summary>
/// Restrange genurile de canale vizibile fiecarui utilizator, atasand BlockedTags la contul sau.
///
/// Pastrarea tag-urilor proprii si concurenta cu alte modificari se garanteaza
/// scriind modificarea policy-ului sub <see cref="Adult.AdultGuard.PolicyLock"/> — acelasi pe care
/// il ia si AdultGuard.
/// </summary>
public sealed class GenreAccess : IHostedService, IDisposable
{
    private readonly IUserManager _userManager;
    private readonly ILogger _logger;
    /// <summary>
    /// Users whose policy is being written by Apply right now. Only the key matters; the byte value
    /// is unused.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _updating = new();

    public GenreAccess(
        IUserManager userManager,
        ILoggerFactory logManager)
    {
        _userManager = userManager;
        _logger = logManager.CreateLogger("Headend");
    }

    /// <summary>
    /// Falls back to a fresh default configuration when there is no plugin instance, so Apply never
    /// reads from null.
    /// </summary>
    private static PluginConfiguration Settings => Plugin.Instance?.Configuration ?? new PluginConfiguration();

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Run();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    private void Run()
    {
        UserEvents.UserCreated += OnUserChanged;
        UserEvents.UserPolicyUpdated += OnUserChanged;
        Plugin.ConfigurationChanged += OnConfigurationChanged;
        // The first pass runs off the startup thread, and StartAsync returns without waiting for
        // it.
        _ = Task.Run(EnforceAll);
    }

    public void Dispose()
    {
        UserEvents.UserCreated -= OnUserChanged;
        UserEvents.UserPolicyUpdated -= OnUserChanged;
        Plugin.ConfigurationChanged -= OnConfigurationChanged;
    }

    // ------------------------------------------------------------------ Calcul

    /// <summary>
    /// BlockedTags rezultat: tag-urile existente care nu sunt genuri, plus genurile
    /// nepermise utilizatorului.
    /// </summary>
    internal static string[] BlockedTags(IEnumerable<string> current, IReadOnlyCollection<string> allowedGenres, bool tagsEnabled)
    {
        // Tags are matched to genre names ignoring case, so a tag equal to any genre name is
        // treated as managed here and dropped. Every other tag is kept as it is.
        var genreNames = ChannelGenres.All.Select(g => g.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var updated = (current ?? Array.Empty<string>()).Where(t => !genreNames.Contains(t)).ToList();

        // With tags disabled, or with a null or empty allowed list, no genre is added, so the user
        // sees all genres. Allowed entries are compared to genre Ids, but the blocked tags are
        // genre Names. For example, with genres A, B and C and an allowed list of {A}, the names
        // of B and C are appended.
        if (tagsEnabled && allowedGenres is { Count: > 0 })
        {
            updated.AddRange(ChannelGenres.All
                .Where(g => !allowedGenres.Contains(g.Id, StringComparer.OrdinalIgnoreCase))
                .Select(g => g.Name));
        }

        return updated.ToArray();
    }

    // ------------------------------------------------------------------ Aplicare

    private void EnforceAll()
    {
        foreach (var user in _userManager.Users)
        {
            Apply(user);
        }
    }

    private void Apply(Jellyfin.Database.Implementations.Entities.User user)
    {
        if (_updating.ContainsKey(user.Id))
        {
            return;
        }

        try
        {
            var settings = Settings;
            var id = user.Id.ToString("N");
            var genres = settings.UserChannelAccess?
                .FirstOrDefault(a => string.Equals(a.UserId, id, StringComparison.OrdinalIgnoreCase))?.Genres;

            lock (Adult.AdultGuard.PolicyLock)
            {
                var policy = _userManager.GetUserPolicy(user);
                var existing = policy.BlockedTags ?? Array.Empty<string>();
                var updated = BlockedTags(existing, genres, settings.ChannelGenreTags);

                // Both lists are sorted ignoring case before the comparison, so a change of order
                // or letter case alone does not cause a write.
                if (existing.OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                    .SequenceEqual(updated.OrderBy(t => t, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase))
                {
                    return;
                }

                policy.BlockedTags = updated;
                // The user is marked before the update and unmarked in finally, so the mark is
                // cleared even when the update throws.
                _updating.TryAdd(user.Id, 0);
                try
                {
                    _userManager.UpdateUserPolicy(user.Id, policy);
                }
                finally
                {
                    _updating.TryRemove(user.Id, out _);
                }
            }

            // Reached only after a write, because an unchanged list returns earlier inside the
            // lock.
            _logger.LogInformation(
                "Headend: canale permise pentru {0}: {1}",
                user.Name,
                genres is { Count: > 0 } ? string.Join(", ", genres) : "toate");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Headend: nu am putut aplica genurile permise pentru " + user.Name);
        }
    }

    private void OnUserChanged(object? sender, Jellyfin.Data.Events.GenericEventArgs<Jellyfin.Database.Implementations.Entities.User> e)
    {
        if (e.Argument is not null)
        {
            Apply(e.Argument);
        }
    }

    private void OnConfigurationChanged(object? sender, EventArgs e)
    {
        _ = Task.Run(EnforceAll);
    }
}
