/*
 * Static events through which the two consumers pass Jellyfin's user-created and user-updated
 * events on to the plugin's own subscribers.
 */
using System;
using Jellyfin.Data.Events;
using Jellyfin.Database.Implementations.Entities;

namespace Headend.Platform;

/// <summary>Evenimentele de utilizator ale Jellyfin, retransmise de UserCreatedConsumer/UserUpdatedConsumer.</summary>
public static class UserEvents
{
    public static event EventHandler<GenericEventArgs<User>>? UserCreated;

    public static event EventHandler<GenericEventArgs<User>>? UserPolicyUpdated;

    /// <summary>
    /// With no subscriber nothing happens; handlers run one after another on the consumer's thread.
    /// </summary>
    internal static void RaiseUserCreated(object? sender, GenericEventArgs<User> e) => UserCreated?.Invoke(sender, e);

    internal static void RaiseUserPolicyUpdated(object? sender, GenericEventArgs<User> e) => UserPolicyUpdated?.Invoke(sender, e);
}
