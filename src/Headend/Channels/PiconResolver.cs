using Headend.Enigma2;

namespace Headend.Channels;

/// <summary>Cautarea picon-urilor in dosarul de picon-uri.</summary>
public sealed class PiconResolver
{
    public int Count => throw new NotImplementedException("issue 5");

    public string? Directory => throw new NotImplementedException("issue 5");

    public static PiconResolver Load(string? directory) => throw new NotImplementedException("issue 5");

    public static string Snp(string name) => throw new NotImplementedException("issue 5");

    public static IEnumerable<string> NameCandidates(string name) => throw new NotImplementedException("issue 5");

    public string? Find(ServiceReference reference, string name, string? pictureOverride) => throw new NotImplementedException("issue 5");

    public string? FindByName(string name, string? pictureOverride) => throw new NotImplementedException("issue 5");

    public string? ResolveInDirectory(string picon) => throw new NotImplementedException("issue 5");
}
