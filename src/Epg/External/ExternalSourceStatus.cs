/*
 * Holds one external EPG source's state as reported to the administrator: its enabled flag, its
 * channel and mapping counts, its programme count and its last sync result.
 */
using System;

namespace Headend.Epg.External;

/// <summary>One external EPG source's state for the administrator.</summary>
public sealed class ExternalSourceStatus
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool Enabled { get; set; }

    public int SourceChannels { get; set; }

    public int MappedChannels { get; set; }

    public int Programs { get; set; }

    public DateTimeOffset? LastSync { get; set; }

    public string? LastError { get; set; }
}
