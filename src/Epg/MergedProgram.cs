namespace Headend.Epg;

/// <summary>Un program din ghidul unit: cel al receptorului, completat din sursele externe.</summary>
public sealed class MergedProgram
{
    public long Start { get; set; }

    public long End { get; set; }

    /// <summary>
    /// Title starts as an empty string, never null.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    public string? OriginalTitle { get; set; }

    public string? EpisodeTitle { get; set; }

    public string? Description { get; set; }

    public int? Season { get; set; }

    public int? Episode { get; set; }

    public int? Year { get; set; }

    public string? Rating { get; set; }

    public float? CommunityRating { get; set; }

    public string? ImageUrl { get; set; }

    /// <summary>Genul receptorului si categoriile surselor externe.</summary>
    public List<string> Categories { get; set; } = [];

    /// <summary>
    /// The lists start empty, so callers can add to them without a null check.
    /// </summary>
    public List<string> Directors { get; set; } = [];

    public List<string> Actors { get; set; } = [];
}
