using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Headend.Channels;

/// <summary>
/// O categorie standard de canale TV.
/// </summary>
public sealed record ChannelGenre(string Id, string Name, string Icon);

/// <summary>Rezultatul rezolvării unui gen: categoria plus de unde a venit (pentru log).</summary>
public sealed record GenreMatch(ChannelGenre Genre, string Source);

/// <summary>
/// Cele 12 categorii. Primul element e cel implicit.
/// </summary>
public static class ChannelGenres
{
    /// <summary>
    /// Ids must stay unique, ignoring case, because ById is built from this list. The first entry
    /// doubles as Default, so reordering changes the fallback genre.
    /// </summary>
    public static readonly IReadOnlyList<ChannelGenre> All = new[]
    {
        new ChannelGenre("generaliste",   "Generaliste",    "tv"),
        new ChannelGenre("stiri",         "Știri",          "newspaper"),
        new ChannelGenre("filme",         "Filme",          "movie"),
        new ChannelGenre("seriale",       "Seriale",        "video_library"),
        new ChannelGenre("sport",         "Sport",          "sports_soccer"),
        new ChannelGenre("documentare",   "Documentare",    "public"),
        new ChannelGenre("copii",         "Copii",          "child_care"),
        new ChannelGenre("muzica",        "Muzică",         "music_note"),
        new ChannelGenre("divertisment",  "Divertisment",   "theater_comedy"),
        new ChannelGenre("religioase",    "Religioase",     "church"),
        new ChannelGenre("regionale",     "Regionale",      "location_city"),
        new ChannelGenre("adulti",        "Adulți",         "explicit"),
    };

    public static ChannelGenre Default => All[0];

