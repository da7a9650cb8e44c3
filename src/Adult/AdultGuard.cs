/*
 * Hides and blocks tagged adult live TV channels for each account until a PIN unlock opens a timed
 * window. TryUnlock checks the PIN through PinHasher and a failure throttle, records an expiry in
 * _unlockedUntil, then Apply adds or removes Tag in that user's BlockedTags policy. User creation,
 * policy updates and configuration changes lead back into Apply through events. A timer expires
 * windows, reapplies the mask to every user and closes adult live feeds that no unlocked user is
 * watching. Playback events stop tagged items for users who are not unlocked, and StartAsync must
 * run before Instance and the subscriptions exist.
 */
using System.Collections.Concurrent;
using Headend.Platform;
using Headend.LiveTv;
using Headend.Localization;
using Headend.Monitoring;
using Jellyfin.Data.Events;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Session;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using User = Jellyfin.Database.Implementations.Entities.User;

namespace Headend.Adult;

/// <summary>
/// Protejeaza canalele TV pentru adulti cu PIN pe cont: utilizatorii
/// nu vad si nu pot reda canalul etichetat, pana cand introduc PIN-ul (valabil
/// o fereastra limitata). Blocarea se face prin eticheta "headend-adult" in
/// politica utilizatorului; orice utilizator care nu e deblocat primeste
/// canalul blocat.
/// </summary>
public sealed class AdultGuard : IHostedService, IDisposable
{
    /// <summary>Eticheta plasata pe cont cand canalele adulti sunt ascunse.</summary>
    public const string Tag = "headend-adult";

    /// <summary>Serializeaza orice citire-modificare-scriere a politicii.</summary>
    internal static readonly object PolicyLock = new();

    /// <summary>
    /// The sweep leaves younger adult feeds open: a feed started 60 seconds ago is kept even with
    /// no unlocked viewer, while one started 91 seconds ago can be closed.
    /// </summary>
    internal static readonly TimeSpan AdultFeedGrace = TimeSpan.FromSeconds(90);

    private readonly IUserManager _userManager;
    private readonly ISessionManager _sessionManager;
    private readonly ILogger _logger;
    private Timer? _timer;
    /// <summary>
    /// Optional; without it RequestUserId yields null and AllowsAdultStream falls back to
    /// AnyoneUnlocked.
    /// </summary>
    private readonly IHttpContextAccessor? _http;

    public AdultGuard(IUserManager userManager, ISessionManager sessionManager, ILoggerFactory logManager, IHttpContextAccessor? http = null)
    {
        _http = http;
        _userManager = userManager;
        _sessionManager = sessionManager;
        _logger = logManager.CreateLogger("Headend");
    }

    public static AdultGuard? Instance { get; private set; }

    /// <summary>
    /// When the plugin is not loaded, a default configuration is read instead, so the static checks
    /// do not throw on a null instance.
    /// </summary>
    private static PluginConfiguration Settings => Plugin.Instance?.Configuration ?? new PluginConfiguration();

    /// <summary>Protectia e activa daca e pornita din setari.</summary>
    public static bool ProtectionEnabled => Settings.AdultProtectionEnabled;
    /// <summary>
    /// Checks only that a hash is stored; TryUnlock uses it to answer NoPinSet before any
    /// verification.
    /// </summary>
    public static bool PinSet => !string.IsNullOrEmpty(Settings.AdultPinHash);

    /// <summary>Cel putin un cont are fereastra de deblocare deschisa (pentru afisarea avertismentului).</summary>
    public bool AnyoneUnlocked => _unlockedUntil.Values.Any(until => until > DateTimeOffset.UtcNow);

    /// <summary>
    /// Created on first use and kept; failure state is tied to a JSON file in the plugin data
    /// folder, or to a null path when no plugin instance exists.
    /// </summary>
    private PinThrottle Throttle => _throttle ??= new PinThrottle(
        Plugin.Instance == null ? null : Path.Combine(Plugin.Instance.DataFolderPath, "adult-pin-failures.json"));
    private PinThrottle? _throttle;

    // UserId -> pana cand e deblocat (Deblocare temporara)
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _unlockedUntil = new();

    // Userii pentru care scriem acum politica noastra. UpdateUserPolicy
    // ridica evenimentul de actualizare, care reintra in Apply().
    private readonly ConcurrentDictionary<Guid, byte> _updating = new();

