using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Headend.Localization;

namespace Headend.Net;

/// <summary>Guards against SSRF while still allowing LAN sources on request:
/// logos and icons are fetched from addresses coming out of M3U/XMLTV, so a modified list can aim the server at its
/// own network — the router, <c>169.254.169.254</c> (cloud credentials), localhost. Public addresses are allowed;
/// the rest are refused when they are resolved, so a name pointing to a private IP is refused too, not just an IP
/// written directly in the URL. "IPTV sources on the local network" lifts the refusal of non-public addresses.
/// Where the failure is understood, the log also states how to resolve it.</summary>
public static class SafeHttp
{
    /// <summary>Plugs the guard into SocketsHttpHandler: the connection to the refused address is not opened
    /// at all; a name is resolved once, and what is connected to is the very address that was verified.</summary>
    public static SocketsHttpHandler Guard(SocketsHttpHandler handler)
    {
        handler.ConnectCallback = ConnectAsync;
        handler.UseProxy = false; // a proxy would make the connection instead of the guarded callback
        handler.MaxAutomaticRedirections = 5;
        return handler;
    }

    /// <summary>The refusal message for a host, with the way out when the failure is understood: a source on the
    /// user's own network needs "IPTV sources on the local network" enabled.</summary>
    public static string Refused(string host)
        => L.T("Adresa " + host + " e în rețeaua locală sau pe server; e refuzată pentru surse din liste. Dacă sursa IPTV e chiar în rețeaua ta, bifează „Surse IPTV din rețeaua locală”.",
               "The address " + host + " is on the local network or on the server; it is refused for sources from lists. If the IPTV source really is on your network, enable “IPTV sources on the local network”.");

    private static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var host = context.DnsEndPoint.Host;
        var port = context.DnsEndPoint.Port;

        // Resolved once: what is verified and what is connected to are the same decision.
        IPAddress[] addresses;
        if (IPAddress.TryParse(host.Trim('[', ']'), out var literal))
        {
            addresses = new[] { literal };
        }
        else
        {
            addresses = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
        }

        var allowed = addresses.Where(a => IsAllowed(host, port, a, Receivers(), AllowLan(), AdminHosts())).ToArray();
        if (allowed.Length == 0)
            throw new HttpRequestException(Refused(host));

