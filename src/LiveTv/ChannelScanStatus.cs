using System;
using System.Collections.Generic;

namespace Headend.LiveTv;

/// <summary>State of the channel scan, for the dashboard.</summary>
public sealed class ChannelScanStatus
{
    /// <summary>False if scanning is turned off.</summary>
    public bool Enabled { get; set; }

    /// <summary>True if a round is running now; new rounds will not start over it.</summary>
    public bool Running { get; set; }

    /// <summary>The channel being tried now, if anything is.</summary>
    public string? Current { get; set; }

    /// <summary>Channels whose scan is up to date.</summary>
    public int Fresh { get; set; }

    /// <summary>Channels which are still waiting to be scanned.</summary>
    public int Pending { get; set; }

    /// <summary>How many channels were scanned in the last round.</summary>
    public int ScannedLastRun { get; set; }

    /// <summary>How many channels failed in the last round.</summary>
    public int FailedLastRun { get; set; }

    /// <summary>The start of the last round; null if there has not been any.</summary>
    public DateTimeOffset? LastRun { get; set; }

    /// <summary>Why the last round ended; null if none has ended yet.</summary>
    public string? LastStop { get; set; }

    /// <summary>Error messages from the last round.</summary>
    public List<string> LastErrors { get; set; } = new();
}
