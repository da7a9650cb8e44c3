// Stands in for Jellyfin's users (IUserManager: users with a policy and a configuration, kept in the data folder, whose
// creation and policy updates reach the registered IEventConsumers), sessions (ISessionManager: playback events, and
// the commands sent to a session, kept for GET /Sessions), activity log (IActivityManager) and authentication (a
// token mapped to a user, claim Jellyfin-UserId, role Administrator for the policy RequiresElevation).
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Jellyfin.Data.Enums;
using Jellyfin.Data.Events.Users;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Session;
using MediaBrowser.Model.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Headend.Stubs;

/// <summary>
/// Keeps user accounts and their sign-in tokens in users.json under the data path, along with
/// sessions, the activity log and token authentication. UserStore loads the accounts on
/// construction, creates an administrator when there are none, writes the whole list after each
/// change under a lock on it, and passes user creation and policy updates to each registered event
/// consumer. JellyfinAuth resolves a request's token to an account through UserStore and builds its
/// claims, while SessionStore turns playback reports into session state and events and records the
/// commands sent to sessions.
/// </summary>
public sealed class Account
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    /// <summary>SHA-256 of the password (hex); that of "" for none.</summary>
    public string Password { get; set; } = string.Empty;

    public UserPolicy Policy { get; set; } = new();

    public UserConfiguration Configuration { get; set; } = new();

    public List<string> Tokens { get; set; } = [];

    /// <summary>
    /// This User carries only the name and id, while the policy and configuration stay on the
    /// Account; Jellyfin's User entity holds its own permissions and preferences.
    /// </summary>
    [JsonIgnore]
    public User User => field ??= new User(Name, "Default", "Default") { Id = Id };
}

public sealed class UserStore
{
    private readonly string _file;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<UserStore> _logger;
    private readonly List<Account> _accounts;

    public UserStore(ServerPaths paths, IServiceScopeFactory scopes, ILogger<UserStore> logger)
    {
        _file = Path.Combine(paths.DataPath, "users.json");
        _scopes = scopes;
        _logger = logger;
        _accounts = File.Exists(_file) ? JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(_file))! : [];
        if (_accounts.Count == 0)
        {
            // The first user, as Jellyfin's startup wizard leaves it: an administrator.
            _accounts.Add(new Account { Name = "admin", Password = Hash(string.Empty), Policy = new UserPolicy { IsAdministrator = true }, Tokens = [NewToken()] });
            Save();
        }
    }

    public string AdminToken => _accounts.First(a => a.Policy.IsAdministrator).Tokens[0];

    public IEnumerable<User> GetUsers() => Accounts.Select(a => a.User);

    public User? GetUserById(Guid id) => Find(id)?.User;

    /// <summary>
    /// The remote end point is ignored, and only id, name, password presence, policy and
    /// configuration are filled in.
    /// </summary>
    public UserDto GetUserDto(User user, string? remoteEndPoint)
    {
        var account = Find(user.Id)!;
        return new UserDto { Id = account.Id, Name = account.Name, HasPassword = account.Password != Hash(string.Empty), Policy = Copy(account.Policy), Configuration = Copy(account.Configuration) };
    }

    public async Task<User> CreateUserAsync(string name)
    {
        var account = new Account { Name = name, Password = Hash(string.Empty) };
        lock (_accounts)
        {
            // Only a name already taken is refused; Jellyfin also rejects names with characters it
            // does not allow.
            if (_accounts.Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("A user with the name '" + name + "' already exists.");
            }

            _accounts.Add(account);
            Save();
        }

        await PublishAsync(new UserCreatedEventArgs(account.User)).ConfigureAwait(false);
        return account.User;
    }

    public async Task UpdatePolicyAsync(Guid userId, UserPolicy policy)
    {
        var account = Find(userId) ?? throw new ArgumentException("User not found", nameof(userId));
        lock (_accounts)
        {
            account.Policy = Copy(policy);
            Save();
        }

        await PublishAsync(new UserUpdatedEventArgs(account.User)).ConfigureAwait(false);
    }

    public Task UpdateConfigurationAsync(Guid userId, UserConfiguration config)
    {
        var account = Find(userId) ?? throw new ArgumentException("User not found", nameof(userId));
        lock (_accounts)
        {
            account.Configuration = Copy(config);
            Save();
        }

        return Task.CompletedTask;
    }

    public void SetPassword(Guid userId, string password)
    {
        lock (_accounts)
        {
            Find(userId)!.Password = Hash(password);
            Save();
        }
    }

    /// <summary>A new token for the user with this name and password, else null.</summary>
    public (Account Account, string Token)? Authenticate(string name, string password)
    {
        lock (_accounts)
        {
            var account = _accounts.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase) && a.Password == Hash(password));
            if (account is null)
            {
                return null;
            }

            var token = NewToken();
            account.Tokens.Add(token);
            Save();
            return (account, token);
        }
    }

    public Account? ByToken(string token) => Accounts.FirstOrDefault(a => a.Tokens.Contains(token));

    public Account? Find(Guid id) => Accounts.FirstOrDefault(a => a.Id == id);

    private List<Account> Accounts
    {
        get
        {
            lock (_accounts)
            {
                return [.. _accounts];
            }
        }
    }

    // As Jellyfin's event manager: every registered consumer, in a scope; a failing one is logged.
    private async Task PublishAsync<T>(T eventArgs)
        where T : EventArgs
    {
        using var scope = _scopes.CreateScope();
        foreach (var consumer in scope.ServiceProvider.GetServices<IEventConsumer<T>>())
        {
            try
            {
                await consumer.OnEvent(eventArgs).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Uncaught exception in EventConsumer {Type}", consumer.GetType());
            }
        }
    }

    private void Save() => File.WriteAllText(_file, JsonSerializer.Serialize(_accounts));

    // Jellyfin hands out fresh objects: a change counts only once it is written back.
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}