    /// <summary>
    /// ToDictionary throws on a duplicate id when the type initializes, which makes every
    /// ChannelGenres member unusable.
    /// </summary>
    private static readonly Dictionary<string, ChannelGenre> ById =
        All.ToDictionary(g => g.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Categoriile iptv-org → categoria noastră. Ordinea contează: prima
    /// categorie din tabel pe care o are canalul câștigă.
    /// Categoriile generice (general, public, family, entertainment, culture)
    /// nu spun ce e canalul; ele decid doar dacă nicio altă regulă nu se potrivește.
    /// </summary>
    private static readonly (string Category, string GenreId)[] IptvCategories =
    {
        ("xxx", "adulti"), ("kids", "copii"), ("animation", "copii"),
        ("news", "stiri"), ("business", "stiri"), ("weather", "stiri"), ("legislative", "stiri"),
        ("sports", "sport"), ("auto", "sport"),
        ("movies", "filme"), ("classic", "filme"), ("series", "seriale"),
        ("comedy", "seriale"), ("documentary", "documentare"),
        ("science", "documentare"), ("education", "documentare"),
        ("outdoor", "documentare"), ("music", "muzica"), ("religious", "religioase"),
        ("lifestyle", "divertisment"), ("cooking", "divertisment"),
        ("shop", "divertisment"), ("relax", "divertisment"),
        ("interactive", "divertisment"), ("travel", "documentare"),
        ("entertainment", "divertisment"), ("culture", "documentare"),
        ("general", "generaliste"), ("public", "generaliste"), ("family", "generaliste"),
    };

    /// <summary>
    /// This set must list exactly the generic entries of IptvCategories. A category missing here
    /// would outrank name rules at the specific pass in Resolve.
    /// </summary>
    private static readonly HashSet<string> WeakCategories =
        new(StringComparer.OrdinalIgnoreCase) { "general", "public", "family", "entertainment", "culture" };

    /// <summary>
    /// Coloana „categoria" din programetv.ro → categoria noastră, exact.
    /// Cheia e categoria normalizată, fără spații.
    /// </summary>
    private static readonly Dictionary<string, string> StationCategories =
        new(StringComparer.Ordinal)
        {
            ["filme"] = "filme", ["muzica"] = "muzica", ["stiri"] = "stiri",
            ["documentare"] = "documentare", ["sport"] = "sport",
            ["deseneanimate"] = "copii", ["erotice"] = "adulti",
        };

    /// <summary>
    /// Reguli pe numele canalului. Ancorate la cuvinte, nu ca subșiruri.
    /// Ordinea contează: cele mai specifice primele.
    /// Căutarea e pe numele normalizat și pe numele brut.
    /// </summary>
    private static readonly (Regex Pattern, string GenreId)[] NameRules =
    {
        (Words("xxx|adult|erotic|playboy|hustler|private|brazzers|redlight|dorcel|penthouse"), "adulti"),
        (Words("kids?|junior|jr|cartoon(ito)?|disney|nick(elodeon|jr|toons)?|boomerang|minimax" +
               "|jimjam|baby ?tv|duck ?tv|cbeebies|teen|pentru copii|desene|da vinci"), "copii"),
        (Words("sports?|eurosport|arena|fight|golf|nautica|motorvision|extreme" +
               "|fishing|hunting|pesca|digi ?sport|prima ?sport|orange ?sport|dazn|espn" +
               "|setanta|spor|fotbal|tennis|ufc"), "sport"),
        (Words("news|stiri|știri|cnn|b1|realitatea|antena 3|romania ?tv|euronews" +
               "|bbc world|dw|deutsche welle|france ?24|sky news|bloomberg|cnbc|aljazeera|al jazeera" +
               "|digi ?24|tvr ?info|aleph"), "stiri"),
        (Words("discovery|nat ?geo|national geographic|history|h2|animal planet|viasat" +
               "|investigation|id xtra|crime|bbc earth|love nature|docu(box|mentary)?" +
               "|science|explore|travel|nature|ci|curiosity|spacetoon"), "documentare"),
        (Words("film(e|box)?|movies?|cinema(x|raton)?|cine|hbo|axn" +
               "|amc|tcm|tv ?1000|skyshowtime|epic drama|diva|paramount" +
               "|warner|comedy central|film ?now|filmcafe|kino"), "filme"),
        (Words("serial(e)?|series|novela|telenovela|acasa|happy|passion"), "seriale"),
        (Words("music|muzic(a|al)|mtv|vh1|hit|kiss" +
               "|u ?tv|zu ?tv|taraf|hora|etno|favorit|balcan|mooz|dance" +
               "|party|manele|folclor|traditional|kapital|radio|club|atomic|melody"), "muzica"),
        (Words("trinitas|speranta|speranța|alfa omega|angelus|credo|maria ?tv|ewtn" +
               "|god|light|sfant|ortodox|catolic|hope|lumina|shalom|daystar"), "religioase"),
        (Words("food|chef|chefi|bucatar|fashion|home|garden|hgtv|tlc|e!" +
               "|beauty|lifestyle|auto|motor|shop|teleshop|agro|hobby|comedy|divertisment" +
               "|tv ?paprika|paprika"), "divertisment"),
        (Words("oltenia|craiova|banat|timisoara|cluj|iasi|brasov|constanta|dobrogea" +
               "|bihor|mures|valcea|arges|galati|bacau|prahova|teleuniversitatea" +
               "|nord ?est|regional|local|tvr (cluj|iasi|craiova|timisoara|targu mures)"), "regionale"),
    };

    /// <summary>„xxx|a|b" → (^|[^\p{L}\p{N}])(xxx|a|b)($|[^\p{L}\p{N}]).
    /// „kidsclub" nu ia „kids".</summary>
    private static Regex Words(string alternatives) =>
        new(@"(^|[^\p{L}\p{N}])(" + alternatives + @")($|[^\p{L}\p{N}])",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Caută o categorie după ID, fără să conteze majusculele.</summary>
    public static ChannelGenre Find(string id)
    {
        // TryGetValue throws on a null key, so null or empty ids return null before the lookup.
        // Unknown ids also return null.
        if (string.IsNullOrEmpty(id)) return null;
        return ById.TryGetValue(id, out var genre) ? genre : null;
    }

    /// <summary>
    /// Prima categorie cunoscută dintre categoriile iptv-org ale unui canal.
    /// Contează ordinea din tabel, nu ordinea din iptv-org.
    /// </summary>
    public static ChannelGenre FromIptvCategories(IEnumerable<string> categories)
    {
        // A null sequence becomes an empty set, so the result is null rather than an exception.
        // Duplicates and casing differences collapse.
        var set = new HashSet<string>(categories ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        // The table order decides, not the input order. For ["news", "kids"] the result is copii,
        // because "kids" comes before "news".
        foreach (var (category, genreId) in IptvCategories)
            if (set.Contains(category)) return ById[genreId];

        return null;
    }

    /// <summary>Coloana „categoria" din programetv.ro, potrivită exact după
    /// normalizare și fără spații.</summary>
    public static ChannelGenre FromStationCategory(string category)
    {
        // A null category becomes an empty key, which matches nothing. Spaces are dropped, so a
        // normalized "desene animate" hits the "deseneanimate" key.
        string key = ChannelRules.Normalize(category ?? string.Empty).Replace(" ", string.Empty, StringComparison.Ordinal);
        return StationCategories.TryGetValue(key, out string genreId) ? ById[genreId] : null;
    }

    /// <returns>null dacă numele nu sugerează nimic — caller-ul alege implicitul.</returns>
    public static ChannelGenre FromName(string name)
    {
        string normalized = ChannelRules.Normalize(name);
        // Each rule is tried on both forms before moving to the next rule, so rule order decides,
        // not which form matched.
        foreach (var (pattern, genreId) in NameRules)
            if (pattern.IsMatch(normalized) || pattern.IsMatch(name)) return ById[genreId];
        return null;
    }

    /// <summary>
    /// Rezolvarea completă, în ordinea priorității: manual → adulți →
    /// programetv.ro → categoriile specifice iptv-org → nume →
    /// categoriile generice iptv-org → implicit.
    /// </summary>
    public static GenreMatch Resolve(string name, string manual, bool isAdult,
        string stationCategory, IEnumerable<string> iptvCategories)
    {
        // A null, empty or unknown manual id falls through to the automatic rules instead of
        // failing.
        if (Find(manual) is { } fixedGenre) return new GenreMatch(fixedGenre, "manual");
        // The adult flag outranks every source except a valid manual choice.
        if (isAdult) return new GenreMatch(ById["adulti"], "adulți");
        if (FromStationCategory(stationCategory) is { } mapped)
            return new GenreMatch(mapped, "programetv.ro");
        // Specific categories outrank the name. For ["general", "news"] only "news" is checked
        // here, giving stiri.
        if (FromIptvCategories(iptvCategories?.Where(c => !WeakCategories.Contains(c))) is { } specific)
            return new GenreMatch(specific, "iptv-org");
        if (FromName(name) is { } named) return new GenreMatch(named, "nume");
        // Generic categories are reached only after the name gave nothing. ["general"] with an
        // uninformative name gives generaliste here, not the default.
        if (FromIptvCategories(iptvCategories) is { } weak) return new GenreMatch(weak, "iptv-org");
        return new GenreMatch(Default, "implicit");
    }
}