    // key -> cand a fost oprita ultima redare, ca sa nu oprim de doua ori pe start + progress.
    private readonly ConcurrentDictionary<string, DateTimeOffset> _recentlyStopped = new(StringComparer.Ordinal);

    // -- viata

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscribes to events and starts the timer; nothing is enforced before this runs.
        Run();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Unsubscribes and stops the timer; Instance stays set after this.
        Dispose();
        return Task.CompletedTask;
    }

    private void Run()
    {
        Instance = this;
        UserEvents.UserCreated += OnUserChanged;
        UserEvents.UserPolicyUpdated += OnUserChanged;
        _sessionManager.PlaybackStart += OnPlayback;
        _sessionManager.PlaybackProgress += OnPlayback;
        Plugin.ConfigurationChanged += OnConfigurationChanged;
        // The first tick comes after 5 seconds, then one every 30 seconds, on a thread-pool thread
        // that can run alongside the event handlers.
        _timer = new Timer(
            _ => OnTimer(),
            null,
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(30));
    }

    public void Dispose()
    {
        UserEvents.UserCreated -= OnUserChanged;
        UserEvents.UserPolicyUpdated -= OnUserChanged;
        _sessionManager.PlaybackStart -= OnPlayback;
        _sessionManager.PlaybackProgress -= OnPlayback;
        Plugin.ConfigurationChanged -= OnConfigurationChanged;
        _timer?.Dispose();
    }

    // -- public: API

    public bool IsUnlocked(Guid userId, out DateTimeOffset until)
        => _unlockedUntil.TryGetValue(userId, out until) && until > DateTimeOffset.UtcNow;

    /// <summary>Utilizatorii scosi explicit din lista nu pot debloca.</summary>
    public bool CanUnlock(User user)
        => !(Settings.AdultUnlockDeniedUsers ?? Array.Empty<string>()).Contains(user.Id.ToString("N"), StringComparer.OrdinalIgnoreCase);

    // -- throttling

    /// <summary>Pana cand e blocat contul acesta, sau null.</summary>
    public DateTimeOffset? LockedOutUntil(Guid userId)
        => Throttle.LockedUntil(userId.ToString(), DateTimeOffset.UtcNow);

    /// <summary>
    /// Incearca deblocarea cu PIN-ul dat. Deblocheaza DOAR utilizatorul
    /// dat — userii scosi explicit din lista nu pot debloca deloc.
    /// </summary>
    public UnlockResult TryUnlock(User user, string pin)
    {
        // One configuration snapshot supplies the enabled flag, hash, salt and limits for this
        // attempt.
        var settings = Settings;
        if (!settings.AdultProtectionEnabled)
            return new(UnlockOutcome.ProtectionDisabled, null, 0);
        // Each rejection before PIN verification returns early, so disabled protection, a missing
        // PIN, a denied user or an active lockout never counts as a failed attempt.
        if (!PinSet)
            return new(UnlockOutcome.NoPinSet, null, 0);
        if (!CanUnlock(user))
            return new(UnlockOutcome.Denied, null, 0);

        // The throttle is keyed by the user id in its default string form, unlike the denied list,
        // which is matched in "N" form.
        var userId = user.Id.ToString();
        var now = DateTimeOffset.UtcNow;
        if (Throttle.LockedUntil(userId, now) is { } locked)
            return new(UnlockOutcome.LockedOut, locked, 0);

        // A missing salt or malformed Base64 makes Verify return false, which is then counted as a
        // failed attempt like a wrong PIN.
        if (!PinHasher.Verify(pin, settings.AdultPinHash!, settings.AdultPinSalt!))
        {
            // The lockout lasts at least one minute: AdultLockoutMinutes 0 gives a 1-minute
            // lockout.
            var fail = Throttle.Fail(userId,
                settings.AdultMaxAttempts,
                TimeSpan.FromMinutes(Math.Max(1, settings.AdultLockoutMinutes)),
                now);
            // A server-wide lock is reported first and under one shared alert key; a per-user lock
            // gets an alert keyed by that user id.
            if (fail.GlobalLocked)
            {
                _logger.LogWarning(
                    "Headend: prea multe PIN-uri gresite pe server intr-o ora; deblocarea e suspendata pentru toti pana la {0:HH:mm}",
                    fail.LockedUntil?.ToLocalTime());
                HeadendAlerts.Raise(
                    "adult-pin-global",
                    L.T("PIN pentru adulți: prea multe încercări greșite", "Adult PIN: too many wrong attempts"),
                    L.T(
                        $"Peste 20 PIN-uri greșite într-o oră, pe mai multe conturi. Deblocarea e suspendată pentru toți până la {fail.LockedUntil?.ToLocalTime():HH:mm}. Ultimul cont: {user.Name}.",
                        $"More than 20 wrong PINs within an hour, across accounts. Unlocking is suspended for everyone until {fail.LockedUntil?.ToLocalTime():HH:mm}. Last account: {user.Name}."),
                    true);
            }
            else if (fail.UserLocked)
            {
                _logger.LogWarning(
                    "Headend: PIN gresit de prea multe ori pentru {0}; deblocarea e suspendata pana la {1:HH:mm}",
                    user.Name,
                    fail.LockedUntil?.ToLocalTime());
                HeadendAlerts.Raise(
                    "adult-pin-" + userId,
                    L.T("PIN pentru adulți greșit de prea multe ori", "Adult PIN wrong too many times"),
                    L.T(
                        $"Contul {user.Name} a greșit PIN-ul de prea multe ori (blocarea nr. {fail.Lockouts}); deblocarea e suspendată până la {fail.LockedUntil?.ToLocalTime():HH:mm}.",
                        $"Account {user.Name} entered a wrong PIN too many times (lockout no. {fail.Lockouts}); unlocking is suspended until {fail.LockedUntil?.ToLocalTime():HH:mm}."),
                    false);
            }
            // A failure that started a lockout reports LockedOut with its end time; otherwise
            // WrongPin with the attempts the throttle says remain.
            return fail.LockedUntil is null
                ? new UnlockResult(UnlockOutcome.WrongPin, null, fail.AttemptsLeft)
                : new UnlockResult(UnlockOutcome.LockedOut, fail.LockedUntil, 0);
        }

        Throttle.Success(userId);
        // The window is at least one minute long and counts from now, so a repeated unlock
        // replaces the old expiry; AdultUnlockMinutes 30 at 20:00 UTC gives 20:30.
        var until = DateTimeOffset.UtcNow.AddMinutes(Math.Max(1, settings.AdultUnlockMinutes));
        _unlockedUntil[user.Id] = until;
        // Runs after the expiry is stored, so Apply sees the user as unlocked and removes the tag.
        Apply(user);
        _logger.LogInformation("Headend: canalele pentru adulti deblocate pentru {0} pana la {1:HH:mm}", user.Name, until.ToLocalTime());
        return new UnlockResult(UnlockOutcome.Unlocked, until, 0);
    }

    public void Lock(User user)
    {
        // After removal Apply re-adds the tag if protection is on, or removes it if protection is
        // off.
        _unlockedUntil.TryRemove(user.Id, out _);
        Apply(user);
    }

    /// <summary>Reaplica masca pentru toti userii (ex: dupa activarea protectiei).</summary>
    public void EnforceAll()
    {
        // Apply returns early for users whose tag already matches, so a steady state makes no
        // policy writes.
        foreach (var user in _userManager.Users)
            Apply(user);
    }

    /// <summary>
    /// The wanted state is hide = protection on and user not unlocked, and the policy is written
    /// only on a mismatch: protection on, window still open and tag present gives hide false, so
    /// the tag is removed.
    /// </summary>
    private void Apply(User user)
    {
        // UpdateUserPolicy raises UserPolicyUpdated, which calls Apply for the same user. The
        // monitor below lets the same thread enter again, so this check is what stops the nested
        // call.
        if (_updating.ContainsKey(user.Id))
            return;

        // Serializes the read-modify-write of BlockedTags, so two concurrent Apply calls cannot
        // overwrite each other's change.
        lock (PolicyLock)
        {
            try
            {
                var hide = ProtectionEnabled && !IsUnlocked(user.Id, out _);
                var policy = _userManager.GetUserPolicy(user);
                // A null tag list counts as empty.
                var tags = policy.BlockedTags ?? Array.Empty<string>();
                var has = tags.Contains(Tag, StringComparer.OrdinalIgnoreCase);
                if (hide == has)
                    return;

                // Other blocked tags are kept; removal drops every case variant of Tag.
                policy.BlockedTags = hide
                    ? tags.Append(Tag).ToArray()
                    : tags.Where(t => !string.Equals(t, Tag, StringComparison.OrdinalIgnoreCase)).ToArray();

                _updating.TryAdd(user.Id, 0);
                try
                {
                    _userManager.UpdateUserPolicy(user.Id, policy);
                }
                finally
                {
                    // Removed in finally, so a throwing update does not leave the user skipped by
                    // every later Apply.
                    _updating.TryRemove(user.Id, out _);
                }
                if (Settings.VerboseLogging)
                    _logger.LogInformation("Headend: canale adulti {0} pentru {1}", hide ? "blocate" : "deblocate", user.Name);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed here, so EnforceAll keeps going with the
                // remaining users.
                _logger.LogError(ex, "Headend: nu am putut actualiza protectia canalelor pentru {0}", user.Name);
            }
        }
    }

    /// <summary>
    /// Selects keys of feeds that are adult, strictly older than the grace period and whose channel
    /// name is not watched, ignoring case. With Ch1 started 2 minutes ago, Ch2 started 30 seconds
    /// ago and watched {"ch1"}, nothing is closed.
    /// </summary>
    internal static List<string> AdultFeedsToClose(
        IEnumerable<(string Key, string ChannelName, bool Adult, DateTimeOffset Started)> feeds,
        ICollection<string> watchedByUnlocked,
        DateTimeOffset now)
    {
        var watched = new HashSet<string>(watchedByUnlocked, StringComparer.OrdinalIgnoreCase);
        return feeds
            .Where(f => f.Adult && now - f.Started > AdultFeedGrace && !watched.Contains(f.ChannelName))
            .Select(f => f.Key)
            .ToList();
    }

    private void SweepAdultFeeds()
    {
        if (!ProtectionEnabled)
            return;
        // Disposed feeds are skipped, and the sweep ends early when no adult feed is open.
        var adult = LiveFeeds.All.Where(f => f.Adult && !f.Disposed).ToList();
        if (adult.Count == 0)
            return;

        // canalele redate acum de utilizatori deblocati
        var watched = new List<string>();
        // Both the item name and its channel name are collected from unlocked users' sessions,
        // because either may match a feed's channel name.
        foreach (var session in _sessionManager.Sessions)
        {
            var playing = session.NowPlayingItem;
            if (playing is null || !IsUnlocked(session.UserId, out _))
                continue;
            if (!string.IsNullOrEmpty(playing.Name))
                watched.Add(playing.Name);
            if (!string.IsNullOrEmpty(playing.ChannelName))
                watched.Add(playing.ChannelName);
        }

        var close = AdultFeedsToClose(
            adult.Select(f => (f.Key, f.ChannelName, f.Adult, f.Started)),
            watched,
            DateTimeOffset.UtcNow);
        foreach (var feed in adult.Where(f => close.Contains(f.Key)))
        {
            _logger.LogWarning("Headend: inchid canalul protejat {Channel}: nu il reda niciun utilizator deblocat", feed.ChannelName);
            feed.CloseAsync("canal protejat fara spectator deblocat");
        }
    }

    // -- public: protectie la streaming

    /// <summary>
    /// Doar userul deblocat are acces: fereastra e pe cont, nu pe server. Fara
    /// user in context, cerem orice fereastra deschisa — nu se poate sti pe
    /// cine reprezinta.
    /// </summary>
    public bool AllowsAdultStream() => AllowsAdultStream(RequestUserId());

    /// <summary>
    /// A known, non-empty requester is judged by their own window only; an unknown or empty one
    /// passes while any account has an open window.
    /// </summary>
    internal bool AllowsAdultStream(Guid? requester)
        => requester is { } id && id != Guid.Empty
            ? IsUnlocked(id, out _)
            : AnyoneUnlocked;

    private Guid? RequestUserId()
    {
        try
        {
            // Yields null when there is no accessor, context or claim, or the claim is not a GUID.
            return Guid.TryParse(_http?.HttpContext?.User?.FindFirst("Jellyfin-UserId")?.Value, out var id)
                ? id : null;
        }
        catch (ObjectDisposedException)
        {
            // A disposed context is treated as no user.
            return null;
        }
    }

    // -- evenimente Jellyfin

    private void OnUserChanged(object? sender, GenericEventArgs<User> e)
    {
        // Events without a user are ignored.
        if (e.Argument is not null)
            Apply(e.Argument);
    }

    /// <summary>
    /// Reapplies every user on the thread pool instead of on the thread raising the change.
    /// </summary>
    private void OnConfigurationChanged(object? sender, EventArgs e)
        => Task.Run(EnforceAll);

    // Expira deblocarile si reimprospateaza masca periodic.
    private void OnTimer()
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            // Only the call whose TryRemove succeeds reapplies and logs for that expiry; a deleted
            // user's entry is dropped without Apply.
            foreach (var (userId, until) in _unlockedUntil)
            {
                if (until <= now && _unlockedUntil.TryRemove(userId, out _))
                {
                    if (_userManager.GetUserById(userId) is { } user)
                    {
                        Apply(user);
                        _logger.LogInformation("Headend: deblocarea canalelor pentru adulti a expirat pentru {0}", user.Name);
                    }
                }
            }
            // Keys older than one minute are pruned, after which the same session and item can be
            // stopped again.
            foreach (var (key, at) in _recentlyStopped)
            {
                if (now - at > TimeSpan.FromMinutes(1))
                    _recentlyStopped.TryRemove(key, out _);
            }
            // Reapplying everyone each tick also restores the tag on any policy that has drifted
            // from the wanted state.
            EnforceAll();
            SweepAdultFeeds();
        }
        catch (Exception ex)
        {
            // Catching here keeps one failing tick from escaping the timer callback; later ticks
            // still run.
            _logger.LogError(ex, "Headend: eroare in verificarea periodica a protectiei");
        }
    }

    // -- blocare pe sesiunile de redare

    private void OnPlayback(object? sender, PlaybackProgressEventArgs e)
    {
        // Only tagged items matter, matched ignoring case; with protection off, an untagged item
        // or no session, playback is left alone.
        if (!ProtectionEnabled || e.Item?.Tags is null
            || !e.Item.Tags.Contains(Tag, StringComparer.OrdinalIgnoreCase)
            || e.Session is null)
        {
            return;
        }
        var session = e.Session;

        // In sesiuni partajate, toti utilizatorii carora li se trimite evenimentul
        // trebuie sa fie inca deblocati; o singura fereastra expirata e suficienta.
        var unlocked = e.Users.Count > 0
            ? e.Users.All(u => IsUnlocked(u.Id, out _))
            : IsUnlocked(session.UserId, out _);
        // When the event lists users, the session owner's own window is not checked separately.
        if (unlocked)
            return;

        // PlaybackStart si primul PlaybackProgress ajung aproape simultan pentru
        // aceeasi redare; sa nu cerem oprirea de doua ori.
        var key = session.Id + "|" + e.Item.Id;
        // Start at t0 adds the key and a progress at t0+1s is skipped. Because pruning runs on
        // 30-second ticks, a still-locked playback is stopped again after roughly one to one and a
        // half minutes.
        if (!_recentlyStopped.TryAdd(key, DateTimeOffset.UtcNow))
            return;

        _logger.LogWarning("Headend: opresc redarea canalului protejat {0} pentru {1} (fara PIN)", e.Item.Name, session.UserName);
        // Not awaited; StopPlaybackAsync catches and logs its own errors.
        _ = StopPlaybackAsync(session.Id);
    }

    private async Task StopPlaybackAsync(string sessionId)
    {
        try
        {
            // Stop is sent before the message, so if stopping throws, no message is shown.
            await _sessionManager.SendPlaystateCommand(null, sessionId, new PlaystateRequest
            {
                Command = PlaystateCommand.Stop
            }, CancellationToken.None).ConfigureAwait(false);

            // The message stays on screen for 10000 ms, that is 10 seconds.
            await _sessionManager.SendMessageCommand(null, sessionId, new MessageCommand
            {
                Header = L.T("Canal protejat", "Protected channel"),
                Text = L.T("Acest canal cere PIN. Deblochează-l din meniul tău: Canale adulți.", "This channel requires a PIN. Unlock it from your menu: Adult channels."),
                TimeoutMs = 10000
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Headend: nu am putut opri sesiunea {0}", sessionId);
        }
    }
}
