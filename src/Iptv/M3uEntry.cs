namespace Headend.Iptv;

/// <summary>O intrare dintr-o lista M3U (sau din API-ul iptv-org).</summary>
public sealed record M3uEntry(
    string Title,
    string Url,
    string? TvgId,
    string? Logo,
    string? Group,
    string? Referrer,
    string? UserAgent);
