namespace Headend.Channels;

/// <summary>Baza de canale iptv-org.</summary>
public static class IptvOrgCatalog
{
    public static IptvOrgData Data => throw new NotImplementedException("issue 7");

    public static IptvOrgChannel? Get(string id) => throw new NotImplementedException("issue 7");

    public static IptvOrgChannel? Match(string name) => throw new NotImplementedException("issue 7");

    public static Task<bool> RefreshIfStaleAsync(CancellationToken cancellationToken) => throw new NotImplementedException("issue 7");
}

/// <summary>Formatul picon-urilor (dimensiune, margini, marime maxima).</summary>
public sealed class PiconFormat
{
    public static PiconFormat From(PluginConfiguration settings) => throw new NotImplementedException("issue 7");

    public static long MaxBytes(PluginConfiguration settings) => throw new NotImplementedException("issue 7");
}

/// <summary>Descarca si normalizeaza sigle.</summary>
public static class PiconImporter
{
    public static Task<byte[]> DownloadAsync(string url, long maxBytes, CancellationToken cancellationToken, bool allowLocal)
        => throw new NotImplementedException("issue 7");

    public static void Normalize(byte[] data, string targetPath, PiconFormat format) => throw new NotImplementedException("issue 7");
}
