/*
 * Passes on every Jellyfin user update as UserEvents.UserPolicyUpdated, whatever part of the user
 * changed.
 */
using System.Threading.Tasks;
using Jellyfin.Data.Events.Users;
using MediaBrowser.Controller.Events;

namespace Headend.Platform;

/// <summary>Ridica UserEvents.UserPolicyUpdated la fiecare actualizare de utilizator.</summary>
public sealed class UserUpdatedConsumer : IEventConsumer<UserUpdatedEventArgs>
{
    public Task OnEvent(UserUpdatedEventArgs eventArgs)
    {
        UserEvents.RaiseUserPolicyUpdated(this, eventArgs);
        return Task.CompletedTask;
    }
}
