/*
 * Talks to a receiver's web interface over one shared HttpClient. Each JSON call goes through
 * GetAsync, which adds Basic credentials when a user name is set and applies its own timeout.
 * GetAsync also turns HTTP, transport and timeout failures into IOException or TimeoutException.
 * The public methods map the raw JSON into BoxInfo, Bouquet, BoxService and BoxProgram, and use
 * ServiceReference.TryParse to drop entries that are not services. OpenStreamAsync instead opens
 * the stream port directly and hands the open response to the caller. ServiceReference parses,
 * formats and keys the colon-separated service references.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Headend.Localization;

namespace Headend.Enigma2;

/// <summary>Clientul OpenWebif al unui receptor Enigma2.</summary>
public sealed class OpenWebifClient
{
    // Un singur HttpClient pentru toate boxele: conexiunile se refolosesc, timpii se pun pe fiecare cerere.
    private static readonly HttpClient Http = new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
    {
        // An infinite client timeout means streams returned by OpenStreamAsync are never cut by a
        // client timer. The JSON calls are bounded by the token source in GetAsync.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>
    /// Matches JSON property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly string _host;
    private readonly BoxOptions _options;
    private readonly AuthenticationHeaderValue? _auth;

    /// <summary>
    /// The host is normalized once; anything that yields an empty host is refused here, before any
    /// request.
    /// </summary>
    public OpenWebifClient(string url, BoxOptions options)
    {
        _host = NormalizeHost(url);
        if (_host.Length == 0)
        {
            throw new ArgumentException(L.T("Adresa receptorului lipsește sau nu e validă.", "The receiver address is missing or invalid."));
        }

        _options = options;
        if (!string.IsNullOrEmpty(options.Username))
        {
            // The header is built once and attached to every request. For example, user "root"
            // with a null or empty password encodes "root:". Without a user name, _auth stays null
            // and no header is sent.
            _auth = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(options.Username + ":" + options.Password)));
        }
    }

    /// <summary>
    /// Read on each JSON call, so a change applies to later requests.
    /// </summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Used only by GetBouquetEpgAsync, in place of RequestTimeout.
    /// </summary>
    public TimeSpan EpgTimeout { get; set; } = TimeSpan.FromSeconds(120);

    private string WebBase => (_options.UseHttps ? "https://" : "http://") + _host + ":" + _options.WebPort.ToString(CultureInfo.InvariantCulture);

    /// <summary>Gazda din adresa scrisa de utilizator ("192.168.1.10", "http://box:80/", "[fe80::1]"); IPv6 intre paranteze.</summary>
    public static string NormalizeHost(string url)
    {
        // A null address becomes empty and ends up as "".
        var text = (url ?? string.Empty).Trim();
        // A bare IP address is returned without a scheme or port. An IPv6 address gets brackets so
        // it can go straight into the URLs built below.
        if (IPAddress.TryParse(text, out var address))
        {
            return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[" + address + "]" : address.ToString();
        }

        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "http://" + text;
        }

        // Unparseable text returns "", which makes the constructor throw.
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri.Host : string.Empty;
    }

    public async Task<BoxInfo> GetInfoAsync(CancellationToken cancellationToken)
    {
        var about = await GetAsync<AboutResponse>("/api/about", RequestTimeout, cancellationToken).ConfigureAwait(false);
        // A body without the info object is treated as a malformed answer, not as an empty box.
        var info = about.Info ?? throw new JsonException(L.T("Răspunsul /api/about nu are informațiile receptorului.", "The /api/about answer has no receiver information."));
        // Join merges brand with model and distribution with version, and yields null when both
        // parts are blank.
        return new BoxInfo(
            Join(info.Brand, info.Model),
            Join(info.ImageDistro, info.ImageVersion),
            info.WebifVersion,
            info.Tuners.Select(t => new BoxTuner(t.Name ?? string.Empty, t.Type ?? string.Empty, !string.IsNullOrWhiteSpace(t.Live) || !string.IsNullOrWhiteSpace(t.Recording))
            {
                IsRecording = !string.IsNullOrWhiteSpace(t.Recording),
            }).ToList());
    }

    public async Task<IReadOnlyList<Bouquet>> GetBouquetsAsync(bool radio, CancellationToken cancellationToken)
    {
        var response = await GetAsync<BouquetsResponse>(radio ? "/api/bouquets?stype=radio" : "/api/bouquets", RequestTimeout, cancellationToken).ConfigureAwait(false);
        // Each bouquet arrives as a string array; its first two elements are passed to Bouquet,
        // and shorter entries are dropped.
        return response.Bouquets.Where(b => b.Count >= 2).Select(b => new Bouquet(b[0], b[1])).ToList();
    }

    /// <summary>Serviciile unui buchet, in ordinea lui; markerele si ce nu e serviciu se sar.</summary>
    public async Task<IReadOnlyList<BoxService>> GetServicesAsync(string bouquetReference, CancellationToken cancellationToken)
    {
        // The reference is escaped because it contains colons and may contain spaces or quotes.
        var response = await GetAsync<ServicesResponse>("/api/getservices?sRef=" + Uri.EscapeDataString(bouquetReference), RequestTimeout, cancellationToken).ConfigureAwait(false);
        var services = new List<BoxService>();
        foreach (var entry in response.Services)
        {
            // Entries that TryParse rejects, such as markers, sub-bouquets or malformed text, are
            // skipped, and the bouquet's order is kept.
            if (ServiceReference.TryParse(entry.ServiceReference, out var reference))
            {
                services.Add(new BoxService(reference, entry.ServiceName));
            }
        }

        return services;
    }

    public async Task<IReadOnlyList<BoxProgram>> GetBouquetEpgAsync(string bouquetReference, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
    {
        // Ca in cache-ul EPG al Enigma2: "endTime" e durata ferestrei, in minute.
        var minutes = Math.Max(1, (long)(to - from).TotalMinutes);
        // Example: a window from 12:00 to 18:00 sends endTime 360. A window whose end is at or
        // before its start still sends 1.
        var query = "/api/epgbouquet?bRef=" + Uri.EscapeDataString(bouquetReference)
            + "&time=" + from.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)
            + "&endTime=" + minutes.ToString(CultureInfo.InvariantCulture);
        var response = await GetAsync<EpgResponse>(query, EpgTimeout, cancellationToken).ConfigureAwait(false);
        // Events with no start, no positive duration or no service reference are dropped. The end
        // is start plus duration, a missing id becomes 0, and only the two descriptions are
        // HTML-decoded.
        return response.Events
            .Where(e => e.BeginTimestamp > 0 && e.DurationSeconds > 0 && !string.IsNullOrEmpty(e.ServiceReference))
            .Select(e => new BoxProgram(
                e.ServiceReference,
                e.Id ?? 0,
                e.Title ?? string.Empty,
                WebUtility.HtmlDecode(e.ShortDescription ?? string.Empty),
                WebUtility.HtmlDecode(e.LongDescription ?? string.Empty),
                DateTimeOffset.FromUnixTimeSeconds(e.BeginTimestamp!.Value),
                DateTimeOffset.FromUnixTimeSeconds(e.BeginTimestamp.Value + e.DurationSeconds!.Value),
                e.Genre ?? string.Empty))
            .ToList();
    }

    /// <summary>True cand boxa e in standby (<c>/api/powerstate</c>).</summary>
    public async Task<bool> GetPowerStateAsync(CancellationToken cancellationToken)
        => (await GetAsync<PowerStateResponse>("/api/powerstate", RequestTimeout, cancellationToken).ConfigureAwait(false)).InStandby;

    /// <summary>Schimba starea de alimentare (4 = trezire, 5 = standby); raspunde daca boxa a ramas in standby.</summary>
    public async Task<bool> SetPowerStateAsync(int newState, CancellationToken cancellationToken)
        => (await GetAsync<PowerStateResponse>("/api/powerstate?newstate=" + newState.ToString(CultureInfo.InvariantCulture), RequestTimeout, cancellationToken).ConfigureAwait(false)).InStandby;

    /// <summary>Fluxul MPEG-TS al serviciului, de pe portul de stream al boxei, cu autentificarea ei; raspunsul vine dupa antete.</summary>
    public async Task<HttpResponseMessage> OpenStreamAsync(ServiceReference service, CancellationToken cancellationToken)
    {
        // Always plain http on StreamPort, with the canonical reference as the path.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri("http://" + _host + ":" + _options.StreamPort.ToString(CultureInfo.InvariantCulture) + "/" + service));
        request.Headers.Authorization = _auth;
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body stays an open
            // stream for the caller. Only this method's token can stop the request.
            response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Transport failures become IOException. Cancellation by the token propagates
            // unchanged.
            throw new IOException(L.T("Portul de stream al receptorului nu răspunde: ", "The receiver's stream port does not answer: ") + ex.Message, ex);
        }

        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            // A refused response is disposed here because the caller never receives it. On
            // success, the caller owns the returned response and must dispose it.
            response.Dispose();
            throw new IOException(L.T($"Receptorul a refuzat fluxul (HTTP {status}).", $"The receiver refused the stream (HTTP {status})."));
        }

        return response;
    }

    private async Task<T> GetAsync<T>(string pathAndQuery, TimeSpan timeout, CancellationToken cancellationToken)
        where T : class
    {
        // The linked source fires on either the caller's token or the timeout. The same token
        // covers sending, reading the body and deserializing, so the timeout bounds the whole
        // exchange.
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(timeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(WebBase + pathAndQuery));
            request.Headers.Authorization = _auth;
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timer.Token).ConfigureAwait(false);
            // Checked before the general status test so that bad credentials get their own
            // message.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new IOException(L.T("Receptorul a refuzat utilizatorul sau parola.", "The receiver refused the user name or password."));
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new IOException(L.T($"Receptorul a răspuns HTTP {(int)response.StatusCode}.", $"The receiver answered HTTP {(int)response.StatusCode}."));
            }

            var body = await response.Content.ReadAsStreamAsync(timer.Token).ConfigureAwait(false);
            await using (body.ConfigureAwait(false))
            {
                // A body that is the JSON literal null deserializes to null and is reported as an
                // empty answer.
                return await JsonSerializer.DeserializeAsync<T>(body, Json, timer.Token).ConfigureAwait(false)
                    ?? throw new JsonException(L.T("Receptorul a dat un răspuns gol.", "The receiver gave an empty answer."));
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter catches only cancellations the caller did not ask for, so these are
            // reported as a timeout. A caller's own cancellation still surfaces as
            // OperationCanceledException.
            throw new TimeoutException(L.T(
                $"Receptorul nu a răspuns în {timeout.TotalSeconds:0} s.",
                $"The receiver did not answer within {timeout.TotalSeconds:0} s."));
        }
        catch (HttpRequestException ex)
        {
            // Connection-level failures become IOException; a JsonException from a malformed body
            // is not caught here.
            throw new IOException(L.T("Receptorul nu răspunde: ", "The receiver does not answer: ") + ex.Message, ex);
        }
    }

    /// <summary>
    /// Example: ("Brand", null) gives "Brand", and (null, "  ") gives null.
    /// </summary>
    private static string? Join(string? first, string? second)
    {
        var text = ((first ?? string.Empty) + " " + (second ?? string.Empty)).Trim();
        return text.Length == 0 ? null : text;
    }
}

/// <summary>O referinta de serviciu Enigma2 ("1:0:19:132F:3EF:1:C00000:0:0:0:").</summary>
public sealed class ServiceReference
{
    // Tipuri de serviciu cu imagine HD: MPEG-2 HD, H.264 HD, HEVC.
    private static readonly uint[] HdTypes = [0x11, 0x19, 0x1F, 0x20];

    /// <summary>
    /// Rebuilt from the parsed fields, so ToString always gives uppercase hex without leading
    /// zeros, plus the path.
    /// </summary>
    private readonly string _text;

    private ServiceReference(uint[] fields, string path)
    {
        Fields = fields;
        // The path is appended after a colon even when empty. That gives the trailing ":" seen in
        // "1:0:19:132F:3EF:1:C00000:0:0:0:".
        _text = string.Join(':', fields.Select(Hex)) + ":" + path;

        // The fields are cloned so that zeroing the flags for the key leaves Fields intact.
        var key = (uint[])fields.Clone();
        key[1] = 0;
        // A non-empty path adds "_" and the first 8 hex characters of its SHA-256 hash. References
        // that differ only in their path therefore get different ids.
        StableId = Underscored(key) + (path.Length == 0 ? string.Empty : "_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)))[..8]);
    }

    /// <summary>Cele zece campuri numerice (tip, flaguri, tipul serviciului, SID, TSID, ONID, namespace, ...).</summary>
    internal IReadOnlyList<uint> Fields { get; }

    /// <summary>Cheia canalului si a ghidului salvat: campurile fara flaguri ("1_0_19_132F_3EF_1_C00000_0_0_0").</summary>
    public string StableId { get; }

    /// <summary>
    /// Decided by the service type field alone.
    /// </summary>
    public bool IsHd => HdTypes.Contains(Fields[2]);

    /// <summary>Multiplexul (namespace:tsid:onid) pe care sta serviciul: canalele din acelasi mux impart un tuner.</summary>
    public string Mux => Hex(Fields[6]) + ":" + Hex(Fields[4]) + ":" + Hex(Fields[5]);

    /// <summary>Referinta canonica, asa cum o cere portul de stream ("1:0:19:132F:3EF:1:C00000:0:0:0:").</summary>
    public override string ToString() => _text;

    /// <summary>Campurile cu "_", ca in numele picon-urilor.</summary>
    internal static string Underscored(IEnumerable<uint> fields) => string.Join('_', fields.Select(Hex));

    /// <summary>Primeste numai referinte de serviciu: nu buchete, markere sau text oarecare.</summary>
    public static bool TryParse(string? value, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ServiceReference? reference)
    {
        reference = null;
        // A canonical reference ends with ":", so it splits into 11 parts with an empty last part,
        // meaning no path.
        var parts = (value ?? string.Empty).Trim().Split(':');
        // Fewer than ten colon-separated parts cannot fill the ten numeric fields.
        if (parts.Length < 10)
        {
            return false;
        }

        var fields = new uint[10];
        for (var i = 0; i < 10; i++)
        {
            // Each field must be plain hex; any non-hex part, including an empty one, rejects the
            // whole reference.
            if (!uint.TryParse(parts[i], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out fields[i]))
            {
                return false;
            }
        }

        // Only the eleventh part is kept as the path; anything after a further colon is not used.
        var path = parts.Length > 10 ? parts[10] : string.Empty;

        // Flagul 1 = director (buchet), 64 = marker; un serviciu DVB are SID, unul de internet are adresa.
        if (fields[0] == 0 || (fields[1] & 0x41) != 0 || (path.Length == 0 ? fields[3] == 0 : path.Contains(' ', StringComparison.Ordinal)))
        {
            return false;
        }

        reference = new ServiceReference(fields, path);
        return true;
    }

    /// <summary>
    /// Uppercase hex without padding; for example, 0xC00000 becomes "C00000".
    /// </summary>
    private static string Hex(uint value) => value.ToString("X", CultureInfo.InvariantCulture);
}
