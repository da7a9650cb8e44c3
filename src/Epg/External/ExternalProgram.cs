/*
 * Carries one programme in a provider-neutral form that sources fill and the store merges and
 * saves. The list fields start empty, not null, so parsers can add to them directly. Optional
 * fields stay null when a provider supplies nothing.
 */
using System.Collections.Generic;

namespace Headend.Epg.External;

/// <summary>A programme normalised from any external source. <see cref="Start"/>
/// and <see cref="End"/> are UTC seconds.</summary>
public sealed class ExternalProgram
{
    public long Start { get; set; }
    public long End { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? OriginalTitle { get; set; }
    public string? SubTitle { get; set; }
    public string? Description { get; set; }
    public int? Season { get; set; }
    public int? Episode { get; set; }
    public int? Year { get; set; }
    public string? Rating { get; set; }
    public float? CommunityRating { get; set; }
    public string? ImageUrl { get; set; }
    public string? Url { get; set; }
    public List<string> Categories { get; set; } = [];
    public List<string> Directors { get; set; } = [];
    public List<string> Actors { get; set; } = [];
}
