/*
 * Keeps users in a dictionary by id, each with a policy and a configuration. They are exposed
 * through a Fake IUserManager whose five answered members read from or write into that dictionary.
 * GetUserDto hands out JSON copies, so a test sees a change only after it is saved through
 * UpdatePolicyAsync or UpdateConfigurationAsync. Policy and Configuration return the stored
 * instances for assertions.
 */
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Users;

namespace Headend.Tests.Support;

/// <summary>Jellyfin's users as a test's own double of <see cref="IUserManager"/>: users with a policy and a configuration.</summary>
public sealed class FakeUsers
{
    private readonly Dictionary<Guid, (User User, UserPolicy Policy, UserConfiguration Configuration)> _users = new();

    public FakeUsers()
    {
        // GetUserById returns null for an unknown id, and both update members complete at once.
        Manager = Fake<IUserManager>.Of(
            ("GetUsers", _ => _users.Values.Select(u => u.User).ToList()),
            ("GetUserById", a => _users.TryGetValue((Guid)a[0]!, out var u) ? u.User : null),
            ("GetUserDto", a => Dto((User)a[0]!)),
            ("UpdatePolicyAsync", a => Set((Guid)a[0]!, policy: (UserPolicy)a[1]!)),
            ("UpdateConfigurationAsync", a => Set((Guid)a[0]!, configuration: (UserConfiguration)a[1]!)));
    }

    public IUserManager Manager { get; }

    public User Add(string name, UserPolicy? policy = null)
    {
        // Each user gets a fresh Guid, so two users with the same name stay apart. Without a
        // policy, one with live TV access enabled is stored.
        var user = new User(name, "Default", "Default") { Id = Guid.NewGuid() };
        _users[user.Id] = (user, policy ?? new UserPolicy { EnableLiveTvAccess = true }, new UserConfiguration());
        return user;
    }

    /// <summary>
    /// Throws KeyNotFoundException for a user not added here, as Configuration does too.
    /// </summary>
    public UserPolicy Policy(User user) => _users[user.Id].Policy;

    public UserConfiguration Configuration(User user) => _users[user.Id].Configuration;

    private UserDto Dto(User user) => new()
    {
        Id = user.Id,
        Name = user.Username,
        Policy = Copy(_users[user.Id].Policy),
        Configuration = Copy(_users[user.Id].Configuration),
    };

    // Jellyfin hands out a fresh DTO each time: a change counts only once it is written back.
    private static T Copy<T>(T value) => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(value))!;

    private Task Set(Guid id, UserPolicy? policy = null, UserConfiguration? configuration = null)
    {
        // The whole tuple is replaced, and a null argument keeps the stored part, so each update
        // changes only the policy or only the configuration.
        var u = _users[id];
        _users[id] = (u.User, policy ?? u.Policy, configuration ?? u.Configuration);
        return Task.CompletedTask;
    }
}
