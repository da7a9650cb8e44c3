/*
 * Tests the adult-channel unlock flow. UnlockController answers PIN attempts, locking and status
 * for the signed-in user, while AdultGuard keeps AdultGuard.Tag among the blocked tags of each
 * locked user and stops playback of tagged channels. Each test calls Start, which configures the
 * test plugin with the hashed PIN and runs the guard over fake users and a fake session manager.
 * Start then returns a controller whose HttpContext carries the user's id claim. The fake session
 * manager records sent commands in _sent and keeps the PlaybackStart handler the guard subscribes,
 * so a test can raise playback itself.
 */
using System.Security.Claims;
using Headend.Adult;
using Headend.Api;
using Headend.Tests.Support;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Session;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Headend.Tests.Adult;

public sealed class UnlockTests : IDisposable
{
    private const string Pin = "246810";
    /// <summary>
    /// Hashed once for the class; Start stores this hash and salt so that Pin is the correct PIN.
    /// </summary>
    private static readonly (string Hash, string Salt) Hashed = PinHasher.Hash(Pin);

    private readonly FakeUsers _users = new();
    private readonly List<string> _sent = [];
    /// <summary>
    /// Continuations run asynchronously, so the awaiting test never resumes inline inside the fake
    /// SendMessageCommand call.
    /// </summary>
    private readonly TaskCompletionSource<MessageCommand> _message = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set when the guard subscribes through add_PlaybackStart on the fake session manager.
    /// </summary>
    private EventHandler<PlaybackProgressEventArgs>? _playbackStart;
    private AdultGuard? _guard;

    public void Dispose() => _guard?.Dispose();

    [Fact]
    public void Page_IsServedFromThePlugin()
    {
        // A null user gives a controller with no id claim, so the page is served without sign-in.
        var page = (ContentResult)Controller(null).GetUnlockPage();

        Assert.StartsWith("text/html", page.ContentType);
        Assert.Contains("/Headend/Unlock/Status", page.Content);
        Assert.Contains("Users/AuthenticateByName", page.Content);
    }

    [Fact]
    public void RightPin_UnlocksTheUser_AndLiftsTheTag()
    {
        var user = _users.Add("ana");
        var controller = Start(user);
        // EnforceAll in Start has already tagged the locked user before any PIN is tried.
        Assert.Contains(AdultGuard.Tag, _users.Policy(user).BlockedTags);

        var result = controller.PostUnlock(new UnlockAdult { Pin = Pin }).Value!;

        Assert.Equal(UnlockOutcome.Unlocked, result.Outcome);
        Assert.True(result.Until > DateTimeOffset.UtcNow.AddMinutes(239));
        Assert.DoesNotContain(AdultGuard.Tag, _users.Policy(user).BlockedTags);
        // Status reports the same expiry that the unlock returned.
        Assert.Equal(result.Until, controller.GetStatus().Value!.UnlockedUntil);
    }

    [Fact]
    public void WrongPins_CountDown_ThenLockOut()
    {
        var user = _users.Add("bob");
        var controller = Start(user, cfg => cfg.AdultMaxAttempts = 3);

        // With three attempts allowed, the first two wrong PINs leave 2 and then 1 remaining, and
        // the third locks the user out for at least 14 minutes.
        Assert.Equal(new UnlockResult(UnlockOutcome.WrongPin, null, 2), controller.PostUnlock(new UnlockAdult { Pin = "111111" }).Value);
        Assert.Equal(new UnlockResult(UnlockOutcome.WrongPin, null, 1), controller.PostUnlock(new UnlockAdult { Pin = "222222" }).Value);
        var locked = controller.PostUnlock(new UnlockAdult { Pin = "333333" }).Value!;
        Assert.Equal(UnlockOutcome.LockedOut, locked.Outcome);
        Assert.True(locked.Until > DateTimeOffset.UtcNow.AddMinutes(14));

        // Even the right PIN waits for the lockout to end.
        Assert.Equal(UnlockOutcome.LockedOut, controller.PostUnlock(new UnlockAdult { Pin = Pin }).Value!.Outcome);
        var status = controller.GetStatus().Value!;
        Assert.Equal(locked.Until, status.LockedOutUntil);
        Assert.Null(status.UnlockedUntil);
        Assert.Contains(AdultGuard.Tag, _users.Policy(user).BlockedTags);
    }

    [Fact]
    public void DeniedUser_CannotUnlock()
    {
        var user = _users.Add("kid");
        // The denied list holds user ids in the "N" format: 32 hex digits without dashes.
        var controller = Start(user, cfg => cfg.AdultUnlockDeniedUsers = [user.Id.ToString("N")]);

        Assert.Equal(UnlockOutcome.Denied, controller.PostUnlock(new UnlockAdult { Pin = Pin }).Value!.Outcome);
        Assert.False(controller.GetStatus().Value!.CanUnlock);
        Assert.Contains(AdultGuard.Tag, _users.Policy(user).BlockedTags);
    }