        Exception? last = null;
        foreach (var address in allowed) // Happy Eyeballs is not implemented; try the next one on failure
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(new IPEndPoint(address, port), cancellationToken).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                socket.Dispose();
                last = ex;
                if (ex is OperationCanceledException) throw; // the caller asked; do not try further
            }
        }
        throw new HttpRequestException(last?.Message ?? host, last);
    }

    /// <summary>Checks an address at save time with the same rule the guard applies at connect time: the configured
    /// boxes (their stream port only), the user's own metadata hosts, and, with "IPTV sources on the local network"
    /// off, non-public addresses are refused.</summary>
    /// <returns>Message for the user, or null if the address passes.</returns>
    public static async Task<string?> CheckUrlAsync(string url, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return L.T("Doar adrese http sau https.", "Only http or https addresses.");

        IPAddress[] addresses;
        try
        {
            addresses = IPAddress.TryParse(uri.Host.Trim('[', ']'), out var literal)
                ? new[] { literal }
                : await Dns.GetHostAddressesAsync(uri.DnsSafeHost, cancellationToken).ConfigureAwait(false);
        }
        catch (SocketException ex) { return ex.Message; }

        var receivers = Receivers();
        var lan = AllowLan();
        var admin = AdminHosts();
        return addresses.Length > 0 && addresses.All(a => IsAllowed(uri.Host, uri.Port, a, receivers, lan, admin)) ? null : Refused(uri.Host);
    }

    /// <summary>Pure rule, shared by connect time and save time.</summary>
    internal static bool IsAllowed(string host, int port, IPAddress address, IReadOnlyCollection<Receiver> receivers, bool allowLan, IReadOnlyCollection<string>? adminHosts = null)
    {
        if (adminHosts is not null && adminHosts.Contains(host, StringComparer.OrdinalIgnoreCase))
            return true; // the user's own configured metadata host (playlists and XMLTV)

        // A configured box: the addresses written by the user as its own are followed, and so is the name they
        // used; any other port on such an address stays refused.
        foreach (var box in receivers)
        {
            var sameHost = string.Equals(box.Host, host, StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(box.Host, out var a) && Normalize(a).Equals(Normalize(address)));
            if (sameHost)
                return port == box.StreamPort && port != box.WebPort; // the box's stream port only, never its web port
        }

        return allowLan || !IsNonPublic(address);
    }

    /// <summary>The boxes of a parsed configuration: the WebIf port and the stream one as read from each box's
    /// options. Used by the guard and by the box watchdog.</summary>
    public static IReadOnlyCollection<Receiver> ReceiversFrom(MediaBrowser.Model.LiveTv.LiveTvOptions? options)
    {
        var list = new List<Receiver>();
        foreach (var tuner in options?.TunerHosts ?? Array.Empty<MediaBrowser.Model.LiveTv.TunerHostInfo>())
        {
            if (!string.Equals(tuner.Type, "headend", StringComparison.OrdinalIgnoreCase)) continue;
            var host = Headend.Enigma2.OpenWebifClient.NormalizeHost(tuner.Url).Trim('[', ']');
            if (host.Length == 0) continue;
            var box = Headend.Enigma2.BoxConnection.ReadOptions(tuner);
            list.Add(new Receiver(host, box.WebPort, box.StreamPort));
        }
        return list;
    }

    /// <summary>The hosts the user configured for metadata — the playlists and the XMLTV guide. They are exempt from
    /// the LAN refusal the same way the boxes are: the refusal guards sources the lists bring, not the addresses the
    /// user typed. No positive port is promised here, so any port on such a host.</summary>
    public static IReadOnlyCollection<string> AdminHostsFrom(PluginConfiguration? settings)
    {
        if (settings is null) return Array.Empty<string>();
        var urls = (settings.IptvPlaylists ?? string.Empty).Split(new[] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Append(settings.EpgXmltvLocation ?? string.Empty);
        return urls
            .Select(u => Uri.TryCreate(u, UriKind.Absolute, out var x) && (x.Scheme == Uri.UriSchemeHttp || x.Scheme == Uri.UriSchemeHttps) ? x.Host : null)
            .Where(h => !string.IsNullOrEmpty(h))
            .Select(h => h!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Source boxes: the WebIf port and the stream one, written by the user in the box setup.</summary>
    public readonly record struct Receiver(string Host, int WebPort, int StreamPort);

    /// <summary>IPv4-mapped (IPv6) → IPv4, for comparisons against what the user wrote.</summary>
    private static IPAddress Normalize(IPAddress address) => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    /// <summary>IPv6 as well as IPv4: don't launder the URL to v4 for the check.</summary>
    public static bool IsNonPublic(IPAddress address)
    {
        address = Normalize(address);

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return b[0] == 0                                                  // "this host" 0.0.0.0/8
                || b[0] == 10                                                  // 10.0.0.0/8 private
                || b[0] == 127                                                 // 127.0.0.0/8 loopback
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)                  // 100.64.0.0/10 carrier-grade NAT
                || (b[0] == 169 && b[1] == 254)                                // 169.254.0.0/16 link-local — includes 169.254.169.254 (cloud credentials)
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)                   // 172.16.0.0/12 private
                || (b[0] == 192 && b[1] == 168)                                // 192.168.0.0/16 private
                || (b[0] == 192 && b[1] == 0 && b[2] == 0)                     // 192.0.0.0/24 IETF
                || (b[0] == 198 && (b[1] == 18 || b[1] == 19))                 // 198.18.0.0/15 benchmark
                || b[0] >= 224;                                                // multicast and reserved
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (IPAddress.IPv6Loopback.Equals(address) || IPAddress.IPv6Any.Equals(address)
                || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast || address.IsIPv6UniqueLocal)
                return true;

            var b = address.GetAddressBytes();
            // IPv4-embedded forms must not slip past the rules above:
            // 64:ff9b::/96 NAT64 carries the v4 in the last four bytes…
            if (b[0] == 0 && b[1] == 100 && b[2] == 255 && b[3] == 155 && b.Skip(4).Take(8).All(x => x == 0))
                return IsNonPublic(new IPAddress(b.Skip(12).Take(4).ToArray()));
            // 2002::/16 6to4 carries the v4 in bytes 2 to 5…
            if (b[0] == 0x20 && b[1] == 0x02)
                return IsNonPublic(new IPAddress(b.Skip(2).Take(4).ToArray()));
            // …and the IPv4-compatible form ::a.b.c.d (first 12 bytes 0) is refused outright
            return b.Take(12).All(x => x == 0);
        }

        return true;
    }

    /// <summary>The hosts among the given URLs that a source from a list would be refused, as the LAN toggle off
    /// would decide; names are resolved with a three-second limit each.</summary>
    public static List<string> LocalHostsIn(IEnumerable<string> urls, IReadOnlyCollection<Receiver> receivers, IReadOnlyCollection<string> adminHosts)
    {
        var bad = new List<string>();
        foreach (var url in urls.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct(StringComparer.OrdinalIgnoreCase).Take(2000))
        {
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) continue;
            if (bad.Contains(uri.Host, StringComparer.OrdinalIgnoreCase) || adminHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase)) continue;

            IPAddress[] addresses;
            if (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var literal))
            {
                addresses = [literal];
            }
            else
            {
                // A bare word for a machine ("gateway") or a local suffix resolves only on the local network, and
                // costs three seconds on every save on the machines where it does not exist: counted as local.
                if (!uri.Host.Contains('.', StringComparison.Ordinal)
                    || uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
                    || uri.Host.EndsWith(".lan", StringComparison.OrdinalIgnoreCase)
                    || uri.Host.EndsWith(".home", StringComparison.OrdinalIgnoreCase)) { bad.Add(uri.Host); continue; }
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    addresses = Dns.GetHostAddressesAsync(uri.DnsSafeHost, cts.Token).GetAwaiter().GetResult();
                }
                catch (Exception e) when (e is SocketException or OperationCanceledException or ArgumentException) { continue; }
            }

            if (addresses.Any(a => !IsAllowed(uri.Host, uri.Port, a, receivers, allowLan: false, adminHosts))) bad.Add(uri.Host);
        }
        return bad;
    }

    /// <summary>The plugin log needs the failure, not the credential: Xtream API credentials are written into the URL
    /// (path <c>/{live,movie,series,timeshift}/username/password/…</c>, <c>/hls/sessid/token</c>,
    /// <c>/play/token</c>; M3U credentials in a query) or into the path as a token with no sensitive
    /// shape — <c>/key/{token}/</c>, m3u8 tokens. The path shape of a
    /// known provider is stripped out wholesale, even when a password collides with a reserved kind word, as
    /// does any random-looking segment (≥20 characters, alphanumeric with <c>-</c> <c>_</c> <c>=</c> <c>~</c>)
    /// in any position; the host stays, so the error remains diagnosable, and the query is marked.</summary>
    public static string RedactUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            return "***"; // not a URL — never write a raw value to the log

        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        var secret = new bool[segments.Count];

        // Xtream API, known shape:
        // /live|movie|series|timeshift/{user}/{pass}/… and /hls|play/{sessionId}/{token}.
        if (segments.Count >= 4 && XtreamKinds.Contains(segments[0]))
            secret[1] = secret[2] = true;
        else if (segments.Count is 2 or 3 && segments[0].ToLowerInvariant() is "hls" or "play")
            secret[1] = secret[^1] = true; // /hls/{sessionId}/{token}, /play/{token}
        else if (segments.Count == 3 && Regex.IsMatch(
                     segments[2], @"^\d+(\.\w{1,5})?$", RegexOptions.None, TimeSpan.FromSeconds(1)))
            secret[0] = secret[1] = true; // Xtream M3U m3u_plus: /{user}/{pass}/{streamId}[.ext]

        // Any random-looking segment — HLS key lines (/key/{token}/) and m3u8 tokens under any prefix.
        for (var i = 0; i < segments.Count; i++)
        {
            var s = segments[i];
            if (s.Length >= 20 && s.All(c => char.IsLetterOrDigit(c) || c is '-' or '=' or '_' or '~'))
                secret[i] = true;
        }

        var path = string.Join('/', segments.Select((s, i) => secret[i] ? "***" : s));
        var port = uri.IsDefaultPort ? string.Empty : ":" + uri.Port;
        return uri.Scheme + "://" + uri.Host + port + "/" + path + (string.IsNullOrEmpty(uri.Query) ? string.Empty : "?***");
    }

    private static readonly HashSet<string> XtreamKinds = new(StringComparer.OrdinalIgnoreCase)
    { "live", "movie", "series", "timeshift", "hls", "play" };

    /// <summary>Whole URLs inside free text (transcoder output, box answers quoting a request).</summary>
    private static readonly Regex UrlInText = new(@"\b(?:https?|rtmp|rtsp|udp|rtp)://[^\s'""<>]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>Same redaction as the URLs, over every URL found inside the given text — logs and status quote
    /// whole transcoder command lines and box answers.</summary>
    public static string RedactText(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        try { return UrlInText.Replace(text, m => RedactUrl(m.Value)); }
        catch (RegexMatchTimeoutException) { return "***"; } // the text is long and keeps a secret in full; never leak it
    }

    /// <summary>Addresses from which a source is accepted even when refused (the user's own box). Read at each
    /// resolution: a box setup changed while Jellyfin is running takes effect with the next request.</summary>
    public static Func<IReadOnlyCollection<Receiver>> Receivers { get; set; } = () => Array.Empty<Receiver>();

    /// <summary>The hosts the user configured for metadata, read from the plugin configuration at each request.</summary>
    public static Func<IReadOnlyCollection<string>> AdminHosts { get; set; } = () => AdminHostsFrom(Plugin.Instance?.Configuration);

    /// <summary>"IPTV sources on the local network": whether addresses on the user's own network are accepted for
    /// sources from lists.</summary>
    public static Func<bool> AllowLan { get; set; } = () => Plugin.Instance?.Configuration.IptvAllowLanSources ?? false;
}
