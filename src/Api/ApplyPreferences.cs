/*
 * Request and result types for box operations: an empty preferences request, a restart with a
 * reboot flag and its watchdog status and output, and a guide sync.
 */
using Headend.Monitoring;

namespace Headend.Api;

public sealed class ApplyPreferences
{
}

public sealed class RestartBox
{
    public bool Reboot { get; set; }
}

public sealed class RestartBoxResult
{
    public BoxWatchdogStatus Status { get; set; }

    public string Output { get; set; } = string.Empty;
}

public sealed class SyncEpg
{
    /// <summary>
    /// Defaults to true, so a new instance asks for a guide refresh unless set otherwise.
    /// </summary>
    public bool RefreshGuide { get; set; } = true;
}

public sealed class SyncEpgResult
{
    public int ChangedTuners { get; set; }

    public string? Error { get; set; }
}
