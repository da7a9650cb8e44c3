/*
 * Tests how the plugin adjusts Jellyfin users, using a FakeUsers store and the shared plugin from
 * TestPlugin. Each service test starts the service, invokes an event consumer, and disposes the
 * service in finally. Only after that does it check the user's policy or configuration. Each test
 * sets the plugin configuration it needs through TestPlugin.Create, since the plugin instance is
 * shared between tests.
 */
using Headend.Api;
using Headend.Platform;
using Headend.Tests.Support;
using Headend.Users;
using Jellyfin.Data.Events.Users;
using Jellyfin.Database.Implementations.Enums;
using Microsoft.Extensions.Logging.Abstractions;
using MediaBrowser.Model.Users;

namespace Headend.Tests.Users;

public class UserAccessTests
{
    [Fact]
    public async Task NewUserLosesLiveTvAndGetsThePlaybackPreferences()
    {
        // The test expects only the first entry of "rum, eng" to become the user's audio
        // preference.
        TestPlugin.Create(c => { c.AudioLanguages = "rum, eng"; c.SubtitleMode = "Always"; });
        var users = new FakeUsers();
        var user = users.Add("ana");
        var access = new NewUserAccess(users.Manager, NullLoggerFactory.Instance);
        await access.StartAsync(CancellationToken.None);
        try
        {
            await new UserCreatedConsumer().OnEvent(new UserCreatedEventArgs(user));
        }
        finally
        {
            // Disposing in finally releases the started service even when the event handler
            // throws.
            access.Dispose();
        }

        Assert.False(users.Policy(user).EnableLiveTvAccess);
        Assert.Equal("rum", users.Configuration(user).AudioLanguagePreference);
        Assert.Equal(SubtitlePlaybackMode.Always, users.Configuration(user).SubtitleMode);
    }

    [Fact]
    public async Task AllowedGenresBecomeBlockedTagsAndOwnTagsStay()
    {
        var users = new FakeUsers();
        // The pre-existing tags are "own", which is not a genre, and "Sport". The test expects
        // "Sport" to be removed because "sport" is allowed, and "own" to stay.
        var user = users.Add("ion", new UserPolicy { BlockedTags = ["own", "Sport"] });
        // The user id is formatted with "N": 32 hex digits and no dashes.
        TestPlugin.Create(c => c.UserChannelAccess = [new() { UserId = user.Id.ToString("N"), Genres = ["stiri", "sport"] }]);
        var access = new GenreAccess(users.Manager, NullLoggerFactory.Instance);
        await access.StartAsync(CancellationToken.None);
        try
        {
            await new UserUpdatedConsumer().OnEvent(new UserUpdatedEventArgs(user));
        }
        finally
        {
            access.Dispose();
        }

        var tags = users.Policy(user).BlockedTags;
        Assert.Contains("own", tags);
        // A genre missing from the allowed list, "Filme", is expected to be added as a blocked
        // tag. The allowed "stiri" is expected to keep "Știri" unblocked.
        Assert.Contains("Filme", tags);
        Assert.DoesNotContain("Știri", tags);
        Assert.DoesNotContain("Sport", tags);
    }

    [Fact]
    public void ApplyPreferencesWritesEveryUserAndRefusesAnUnknownSubtitleMode()
    {
        var users = new FakeUsers();
        var first = users.Add("a");
        users.Add("b");
        // Only the user manager is real. Null is passed for the other dependencies, so
        // PostApplyPreferences must not touch them.
        var controller = new SetupController(null!, null!, null!, users.Manager, null!);

        TestPlugin.Create(c => c.SubtitleLanguages = "eng");
        var applied = Assert.IsType<OperationResult>(controller.PostApplyPreferences(null));
        // The count of 2 covers both users, "a" and "b".
        Assert.Equal(2, applied.Count);
        Assert.Equal("eng", users.Configuration(first).SubtitleLanguagePreference);

        // The whole configuration is replaced. "Sometimes" is not a name in SubtitlePlaybackMode,
        // so the call is expected to fail.
        TestPlugin.Create(c => c.SubtitleMode = "Sometimes");
        var refused = Assert.IsType<OperationResult>(controller.PostApplyPreferences(null));
        Assert.False(refused.Success);
        // The error text is expected to name the rejected value.
        Assert.Contains("Sometimes", refused.Error);
    }
}
