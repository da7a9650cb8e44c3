using System.Text.Json;

namespace Headend.Iptv;

/// <summary>Seturile de date ale API-ului iptv-org, pastrate pe disc.</summary>
public static class IptvOrgApi
{
    public static JsonDocument? Open(string name) => throw new NotImplementedException("issue 7");

    public static string? Str(JsonElement element, string name) => throw new NotImplementedException("issue 7");

    public static IEnumerable<string> Strings(JsonElement element, string name) => throw new NotImplementedException("issue 7");
}

/// <summary>Citeste listele M3U.</summary>
public static class M3uPlaylist
{
    public static IEnumerable<M3uEntry> Parse(string text) => throw new NotImplementedException("issue 7");
}

/// <summary>Verificarea si deschiderea fluxurilor de internet.</summary>
public static class IptvStreams
{
    public static Task<string?> CheckAsync(IptvChannel channel, CancellationToken cancellationToken) => throw new NotImplementedException("issue 7");

    public static Task<HttpResponseMessage> OpenAsync(IptvChannel channel, Headend.Transcode.FfmpegTools tools, CancellationToken cancellationToken)
        => throw new NotImplementedException("issue 7");
}
