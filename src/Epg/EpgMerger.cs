/*
 * Builds one channel's merged guide from the receiver's programs and a list of external sources.
 * The receiver's programs form the grid. Each one takes missing details, through Enrich, from the
 * external program in each source that SameProgram finds covering the same time. External programs
 * that FreeSpan finds mostly uncovered are then trimmed and added as fillers. Sources are visited
 * in list order, so earlier sources fill blank fields first and claim free time first. Programs of
 * zero or negative length are dropped from every input.
 */
using System.Text;
using Headend.Epg.External;

namespace Headend.Epg;

/// <summary>Uneste ghidul receptorului cu ghidurile surselor externe.</summary>
public static class EpgMerger
{
    /// <summary>
    /// Programele receptorului raman grila; fiecare sursa externa, in ordinea prioritatii, completeaza ce le
    /// lipseste din programul care se suprapune cu ele, apoi umple golurile unde receptorul nu are nimic.
    /// </summary>
    public static IEnumerable<MergedProgram> Merge(IEnumerable<StoredProgram> official, IEnumerable<(string Source, IReadOnlyList<ExternalProgram> Programs)> external)
    {
        // The order of this list is the priority order. Enrich never overwrites a filled field,
        // and FreeSpan sees fillers from earlier sources.
        var sources = external.Select(s => s.Programs.Where(p => p.End > p.Start).OrderBy(p => p.Start).ToList()).ToList();
        // At this point placed holds only the receiver's programs, so only they are enriched.
        var placed = official.Where(p => p.End > p.Start).OrderBy(p => p.Start).Select(FromOfficial).ToList();

        foreach (var program in placed)
        {
            foreach (var programs in sources)
            {
                if (SameProgram(program, programs) is { } match)
                {
                    Enrich(program, match);
                }
            }
        }

        // Fillers added for one source count as occupied time for every later source and for later
        // programs of the same source.
        foreach (var programs in sources)
        {
            foreach (var program in programs)
            {
                if (FreeSpan(program, placed) is { } span)
                {
                    var filler = FromExternal(program);
                    (filler.Start, filler.End) = span;
                    placed.Add(filler);
                }
            }
        }

        // Fillers were appended in source order, so the final sort interleaves them with the
        // receiver's programs.
        return placed.OrderBy(p => p.Start);
    }

    /// <summary>
    /// Example: (10, 20) against (15, 30) gives 5; programs that do not touch give 0.
    /// </summary>
    private static long Overlap(long start, long end, long otherStart, long otherEnd) => Math.Max(0, Math.Min(end, otherEnd) - Math.Max(start, otherStart));

    /// <summary>Programul extern care acopera acelasi interval: suprapunerea e cel putin jumatate din cel mai lung dintre ele.</summary>
    private static ExternalProgram? SameProgram(MergedProgram program, List<ExternalProgram> programs)
        => programs
            .Select(p => (Program: p, Overlap: Overlap(program.Start, program.End, p.Start, p.End)))
            .Where(x => x.Overlap * 2 >= Math.Max(program.End - program.Start, x.Program.End - x.Program.Start))
            .OrderByDescending(x => x.Overlap)
            .Select(x => x.Program)
            .FirstOrDefault();

    /// <summary>
    /// Intervalul liber pe care il ia un program extern: numai daca mai putin de jumatate din el e deja acoperit,
    /// taiat la marginile programelor vecine.
    /// </summary>
    private static (long Start, long End)? FreeSpan(ExternalProgram program, List<MergedProgram> placed)
    {
        // Every placed program that touches the external one, whether receiver program or earlier
        // filler.
        var neighbours = placed.Where(p => Overlap(program.Start, program.End, p.Start, p.End) > 0).ToList();
        // Example: external 0..1000 with neighbours covering 0..300 gives 600 < 1000, so it goes
        // on. Coverage of 500 or more gives 1000 >= 1000 and the program is skipped. Overlapping
        // neighbours are counted once each.
        if (neighbours.Sum(p => Overlap(program.Start, program.End, p.Start, p.End)) * 2 >= program.End - program.Start)
        {
            return null;
        }

        long start = program.Start, end = program.End, middle = program.Start + ((program.End - program.Start) / 2);
        foreach (var neighbour in neighbours)
        {
            // A neighbour starting at or before the midpoint pushes the start past its end; a
            // later one pulls the end back to its start. With a neighbour 0..300 and middle 500,
            // the span becomes 300..1000.
            if (neighbour.Start <= middle)
            {
                start = Math.Max(start, neighbour.End);
            }
            else
            {
                end = Math.Min(end, neighbour.Start);
            }
        }

        // If neighbours on both sides meet or cross, nothing is left and no filler is added.
        return end > start ? (start, end) : null;
    }

    /// <summary>
    /// The receiver's genre, if present, becomes the only starting category.
    /// </summary>
    private static MergedProgram FromOfficial(StoredProgram program) => new()
    {
        Start = program.Start,
        End = program.End,
        Title = program.Title,
        Description = Describe(program.ShortDescription, program.LongDescription),
        Categories = string.IsNullOrWhiteSpace(program.Genre) ? [] : [program.Genre],
    };

    /// <summary>
    /// The lists are copied, so adding to a merged program never changes the source program.
    /// </summary>
    private static MergedProgram FromExternal(ExternalProgram program) => new()
    {
        Title = program.Title,
        OriginalTitle = program.OriginalTitle,
        EpisodeTitle = program.SubTitle,
        Description = program.Description,
        Season = program.Season,
        Episode = program.Episode,
        Year = program.Year,
        Rating = program.Rating,
        CommunityRating = program.CommunityRating,
        ImageUrl = program.ImageUrl,
        Categories = [.. program.Categories],
        Directors = [.. program.Directors],
        Actors = [.. program.Actors],
    };

