/*
 * Plain holder for a fetched channel catalogue and its fetch time, whose collections default to
 * empty instead of null.
 */
using System;
using System.Collections.Generic;

namespace Headend.Channels;

/// <summary>
/// Channel catalogue data, with the time it was fetched.
/// </summary>
public sealed class IptvOrgData
{
    public DateTimeOffset Fetched { get; set; }

    public List<IptvOrgChannel> Channels { get; set; } = new();
}

public sealed class IptvOrgChannel
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public List<string> AltNames { get; set; } = new();

    public string Country { get; set; } = string.Empty;

    public List<string> Categories { get; set; } = new();

    public List<string> Languages { get; set; } = new();

    public bool Nsfw { get; set; }

    public string? Logo { get; set; }

    /// <summary>
    /// Guide keys are compared without regard to case.
    /// </summary>
    public Dictionary<string, string> Guides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
