using System.Text.Json;
using System.Text.Json.Serialization;

namespace Headend.Adult;

/// <summary>
/// Rate-limits (user, PIN) combinations so a key-mashing verifier can't brute-force 10,000
/// combinations in seconds. Two layers, per user and global.
///
/// Per user: <c>MaxAttempts</c> wrong entries (at least 1) trigger a lockout that doubles with each
/// consecutive lockout (`base` → 2× → 4× → …, capped at 24 h). Only wrong entries count.
///
/// Global: no more than <see cref="GlobalBudget"/> failures inside a 1 h window. Enough for
/// real fumbling, nowhere near enough to guess a 4-digit PIN.
///
/// State is persisted so a bounce doesn't hand out a free budget.
/// </summary>
internal sealed class PinThrottle
{
    /// <summary>Global failures allowed per hour before the global lockout kicks in.</summary>
    public const int GlobalBudget = 20;

    /// <summary>
    /// This also serves as the base of the global back-off. The first global lockout lasts 1 hour,
    /// then 2, 4 and so on, up to MaxLockout.
    /// </summary>
    public static readonly TimeSpan GlobalWindow = TimeSpan.FromHours(1);
    public static readonly TimeSpan MaxLockout = TimeSpan.FromHours(24);

    /// <summary>An account that stops failing for this long starts back at zero.</summary>
    private static readonly TimeSpan Decay = TimeSpan.FromHours(24);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// What a recorded wrong PIN led to. <c>LockedUntil</c> is <c>null</c> while the caller
    /// still has budget.
    /// </summary>
    public readonly record struct FailResult(
        DateTimeOffset? LockedUntil,
        int AttemptsLeft,
        bool UserLocked,
        bool GlobalLocked,
        int Lockouts);