    /// <summary>
    /// Blank text fields and missing numbers take the external value. Categories gain only names
    /// not already present, ignoring case. Directors and actors are taken only when the list is
    /// empty, so the first source that has them wins.
    /// </summary>
    private static void Enrich(MergedProgram program, ExternalProgram extra)
    {
        program.Description = Either(program.Description, extra.Description);
        program.EpisodeTitle = Either(program.EpisodeTitle, extra.SubTitle);
        program.OriginalTitle = Either(program.OriginalTitle, extra.OriginalTitle);
        program.Rating = Either(program.Rating, extra.Rating);
        program.ImageUrl = Either(program.ImageUrl, extra.ImageUrl);
        program.Season ??= extra.Season;
        program.Episode ??= extra.Episode;
        program.Year ??= extra.Year;
        program.CommunityRating ??= extra.CommunityRating;
        program.Categories.AddRange(extra.Categories.Where(c => !program.Categories.Contains(c, StringComparer.OrdinalIgnoreCase)));
        if (program.Directors.Count == 0)
        {
            program.Directors.AddRange(extra.Directors);
        }

        if (program.Actors.Count == 0)
        {
            program.Actors.AddRange(extra.Actors);
        }
    }

    /// <summary>
    /// Blank means null, empty or whitespace. If both are blank, the original value is returned
    /// unchanged, so "  " with a null fallback stays "  ".
    /// </summary>
    private static string? Either(string? value, string? fallback) => string.IsNullOrWhiteSpace(value) ? (string.IsNullOrWhiteSpace(fallback) ? value : fallback) : value;

    /// <summary>Descrierea scurta si cea lunga a receptorului, fara sa se repete.</summary>
    private static string? Describe(string shortDescription, string longDescription)
    {
        // Both texts are trimmed before comparing, and a text that contains the other replaces
        // both. For example, "News" and "Evening News today" give the long one. An empty short
        // text is contained in any long text, and two empty texts give null.
        var shortText = shortDescription.Trim();
        var longText = longDescription.Trim();
        var text = longText.Contains(shortText, StringComparison.Ordinal) ? longText
            : shortText.Contains(longText, StringComparison.Ordinal) ? shortText
            : shortText + "\n" + longText;
        return text.Length == 0 ? null : text;
    }
}

/// <summary>Categoriile unui program (film, serial, sport, stiri, copii, educativ).</summary>
public static class ProgramCategories
{
    /// <summary>
    /// Values are single bits so one program can carry several kinds at once.
    /// </summary>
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

    // Cuvintele (fara diacritice, litere mici) din genul receptorului, categoriile surselor si genul canalului.
    private static readonly Dictionary<string, Kind> Words = new(StringComparer.Ordinal)
    {
        ["film"] = Kind.Movie, ["filme"] = Kind.Movie, ["movie"] = Kind.Movie, ["movies"] = Kind.Movie, ["cinema"] = Kind.Movie, ["lungmetraj"] = Kind.Movie,
        ["serial"] = Kind.Series, ["seriale"] = Kind.Series, ["series"] = Kind.Series, ["sitcom"] = Kind.Series, ["telenovela"] = Kind.Series, ["soap"] = Kind.Series,
        ["sport"] = Kind.Sports, ["sports"] = Kind.Sports, ["fotbal"] = Kind.Sports, ["football"] = Kind.Sports, ["soccer"] = Kind.Sports, ["tenis"] = Kind.Sports, ["tennis"] = Kind.Sports,
        ["stiri"] = Kind.News, ["news"] = Kind.News, ["jurnal"] = Kind.News, ["actualitati"] = Kind.News,
        ["copii"] = Kind.Kids, ["kids"] = Kind.Kids, ["children"] = Kind.Kids, ["desene"] = Kind.Kids, ["animatie"] = Kind.Kids, ["animation"] = Kind.Kids, ["cartoons"] = Kind.Kids,
        ["documentar"] = Kind.Educational, ["documentare"] = Kind.Educational, ["documentary"] = Kind.Educational, ["educational"] = Kind.Educational,
        ["educativ"] = Kind.Educational, ["education"] = Kind.Educational, ["stiinta"] = Kind.Educational, ["science"] = Kind.Educational,
    };

    /// <summary>Din genul receptorului si categoriile surselor externe ale programului.</summary>
    public static Kind FromProgram(MergedProgram program) => program.Categories.Aggregate(Kind.None, (kind, category) => kind | FromText(category));

    /// <summary>Din genul canalului, cand programul nu spune nimic; un film e numai un program de cel putin o ora.</summary>
    public static Kind FromChannel(string? channelCategory, MergedProgram program)
    {
        // A programme shorter than 3600, such as 2700 on a channel of genre "Filme", keeps the
        // channel's other kinds but not Movie.
        var kind = FromText(channelCategory);
        return program.End - program.Start < 3600 ? kind & ~Kind.Movie : kind;
    }

    private static Kind FromText(string? text)
    {
        var kind = Kind.None;
        var word = new StringBuilder();
        // The appended space flushes the last word. FormD splits letters like "ș" into "s" plus a
        // combining mark, and the mark is skipped without ending the word, so "Știri/Sport" reads
        // as "stiri" and "sport" and gives News and Sports.
        foreach (var c in ((text ?? string.Empty) + " ").Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (c is >= 'a' and <= 'z')
            {
                word.Append(c);
            }
            else if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark && word.Length > 0)
            {
                // A word not in the table adds nothing; digits and other non-letters end the
                // current word.
                kind |= Words.GetValueOrDefault(word.ToString());
                word.Clear();
            }
        }

        return kind;
    }
}
