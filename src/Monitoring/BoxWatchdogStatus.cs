using Headend.Enigma2;

namespace Headend.Monitoring;

/// <summary>Read-only state of the box watchdog.</summary>
public sealed class BoxWatchdogStatus
{
    /// <summary>
    /// Defaults to false, so a new status reads as disabled, the state LastResult reports as
    /// Unknown.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// Nullable, so an instance never given a probe time reports none instead of
    /// DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset? LastProbe { get; set; }
    /// <summary>Working, Warming, Hung, Failed, Unknown (disabled), Writing (user's save in progress),
    /// PreemptedByUser (user activity during the probe) or PreemptedByShutdown (Jellyfin is stopping).</summary>
    public string? LastResult { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset? HungSince { get; set; }
    /// <summary>
    /// Null by default; LastRestartKind names the action used for this same intervention.
    /// </summary>
    public DateTimeOffset? LastRestart { get; set; }
    /// <summary>Which action the last intervention used: <c>Restart</c> or <c>Reset</c>.</summary>
    public string? LastRestartKind { get; set; }
    public string? LastRestartOutput { get; set; }
    /// <summary>Interventions started and still within the 24-hour window (the cap).</summary>
    public int Restarts24h { get; set; }
    public bool Restarting { get; set; }
    /// <summary>True when the box declares standby.</summary>
    public bool? InStandby { get; set; }
    /// <summary>When the watcher last tried to bring the box out of standby.</summary>
    public DateTimeOffset? LastStandbyCommand { get; set; }
    /// <summary>Read-only diagnostics collected before the decision — nothing is restarted by collecting them.</summary>
    public string? LastDiagnostics { get; set; }
}
