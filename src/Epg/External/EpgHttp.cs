/*
 * Holds the process-wide HTTP client that all EPG sources share, and the helpers they use for
 * reading pages, converting Romanian wall-clock times and unifying age ratings. GetStringAsync
 * streams a response through LimitedStream with a byte cap. LocalToUnix turns a date and time on
 * the Romanian clock into Unix seconds.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Headend.Net;
using Microsoft.Extensions.Logging;
using MediaBrowser.Controller;

namespace Headend.Epg.External;

/// <summary>Shared session for the per-source EPG clients — timeouts,
/// bounded buffers, guarded by <see cref="SafeHttp"/>.</summary>
internal static class EpgHttp
{
    /// <summary>
    /// Created once, so every source shares one connection pool.
    /// </summary>
    public static readonly HttpClient Client = CreateClient();

    /// <summary>Romanian wall clock; falls back to the local zone when the
    /// system does not know it.</summary>
    public static readonly TimeZoneInfo Romania = FindRomania();

    private static TimeZoneInfo FindRomania()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Bucharest"); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.Local; }
        catch (InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }

    private static HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        };
        var http = new HttpClient(SafeHttp.Guard(handler))
        {
            Timeout = TimeSpan.FromSeconds(60),
            MaxResponseContentBufferSize = 50 * 1024 * 1024,
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; Headend-EPG/1.0; ghid TV personal pentru Jellyfin)");
        http.DefaultRequestHeaders.AcceptLanguage.ParseAdd("ro-RO,ro;q=0.9");
        return http;
    }

    public static async Task<string> GetStringAsync(string url, CancellationToken cancellationToken, long max = 20 * 1024 * 1024)
    {
        // Reading only the headers first leaves the body to LimitedStream, which enforces the max
        // limit.
        using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // The status code is kept on the exception so callers can inspect it.
        if (!response.IsSuccessStatusCode)
        {
            // Host only: the URL may carry keys.
            throw new HttpRequestException(
                "HTTP " + ((int)response.StatusCode) + " pentru " + new Uri(url).Host, null, response.StatusCode);
        }
        return await LimitedStream.ReadStringAsync(response.Content, max, cancellationToken).ConfigureAwait(false);
    }

    public static long LocalToUnix(DateOnly day, int hour, int minute)
    {
        var local = new DateTime(day.Year, day.Month, day.Day, hour, minute, 0, DateTimeKind.Unspecified);
        // The offset comes from the zone at that local time, so summer and winter rows convert
        // differently. For example, 20:00 at UTC+3 gives 17:00 UTC.
        return new DateTimeOffset(local, Romania.GetUtcOffset(local)).ToUnixTimeSeconds();
    }

    /// <summary>Provider markings into one scheme: AG, AP, AP-12, N-15,
    /// IM-18, IC, or the bare age digits; anything else upper-cased.</summary>
    public static string? NormalizeRating(string? value)
    {
        // Examples: "AP-12" becomes "ap12", then "AP-12"; "N15" becomes "N-15"; "12" stays "12";
        // blank or null gives null. Digits are counted anywhere in the marking, but letters only
        // at its start.
        string raw = (value ?? string.Empty).Trim().ToLowerInvariant().Replace("-", string.Empty, StringComparison.Ordinal);
        if (raw.Length == 0) { return null; }
        string digits = new(raw.Where(char.IsDigit).ToArray());
        string letters = new(raw.TakeWhile(char.IsLetter).ToArray());
        return letters switch
        {
            "ag" when digits.Length == 0 => "AG",
            "ap" when digits.Length == 0 => "AP",
            "ap" => "AP-" + digits,
            "n" when digits.Length > 0 => "N-" + digits,
            "im" when digits.Length > 0 => "IM-" + digits,
            "ic" => "IC",
            "" when digits.Length > 0 => digits,
            _ => raw.ToUpperInvariant(),
        };
    }
}
