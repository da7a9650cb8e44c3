using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Headend.Platform;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MediaBrowser.Controller.Library;

namespace Headend.Users;

/// <summary>
/// Userilor nou creati li se scoate permisiunea live TV din policy chiar la creare.
///
/// Modificarile de policy facute in scurt timp dupa creare sunt urmarite si ele, iar accesul
/// la live TV se retrage din nou daca a fost repus.
/// </summary>
public sealed class NewUserAccess : IHostedService, IDisposable
{
    /// <summary>
    /// Fereastra dupa creare in care orice modificare de policy asupra userului e verificata din nou.
    /// </summary>
    private static readonly TimeSpan CreationWindow = TimeSpan.FromSeconds(15);

    private readonly IUserManager _userManager;
    private readonly ILogger _logger;
    /// <summary>
    /// Ids whose policy Enforce is writing. OnUserPolicyUpdated ignores them, so the event raised
    /// by that write does not start a second pass.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _updating = new();

    public NewUserAccess(
        IUserManager userManager,
        ILoggerFactory logManager)
    {
        _userManager = userManager;
        _logger = logManager.CreateLogger("Headend");
    }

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
        UserEvents.UserCreated += OnUserCreated;
        UserEvents.UserPolicyUpdated += OnUserPolicyUpdated;
    }

    public void Dispose()
    {
        UserEvents.UserCreated -= OnUserCreated;
        UserEvents.UserPolicyUpdated -= OnUserPolicyUpdated;
    }

    private void OnUserCreated(object? sender, Jellyfin.Data.Events.GenericEventArgs<Jellyfin.Database.Implementations.Entities.User> e)
    {
        // Enforce ignores a null argument itself.
        Enforce(e.Argument);

        // Preferences need a loaded configuration. A failure here is only logged and does not undo
        // the live TV change above.
        if (e.Argument is not null && Plugin.Instance?.Configuration is { } configuration && configuration.ApplyPlaybackPreferencesToNewUsers)
        {
            try
            {
                PlaybackPreferences.Apply(_userManager, e.Argument, configuration);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Headend: nu am putut seta preferintele de redare pentru {0}", e.Argument.Name);
            }
        }
    }

    private void OnUserPolicyUpdated(object? sender, Jellyfin.Data.Events.GenericEventArgs<Jellyfin.Database.Implementations.Entities.User> e)
    {
        var user = e.Argument;
        if (user is null || _updating.ContainsKey(user.Id))
        {
            return;
        }

        // Doar in fereastra de creare; dupa ea policy-ul utilizatorului nu mai e atins.
        if (DateTimeOffset.UtcNow - user.DateCreated <= CreationWindow)
        {
            // Example: a policy saved 10 s after creation is enforced again; one saved 16 s after
            // is left as set.
            Enforce(user);
        }
    }

    private void Enforce(Jellyfin.Database.Implementations.Entities.User? user)
    {
        // Only an explicit DisableForNewUsers = false skips this. With no configuration loaded,
        // the access is still withdrawn.
        if (user is null || Plugin.Instance?.Configuration is { DisableForNewUsers: false })
        {
            return;
        }

        try
        {
            var policy = _userManager.GetUserPolicy(user);
            // Administrators are never touched. When both flags are already off nothing is
            // written, which also ends any repeat through the update event.
            if (policy.IsAdministrator || (!policy.EnableLiveTvAccess && !policy.EnableLiveTvManagement))
            {
                return;
            }

            policy.EnableLiveTvAccess = false;
            policy.EnableLiveTvManagement = false;

            _updating.TryAdd(user.Id, 0);
            try
            {
                _userManager.UpdateUserPolicy(user.Id, policy);
            }
            finally
            {
                _updating.TryRemove(user.Id, out _);
            }

            // Logged only after the write succeeded.
            _logger.LogInformation("Headend: utilizatorul nou {0} a fost creat fara acces la Headend", user.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Headend: nu am putut retrage accesul utilizatorului nou {0}", user.Name);
        }
    }
}
