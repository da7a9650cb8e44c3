using System;

namespace Headend.Adult;

/// <summary>A Rating-PIN entry with enough information for the client to explain lockout and attempts left.</summary>
public sealed record UnlockResult(
    UnlockOutcome Outcome,
    DateTimeOffset? Until = null,
    int AttemptsLeft = 0);
