namespace Headend.Epg;

/// <summary>Ghidul salvat al unui tuner: programele pe canal (cheia = ServiceReference.StableId).</summary>
public sealed class TunerGuide
{
    /// <summary>
    /// Keys compare ordinally, so ids that differ only in case are separate channels.
    /// </summary>
    public Dictionary<string, List<StoredProgram>> Channels { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Holds default(DateTimeOffset) until the first sync sets it.
    /// </summary>
    public DateTimeOffset LastSync { get; set; }

    /// <summary>Cand s-a schimbat ultima oara continutul (nu doar sincronizarea).</summary>
    public DateTimeOffset LastChange { get; set; }

    public string ContentHash { get; set; } = string.Empty;

    /// <summary>Programele tuturor canalelor.</summary>
    public int ProgramCount => Channels.Values.Sum(p => p.Count);
}

/// <summary>Un program din ghidul receptorului, asa cum e salvat pe disc (timpi Unix, secunde).</summary>
public sealed class StoredProgram
{
    public long EventId { get; set; }

    public string Title { get; set; } = string.Empty;

    public string ShortDescription { get; set; } = string.Empty;

    public string LongDescription { get; set; } = string.Empty;

    public long Start { get; set; }

    public long End { get; set; }

    public string Genre { get; set; } = string.Empty;
}
