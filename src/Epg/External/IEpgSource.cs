using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Headend.Epg.External;

/// <summary>One provider site whose programmes are merged into the guide.
/// Each implementation owns its page format.</summary>
public interface IEpgSource
{
    /// <summary>
    /// Becomes part of the store's file name and its cache key, compared ignoring case.
    /// </summary>
    string Id { get; }
    string Name { get; }
    /// <summary>Guide days covered per request: 7 for pages that carry the
    /// whole week in one response (cinemagia), 1 for grids fetched per
    /// day.</summary>
    int DaysPerRequest { get; }
    /// <summary>Programmes for the given day (source time).</summary>
    Task<List<ExternalProgram>> GetProgramsAsync(SourceChannel channel, DateOnly day, CancellationToken cancellationToken);
    /// <summary>The source's channel directory (provider-specific ids).</summary>
    Task<List<SourceChannel>> GetChannelsAsync(CancellationToken cancellationToken);
}

/// <summary>One channel as announced by a source; <see cref="Id"/> keys its
/// programme feed, <see cref="Name"/> is the match hint.</summary>
public sealed class SourceChannel
{
    /// <summary>
    /// The matcher also indexes this id's SNP key, not just the name.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Category { get; set; }
}