    [Fact]
    public void Lock_AfterUnlock_HidesTheChannelsAgain()
    {
        var user = _users.Add("dan");
        var controller = Start(user);
        controller.PostUnlock(new UnlockAdult { Pin = Pin });

        var status = controller.PostLock().Value!;

        Assert.Null(status.UnlockedUntil);
        // The lock also clears the guard's own unlock state, not only the status shown to the
        // user.
        Assert.False(_guard!.IsUnlocked(user.Id, out _));
        Assert.Contains(AdultGuard.Tag, _users.Policy(user).BlockedTags);
    }

    [Fact]
    public async Task Playback_OfAnAdultChannel_ByALockedUser_IsStoppedWithAMessage()
    {
        var user = _users.Add("eve");
        Start(user);
        // The session id "s1" is the prefix that the fake commands record in _sent.
        var session = new SessionInfo(Sessions(), NullLogger.Instance) { Id = "s1", UserId = user.Id };

        // The event is raised directly, as Jellyfin would raise it on playback start, with a
        // channel carrying the adult tag.
        _playbackStart!(null, new PlaybackProgressEventArgs
        {
            Item = new LiveTvChannel { Id = Guid.NewGuid(), Name = "Hot", Tags = [AdultGuard.Tag] },
            Session = session,
            Users = [user],
        });

        // Waits up to five seconds for the message, then checks that Stop was sent before it.
        var message = await _message.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(["s1:Stop", "s1:message"], _sent);
        Assert.Contains("PIN", message.Text);
    }

    [Fact]
    public void OtherOutcomes_ProtectionOff_NoPin_NoUser()
    {
        var user = _users.Add("fay");
        var controller = Start(user, cfg => cfg.AdultProtectionEnabled = false);
        Assert.Equal(UnlockOutcome.ProtectionDisabled, controller.PostUnlock(new UnlockAdult { Pin = Pin }).Value!.Outcome);
        // With protection off the user may have no blocked tags at all, hence the empty fallback.
        Assert.DoesNotContain(AdultGuard.Tag, _users.Policy(user).BlockedTags ?? []);

        // Recreating the plugin with no PIN hash changes the answer of the same controller, so the
        // controller reads the configuration on each request.
        TestPlugin.Create();
        Assert.Equal(UnlockOutcome.NoPinSet, controller.PostUnlock(new UnlockAdult { Pin = Pin }).Value!.Outcome);

        // A random id unknown to the fake users is answered with Unauthorized.
        var stranger = Controller(Guid.NewGuid());
        Assert.IsType<UnauthorizedResult>(stranger.GetStatus().Result);
        Assert.IsType<UnauthorizedResult>(stranger.PostUnlock(new UnlockAdult { Pin = Pin }).Result);
    }

    /// <summary>Configures the plugin with the PIN, starts the guard (which tags every locked user) and signs the user in.</summary>
    private UnlockController Start(User user, Action<PluginConfiguration>? configure = null)
    {
        TestPlugin.Create(cfg =>
        {
            (cfg.AdultPinHash, cfg.AdultPinSalt) = Hashed;
            configure?.Invoke(cfg);
        });
        _guard = new AdultGuard(_users.Manager, Sessions(), NullLoggerFactory.Instance);
        _guard.StartAsync(CancellationToken.None);
        // Tags every locked user at once, so tests can assert on the policy without waiting for
        // events.
        _guard.EnforceAll();
        return Controller(user.Id);
    }

    /// <summary>
    /// Fake maps member names to handlers; event subscriptions arrive as add_ and remove_ calls.
    /// PlaybackProgress subscriptions are accepted and ignored.
    /// </summary>
    private ISessionManager Sessions() => Fake<ISessionManager>.Of(
        ("add_PlaybackStart", a => _playbackStart += (EventHandler<PlaybackProgressEventArgs>)a[0]!),
        ("remove_PlaybackStart", a => _playbackStart -= (EventHandler<PlaybackProgressEventArgs>)a[0]!),
        ("add_PlaybackProgress", _ => null),
        ("remove_PlaybackProgress", _ => null),
        ("SendPlaystateCommand", a =>
        {
            // Argument 1 is the session id and argument 2 the request, which records entries such
            // as "s1:Stop".
            _sent.Add(a[1] + ":" + ((PlaystateRequest)a[2]!).Command);
            return Task.CompletedTask;
        }),
        ("SendMessageCommand", a =>
        {
            _sent.Add(a[1] + ":message");
            _message.TrySetResult((MessageCommand)a[2]!);
            return Task.CompletedTask;
        }));

    private UnlockController Controller(Guid? userId)
    {
        // The controller finds the user through the "Jellyfin-UserId" claim; a null userId gives
        // an identity with no claims.
        var identity = new ClaimsIdentity(userId is { } id ? [new Claim("Jellyfin-UserId", id.ToString())] : [], "test");
        return new UnlockController(_users.Manager)
        {
            ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(identity) } },
        };
    }
}
