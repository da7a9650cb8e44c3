/*
 * Handles Jellyfin's user-created event: it records when the plugin saw the user, for
 * User.DateCreated, and passes the event on to UserEvents subscribers.
 */
using System;
using System.Threading.Tasks;
using Jellyfin.Data.Events.Users;
using MediaBrowser.Controller.Events;

namespace Headend.Platform;

/// <summary>Noteaza momentul crearii utilizatorului si ridica UserEvents.UserCreated.</summary>
public sealed class UserCreatedConsumer : IEventConsumer<UserCreatedEventArgs>
{
    public Task OnEvent(UserCreatedEventArgs eventArgs)
    {
        if (eventArgs.Argument is { } user)
        {
            JellyfinUserCompat.RecordCreated(user.Id, DateTimeOffset.UtcNow);
        }

        UserEvents.RaiseUserCreated(this, eventArgs);
        return Task.CompletedTask;
    }
}