    internal sealed class State
    {
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)] // read into this dictionary, keeping its comparer
        public Dictionary<string, Entry> Users { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Timestamps of failures still inside GlobalWindow. They are pruned on every Fail and
        /// emptied when a global lock is set.
        /// </summary>
        public List<DateTimeOffset> Recent { get; set; } = [];

        public DateTimeOffset GlobalLockedUntil { get; set; }
        public DateTimeOffset GlobalLastLock { get; set; }
        public int GlobalLockouts { get; set; }
    }

    internal sealed class Entry
    {
        public int Count { get; set; }
        public int Lockouts { get; set; }
        /// <summary>
        /// The default value, DateTimeOffset.MinValue, means never locked.
        /// </summary>
        public DateTimeOffset LockedUntil { get; set; }
        public DateTimeOffset LastFailure { get; set; }
    }

    private readonly object _lock = new();
    private readonly string? _path;
    private State _state;

    /// <summary>
    /// Opens (or creates) the throttle, persisting to <paramref name="path"/> when given.
    /// A missing or unreadable file starts the throttle fresh rather than locking everyone out.
    /// </summary>
    public PinThrottle(string? path)
    {
        _path = path;
        _state = Load(path);
    }

    /// <summary>When the user is currently locked out, or <c>null</c>.</summary>
    public DateTimeOffset? LockedUntil(string user, DateTimeOffset now)
    {
        // The later of the global lock and the user's lock wins. For example, global until 10:00
        // and user until 10:30 gives 10:30.
        lock (_lock)
        {
            var until = _state.GlobalLockedUntil;
            if (_state.Users.TryGetValue(user, out var e) && e.LockedUntil > until)
            {
                until = e.LockedUntil;
            }
            return until > now ? until : null;
        }
    }

    /// <summary>Records a wrong PIN and reports what happened.</summary>
    public FailResult Fail(string user, int maxAttempts, TimeSpan baseLockout, DateTimeOffset now)
    {
        lock (_lock)
        {
            var max = Math.Max(1, maxAttempts);
            // The entry is created on the first failure. Keys are case-insensitive through the
            // Users comparer.
            var e = _state.Users.TryGetValue(user, out var found) ? found : _state.Users[user] = new();

            // A quiet account earns its budget back, and old lockouts no longer count against it.
            if (now - e.LastFailure > Decay && now - e.LockedUntil > Decay) // quiet since the lockout ended, too
            {
                e.Lockouts = 0;
                e.Count = 0;
            }

            e.LastFailure = now;
            e.Count++;

            // A run of wrong PINs earns this account its lockout — only wrong entries count.
            var userLock = false;
            // Count restarts at each lockout, so the next lock needs another max failures after it
            // ends. For example, with max 3 and a 5-minute base: the 3rd wrong PIN locks for 5
            // minutes, the 6th for 10, the 9th for 20.
            if (e.Count >= max)
            {
                e.Count = 0;
                e.Lockouts++;
                e.LockedUntil = now + Backoff(baseLockout, e.Lockouts);
                userLock = true;
            }

            // Global budget: no more than GlobalBudget failures in any GlobalWindow.
            _state.Recent.RemoveAll(t => now - t > GlobalWindow);
            _state.Recent.Add(now);
            var globalLock = false;
            // The lock trips on the 20th failure inside the hour, counting the current one.
            if (_state.Recent.Count >= GlobalBudget)
            {
                // A global lock more than 24 hours after the previous one starts doubling again
                // from 1 hour.
                if (now - _state.GlobalLastLock > Decay)
                {
                    _state.GlobalLockouts = 0;
                }
                _state.GlobalLockouts++;
                _state.GlobalLastLock = now;
                _state.GlobalLockedUntil = now + Backoff(GlobalWindow, _state.GlobalLockouts);
                _state.Recent.Clear();
                globalLock = true;
            }

            // Saving under _lock keeps file writes from interleaving.
            Save();

            // Same rule as LockedUntil, but for use while _lock is already held.
            var locked = LockedUntilUnlocked(user, now);
            // For example, with max 5 after 2 wrong PINs, 3 attempts are left. During any lock, 0
            // are left.
            return new FailResult(locked, locked is null ? max - e.Count : 0,
                userLock, globalLock, e.Lockouts);
        }
    }

    /// <summary>A valid unlock puts the user's count and lockouts back to zero.</summary>
    public void Success(string user)
    {
        lock (_lock)
        {
            if (_state.Users.Remove(user))
            {
                Save();
            }
        }
    }

    /// <summary>Back-off: <c>base</c>, 2×, 4×, … per consecutive lockout, capped at <see cref="MaxLockout"/>.</summary>
    internal static TimeSpan Backoff(TimeSpan baseLockout, int lockouts)
    {
        // For example, a 10-minute base at lockout 3 gives 10 × 2² = 40 minutes. The cap is 1440
        // minutes. A lockouts value of 0 or less yields the base. The exponent is clamped to 20.
        var minutes = Math.Min(Math.Max(1, baseLockout.TotalMinutes) * Math.Pow(2, Math.Clamp(lockouts - 1, 0, GlobalBudget)),
            MaxLockout.TotalMinutes);
        return TimeSpan.FromMinutes(minutes);
    }

    private DateTimeOffset? LockedUntilUnlocked(string user, DateTimeOffset now)
    {
        var until = _state.GlobalLockedUntil;
        if (_state.Users.TryGetValue(user, out var e) && e.LockedUntil > until)
        {
            until = e.LockedUntil;
        }
        return until > now ? until : null;
    }

    // --- Persistence ----------------------------------------------------------------------

    private static State Load(string? path)
    {
        try
        {
            if (path is not null && File.Exists(path))
            {
                // A file that contains JSON null gives a fresh state.
                return JsonSerializer.Deserialize<State>(File.ReadAllText(path), Json) ?? new State();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A corrupt or unreadable file starts the throttle fresh rather than locking everyone out.
        }

        return new State();
    }

    private void Save()
    {
        if (_path is null)
        {
            return;
        }

        try
        {
            // The state is written beside the target and then moved over it. A failure mid-write
            // leaves the previous file in place.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_state, Json));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unwritable spot degrades to in-memory throttling; unlocking itself is unaffected.
        }
    }
}
