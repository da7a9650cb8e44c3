/*
 * Adds SegmentLength and MinSegments query parameters to HLS playlist requests whose MediaSourceId
 * or LiveStreamId marks them as headend sources, so the rest of the pipeline reads the changed
 * query. InvokeAsync runs Apply on each request and then always hands the request to the next
 * middleware. Apply checks the setting, the path and the source id, and parses the query into a
 * dictionary. It adds only the keys the client did not send, and writes the query string back only
 * when something was added.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Headend.LiveTv;

/// <summary>
/// Grăbeşte pornirea redărilor live: la playlist-urile HLS ale surselor proprii
/// adaugă SegmentLength şi MinSegments, numai dacă lipsesc din cerere.
/// </summary>
public sealed partial class FastStartMiddleware
{
    private readonly RequestDelegate _next;

    public FastStartMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// Matches only the path part of the request, ignoring case, such as /videos/abc/master.m3u8;
    /// extra path segments or any other file name leave the request unchanged.
    /// </summary>
    [GeneratedRegex(
        @"^/videos/[^/]+/(master|live|main)\.m3u8$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HlsPlaylist();

    /// <summary>
    /// Apply sets QueryString only as its last step, so an exception inside it leaves the request's
    /// original query in place.
    /// </summary>
    public Task InvokeAsync(HttpContext context)
    {
        // Rescrierea nu trebuie să strice nimic — player-ul are nevoie de
        // playlist, nu de o excepţie.
        try
        {
            Apply(context.Request, Plugin.Instance?.Configuration);
        }
        catch (Exception)
        {
            // deliberat: o eroare la rescriere nu trebuie să oprească cererea
        }

        return _next(context);
    }

    // Hint-urile se adaugă doar pentru sursele proprii şi doar dacă lipsesc;
    // SegmentLength e limitat între 1 şi 6 secunde.
    internal static void Apply(HttpRequest request, PluginConfiguration? settings)
    {
        // A missing plugin instance or configuration falls back to 1 second; a zero or negative
        // setting turns the rewrite off.
        var seconds = settings?.LiveSegmentSeconds ?? 1;
        if (seconds <= 0 ||
            TalderoServer.Has("live-hls-hints") ||
            request.Path.Value is not { Length: > 0 } path ||
            !HlsPlaylist().IsMatch(path))
        {
            return;
        }

        var query = QueryHelpers.ParseQuery(request.QueryString.Value);
        if (!IsHeadend(query, "MediaSourceId") && !IsHeadend(query, "LiveStreamId"))
        {
            return;
        }

        // Out-of-range settings are clamped, so 10 becomes SegmentLength=6; a value the client
        // already sent, in any letter case, is kept as it is.
        var changed = AddIfMissing(query, "SegmentLength", Math.Clamp(seconds, 1, 6).ToString(CultureInfo.InvariantCulture));
        changed |= AddIfMissing(query, "MinSegments", "1");
        if (changed)
        {
            // Keys with several values are flattened back into repeated key=value pairs.
            request.QueryString = QueryString.Create(
                query.SelectMany(p => p.Value.Select(v => new KeyValuePair<string, string?>(p.Key, v))));
        }
    }

    private static bool IsHeadend(Dictionary<string, Microsoft.Extensions.Primitives.StringValues> query, string name)
    {
        // An absent key yields the default pair, whose empty value makes Any return false.
        var value = query.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        return value.Any(v => v is not null &&
                              (v.StartsWith("headend_", StringComparison.OrdinalIgnoreCase) ||
                               v.StartsWith("headend-iptv_", StringComparison.OrdinalIgnoreCase) ||
                               v.Contains("_headend_", StringComparison.OrdinalIgnoreCase) ||
                               v.Contains("_headend-iptv_", StringComparison.OrdinalIgnoreCase)));
    }

    private static bool AddIfMissing(Dictionary<string, Microsoft.Extensions.Primitives.StringValues> query, string name, string value)
    {
        if (query.Keys.Any(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        query[name] = value;
        return true;
    }
}
