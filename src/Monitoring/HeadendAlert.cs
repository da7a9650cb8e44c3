using System;

namespace Headend.Monitoring;

/// <summary>A condition raised through <see cref="HeadendAlerts.Raise"/>.</summary>
public sealed class HeadendAlert
{
    public string Key { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public bool Error { get; set; }

    /// <summary>Gets or sets when it was last logged.</summary>
    public DateTimeOffset At { get; set; }

    /// <summary>Gets or sets how many times it was raised.</summary>
    public int Count { get; set; }
}
