using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Users;

namespace Headend.Platform;

/// <summary>
/// Membrii IUserManager/User pe care ii folosesc fisierele si pe care Jellyfin 10.11.11 nu ii are, construiti
/// peste API-ul existent (GetUsers, GetUserDto, UpdatePolicyAsync, UpdateConfigurationAsync, Username).
/// </summary>
public static class JellyfinUserCompat
{
    /// <summary>Cand a vazut pluginul evenimentul de creare al fiecarui utilizator (User nu pastreaza data crearii).</summary>
    private static readonly ConcurrentDictionary<Guid, DateTimeOffset> Created = new();

    internal static void RecordCreated(Guid userId, DateTimeOffset at) => Created.TryAdd(userId, at);

    extension(IUserManager userManager)
    {
        public IEnumerable<User> Users => userManager.GetUsers();

        public UserPolicy GetUserPolicy(User user) => userManager.GetUserDto(user).Policy;

        /// <summary>Scrie policy-ul si se intoarce abia dupa ce scrierea s-a terminat.</summary>
        public void UpdateUserPolicy(Guid userId, UserPolicy policy)
            => userManager.UpdatePolicyAsync(userId, policy).GetAwaiter().GetResult();

        public UserConfiguration GetUserConfiguration(User user) => userManager.GetUserDto(user).Configuration;

        /// <summary>Scrie configuratia si se intoarce abia dupa ce scrierea s-a terminat.</summary>
        public void UpdateConfiguration(User user, UserConfiguration configuration)
            => userManager.UpdateConfigurationAsync(user.Id, configuration).GetAwaiter().GetResult();
    }

    extension(User user)
    {
        public string Name => user.Username;

        /// <summary>Momentul in care pluginul a vazut crearea utilizatorului; altfel DateTimeOffset.MinValue.</summary>
        public DateTimeOffset DateCreated => Created.TryGetValue(user.Id, out var at) ? at : DateTimeOffset.MinValue;
    }
}
