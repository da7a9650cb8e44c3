using System.Text;
using Headend.Enigma2;

namespace Headend.Channels;

/// <summary>
/// Cautarea picon-urilor in dosarul de picon-uri: alegerea manuala, apoi cele proprii din <c>custom/</c>,
/// apoi cele obisnuite; in fiecare dosar dupa referinta serviciului, apoi dupa numele canalului (SNP).
/// </summary>
public sealed class PiconResolver
{
    private const string CustomFolder = "custom";

    /// <summary>
    /// The first match in this order is stripped, so "uhd" goes before "hd": "digiuhd" gives
    /// "digi", not "digiu".
    /// </summary>
    private static readonly string[] QualitySuffixes = ["uhd", "fhd", "hd", "sd", "4k"];

    private readonly Dictionary<string, string> _root;
    private readonly Dictionary<string, string> _custom;

    private PiconResolver(string? directory)
    {
        Directory = directory;
        _root = Index(directory);
        _custom = Index(directory is null ? null : Path.Combine(directory, CustomFolder));
    }

    /// <summary>Picon-urile obisnuite (fara cele din <c>custom/</c>).</summary>
    public int Count => _root.Count;

    public string? Directory { get; }

    public static PiconResolver Load(string? directory)
        => new(string.IsNullOrWhiteSpace(directory) ? null : Path.GetFullPath(directory.Trim()));

    /// <summary>Cheia SNP a unui nume: numai litere mici si cifre, "+" ca "plus", "&amp;" ca "and", fara diacritice.</summary>
    public static string Snp(string name)
    {
        // & and + are spelled out before filtering, or they would vanish; decomposing splits
        // accents off so only the base letter survives: "Pro TV+" gives "protvplus".
        var text = (name ?? string.Empty).Replace("&", "and", StringComparison.Ordinal).Replace("+", "plus", StringComparison.Ordinal)
            .Normalize(NormalizationForm.FormD).ToLowerInvariant();
        var key = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (c is (>= 'a' and <= 'z') or (>= '0' and <= '9'))
            {
                key.Append(c);
            }
        }

        return key.ToString();
    }

    /// <summary>Numele de picon potrivite pentru un canal: cheia SNP, apoi aceeasi fara sufixul de calitate.</summary>
    public static IEnumerable<string> NameCandidates(string name)
    {
        var key = Snp(name);
        var candidates = new List<string> { key };
        // The key must be longer than the suffix, so a channel called just "HD" keeps "hd" and
        // never becomes empty.
        var suffix = QualitySuffixes.FirstOrDefault(s => key.Length > s.Length && key.EndsWith(s, StringComparison.Ordinal));
        if (suffix is not null)
        {
            candidates.Add(key[..^suffix.Length]);
        }

        // A name with no letters or digits yields no candidates.
        return candidates.Where(c => c.Length > 0);
    }

    /// <summary>
    /// Manual choice first, then custom/, then the main folder; within each, reference names before
    /// channel names.
    /// </summary>
    public string? Find(ServiceReference reference, string name, string? pictureOverride)
        => Manual(pictureOverride) ?? Lookup(_custom, reference, name) ?? Lookup(_root, reference, name);

    public string? FindByName(string name, string? pictureOverride)
        => Manual(pictureOverride) ?? Lookup(_custom, null, name) ?? Lookup(_root, null, name);

    /// <summary>Calea unui picon ales de mana ("x.png", "custom/x", ...), numai daca e un fisier din dosarul de picon-uri.</summary>
    public string? ResolveInDirectory(string picon)
    {
        if (Directory is null || string.IsNullOrWhiteSpace(picon))
        {
            return null;
        }

        // The root ends with a separator, so a sibling folder sharing the prefix does not pass;
        // full paths are resolved first, so ".." cannot leave the directory.
        var root = Path.TrimEndingDirectorySeparator(Directory) + Path.DirectorySeparatorChar;
        var name = picon.Trim();
        foreach (var candidate in new[] { name, name + ".png", Path.Combine(CustomFolder, name), Path.Combine(CustomFolder, name + ".png") })
        {
            var full = Path.GetFullPath(Path.Combine(Directory, candidate));
            if (full.StartsWith(root, StringComparison.Ordinal) && File.Exists(full))
            {
                return full;
            }
        }

        return null;
    }

    private string? Manual(string? pictureOverride) => pictureOverride is null ? null : ResolveInDirectory(pictureOverride);

    private static string? Lookup(Dictionary<string, string> index, ServiceReference? reference, string name)
    {
        var keys = (reference is null ? [] : ReferenceNames(reference)).Concat(NameCandidates(name));
        foreach (var key in keys)
        {
            if (index.TryGetValue(key, out var path))
            {
                return path;
            }
        }

        return null;
    }

    /// <summary>Numele dupa referinta, ca in Enigma2: fara flaguri; apoi fara sub-reteaua din namespace,
    /// cu tipul 1 in locul celui de flux si cu tipul de serviciu 1.</summary>
    private static IEnumerable<string> ReferenceNames(ServiceReference reference)
    {
        var fields = reference.Fields.ToArray();
        // Each step keeps the earlier changes, so later names drop the flags too.
        fields[1] = 0;
        yield return ServiceReference.Underscored(fields);
        if ((fields[6] & 0xFFFF) != 0)
        {
            fields[6] &= 0xFFFF0000;
            yield return ServiceReference.Underscored(fields);
        }

        if (fields[0] != 1)
        {
            fields[0] = 1;
            yield return ServiceReference.Underscored(fields);
        }

        if (fields[2] != 1)
        {
            fields[2] = 1;
            yield return ServiceReference.Underscored(fields);
        }
    }

    private static Dictionary<string, string> Index(string? directory)
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing directory gives an empty index.
        if (directory is null || !System.IO.Directory.Exists(directory))
        {
            return index;
        }

        // Only .png files directly in the folder; subfolders are not searched.
        foreach (var file in System.IO.Directory.EnumerateFiles(directory, "*.png"))
        {
            // One file per name, ignoring case; a later file with the same name is ignored.
            index.TryAdd(Path.GetFileNameWithoutExtension(file), file);
        }

        return index;
    }
}