public sealed record SessionCommand(DateTimeOffset At, string SessionId, string Kind, string Text);

public sealed class SessionStore(LibraryStore library)
{
    private readonly ConcurrentDictionary<string, SessionInfo> _byToken = new();

    public event EventHandler<PlaybackProgressEventArgs>? PlaybackStart;

    public event EventHandler<PlaybackProgressEventArgs>? PlaybackProgress;

    public IEnumerable<SessionInfo> Sessions => _byToken.Values;

    public ConcurrentQueue<SessionCommand> Commands { get; } = new();

    public Task SendPlaystateCommand(string? controllingSessionId, string sessionId, PlaystateRequest command, CancellationToken cancellationToken)
        => Record(sessionId, "Playstate", command.Command.ToString());

    public Task SendMessageCommand(string? controllingSessionId, string sessionId, MessageCommand command, CancellationToken cancellationToken)
        => Record(sessionId, "Message", command.Header + ": " + command.Text);

    /// <summary>A client's report (start, progress or stop): the session's now-playing item, and the event Jellyfin raises.</summary>
    public void Report(Account account, string token, PlaybackProgressInfo info, bool started, bool stopped)
    {
        var session = _byToken.GetOrAdd(token, _ => new SessionInfo(Stand<ISessionManager>.Over(this), NullLogger.Instance)
        {
            Id = Guid.NewGuid().ToString("N"), UserId = account.Id, UserName = account.Name, Client = "Headend stand-in", DeviceName = "Browser",
        });
        var item = library.Channel(info.ItemId);
        session.FullNowPlayingItem = stopped ? null : item;
        session.NowPlayingItem = stopped || item is null ? null : new BaseItemDto { Id = item.Id, Name = item.Name, ChannelName = item.Name, Type = BaseItemKind.TvChannel };
        session.LastActivityDate = DateTime.UtcNow;
        // A stop clears the now-playing item but raises no event, whereas Jellyfin raises
        // PlaybackStopped.
        if (stopped)
        {
            return;
        }

        (started ? PlaybackStart : PlaybackProgress)?.Invoke(this, new PlaybackProgressEventArgs
        {
            Item = item, Users = [account.User], Session = session, MediaInfo = session.NowPlayingItem, MediaSourceId = info.MediaSourceId,
            PlaySessionId = info.PlaySessionId, IsPaused = info.IsPaused, PlaybackPositionTicks = info.PositionTicks, DeviceName = session.DeviceName, ClientName = session.Client,
        });
    }

    /// <summary>
    /// Commands are only queued here for GET /Sessions and never reach a client.
    /// </summary>
    private Task Record(string sessionId, string kind, string text)
    {
        Commands.Enqueue(new SessionCommand(DateTimeOffset.UtcNow, sessionId, kind, text));
        return Task.CompletedTask;
    }
}

public sealed class ActivityStore
{
    private readonly ConcurrentStack<ActivityLog> _entries = new();

    public IEnumerable<ActivityLog> Entries => _entries;

    public Task CreateAsync(ActivityLog entry)
    {
        _entries.Push(entry);
        return Task.CompletedTask;
    }
}

/// <summary>Jellyfin's authentication: the token of X-Emby-Token, of Authorization: MediaBrowser Token="...", or of ?api_key=.</summary>
public sealed partial class JellyfinAuth(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, UserStore users)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "CustomAuthentication";

    public static string? TokenOf(HttpRequest request)
    {
        string? header = request.Headers["X-Emby-Token"];
        if (string.IsNullOrEmpty(header) && TokenInAuthorization().Match(request.Headers.Authorization.ToString()) is { Success: true } match)
        {
            header = match.Groups[1].Value;
        }

        return string.IsNullOrEmpty(header) ? request.Query["api_key"].FirstOrDefault() : header;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (TokenOf(Request) is not { Length: > 0 } token)
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        if (users.ByToken(token) is not { } account)
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid token."));
        }

        var identity = new ClaimsIdentity(
            [
                new Claim(ClaimTypes.Name, account.Name),
                new Claim(ClaimTypes.Role, account.Policy.IsAdministrator ? "Administrator" : "User"),
                new Claim("Jellyfin-UserId", account.Id.ToString("N")),
                new Claim("Jellyfin-Token", token),
            ],
            SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }

    [GeneratedRegex("^(?:MediaBrowser|Emby) .*Token=\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex TokenInAuthorization();
}
