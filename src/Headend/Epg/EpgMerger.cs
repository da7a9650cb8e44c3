using Headend.Epg.External;

namespace Headend.Epg;

/// <summary>Uneste ghidul receptorului cu ghidurile surselor externe.</summary>
public static class EpgMerger
{
    public static IEnumerable<MergedProgram> Merge(IEnumerable<StoredProgram> official, IEnumerable<(string Source, IReadOnlyList<ExternalProgram> Programs)> external)
        => throw new NotImplementedException("issue 5");
}

/// <summary>Categoriile unui program (film, serial, sport, stiri, copii, educativ).</summary>
public static class ProgramCategories
{
    [Flags]
    public enum Kind
    {
        None = 0,
        Movie = 1,
        Series = 2,
        Sports = 4,
        News = 8,
        Kids = 16,
        Educational = 32,
    }

    public static Kind FromProgram(MergedProgram program) => throw new NotImplementedException("issue 5");

    public static Kind FromChannel(string? channelCategory, MergedProgram program) => throw new NotImplementedException("issue 5");
}
