namespace Headend.Adult;

/// <summary>
/// Result of a single PIN unlock attempt; Unlocked is the only value that reports an open session.
/// </summary>
public enum UnlockOutcome
{
    /// <summary>PIN accepted; the session is open.</summary>
    Unlocked,
    /// <summary>Wrong PIN (attempt counted).</summary>
    WrongPin,
    /// <summary>Too many bad attempts; try again later.</summary>
    LockedOut,
    /// <summary>The caller isn't a Jellyfin user.</summary>
    Denied,
    /// <summary>This user has no PIN yet — go set one up.</summary>
    NoPinSet,
    /// <summary>Protection is off for this user; sessions aren't needed.</summary>
    ProtectionDisabled,
}
