/*
 * Handles picon browsing and assignment. Listing, suggestion and missing-picon requests read PNG
 * files from the picons folder and its custom subfolder and rank them against channel names.
 * Preview requests normalize an image into a token-named file in the preview folder. All
 * assignment requests go through ChangeAndSaveAsync, which writes or resolves a file, updates the
 * channel's override in the configuration and saves once. A preview token returned by a preview
 * request can later be sent to PostSetChannelPicon, which moves that file into custom/. Channel
 * rows come from each "headend" tuner's catalog, plus internet channels when IPTV is enabled.
 */
using System.IO;
using Headend.Channels;
using Headend.Enigma2;
using Headend.Epg.External;
using Headend.Iptv;
using Headend.Localization;
using Headend.Net;
using Headend.Platform;
using MediaBrowser.Controller.LiveTv;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SkiaSharp;

namespace Headend.Api;

/// <summary>
/// Picon-urile: cautarea in dosar, imaginea, potrivirile pentru un canal, canalele fara picon,
/// previzualizarea unei imagini si alegerea picon-ului unui canal (suprascrierea lui).
/// </summary>
[ApiController]
[Route("Headend")]
[Authorize(Policy = "RequiresElevation")]
public sealed class PiconsController : ControllerBase
{
    /// <summary>
    /// The same path as the GetPiconImage route under the "Headend" prefix; WebUrl builds browser
    /// addresses from it.
    /// </summary>
    private const string ImageRoute = "/Headend/Picons/Image/";

    private readonly ILiveTvManager _liveTvManager;

    public PiconsController(ILiveTvManager liveTvManager)
    {
        _liveTvManager = liveTvManager;
    }

    /// <summary>
    /// Every endpoint reads the folders and configuration through this, so any call made before the
    /// plugin has started fails here.
    /// </summary>
    private static Plugin Owner => Plugin.Instance
        ?? throw new InvalidOperationException(L.T("Plugin-ul nu este inițializat.", "The plugin is not initialized."));

    /// <summary>GET <c>/Headend/Picons</c> — picon-urile din dosar, cele proprii marcate, filtrate si pe pagini.</summary>
    [HttpGet("Picons")]
    public PiconSearchResult GetPicons([FromQuery] SearchPicons request)
    {
        // A request that binds to null falls back to the default paging and search values.
        request ??= new SearchPicons();
        // The search text is normalized with the same Snp function as the file names, so the
        // ordinal Contains compares like with like; an empty search matches every picon.
        var search = PiconResolver.Snp(request.Search ?? string.Empty);
        var matches = Catalog(PiconResolver.Load(Owner.PiconsDirectory))
            .Where(p => PiconResolver.Snp(p.Name).Contains(search, StringComparison.Ordinal))
            .ToList();
        // Filtering runs over the whole catalog before Skip and Take, so TotalRecordCount is the
        // full match count and not the size of the page.
        return new PiconSearchResult
        {
            TotalRecordCount = matches.Count,
            Items = matches.Skip(request.StartIndex).Take(request.Limit).ToList(),
        };
    }

    /// <summary>GET <c>/Headend/Picons/Image/{name}</c> — PNG-ul unui picon; un nume din afara dosarului e refuzat.</summary>
    [HttpGet("Picons/Image/{**name}")]
    public ActionResult GetPiconImage([FromRoute] GetPiconImage request)
    {
        var picons = PiconResolver.Load(Owner.PiconsDirectory);
        // The trailing separator stops a sibling folder from passing the prefix check; without it,
        // a root of "/p" would also accept "/p2/x.png".
        var root = Path.TrimEndingDirectorySeparator(picons.Directory!) + Path.DirectorySeparatorChar;
        // GetFullPath collapses ".." segments first, so a name such as "../x.png" resolves outside
        // the root and is refused with 400 before any file lookup.
        if (!Path.GetFullPath(Path.Combine(root, request.Name)).StartsWith(root, StringComparison.Ordinal))
        {
            return BadRequest(L.T("Numele nu e în dosarul de picon-uri.", "The name is not in the picons folder."));
        }

        return picons.ResolveInDirectory(request.Name) is { } path ? PhysicalFile(path, "image/png") : NotFound();
    }

    /// <summary>GET <c>/Headend/Picons/Suggest</c> — picon-urile ordonate dupa cat de bine se potrivesc cu numele canalului.</summary>
    [HttpGet("Picons/Suggest")]
    public List<PiconItem> GetSuggestions([FromQuery] SuggestPicons request)
    {
        request ??= new SuggestPicons();
        var picons = PiconResolver.Load(Owner.PiconsDirectory);
        // Channel ids are compared case-insensitively; an unknown id returns an empty list instead
        // of an error.
        var row = Channels(Owner.Configuration).FirstOrDefault(r => SameId(r.Channel, request.ChannelId));
        return row is null ? [] : Rank(picons, Catalog(picons), row, request.Limit);
    }

    /// <summary>GET <c>/Headend/Picons/Missing</c> — canalele vizibile fara picon, fiecare cu cele mai bune potriviri.</summary>
    [HttpGet("Picons/Missing")]
    public List<MissingPicon> GetMissing([FromQuery] GetMissingPicons request)
    {
        request ??= new GetMissingPicons();
        var picons = PiconResolver.Load(Owner.PiconsDirectory);
        // The catalog is built once and shared by every Rank call below, instead of listing the
        // folders once per channel.
        var catalog = Catalog(picons);
        return Channels(Owner.Configuration)
            .Where(r => r.Channel.Visible && Current(picons, r) is null)
            .Select(r => new MissingPicon
            {
                ChannelId = r.Channel.Source.Id,
                Name = r.Channel.Name,
                BoxName = r.Channel.Source.BoxName,
                Suggestions = Rank(picons, catalog, r, request.Suggestions),
            })
            .ToList();
    }

    /// <summary>POST <c>/Headend/Picons/Preview/Url</c> — imaginea de la adresa data, normalizata, de aratat inainte de alegere.</summary>
    [HttpPost("Picons/Preview/Url")]
    public Task<PiconPreviewResult> PostPreviewFromUrl([FromBody] PreviewPiconFromUrl request)
        => PreviewAsync(() => DownloadAsync(request?.Url ?? string.Empty));

    /// <summary>POST <c>/Headend/Picons/Preview/Upload</c> — imaginea din corpul cererii, normalizata, de aratat inainte de alegere.</summary>
    [HttpPost("Picons/Preview/Upload")]
    public Task<PiconPreviewResult> PostPreviewUpload()
        => PreviewAsync(ReadBodyAsync);

    /// <summary>POST <c>/Headend/Channels/Picon</c> — picon-ul ales pentru un canal: un nume, o adresa, o previzualizare sau gol.</summary>
    [HttpPost("Channels/Picon")]
    public async Task<PiconChangeResult> PostSetChannelPicon([FromBody] SetChannelPicon request)
    {
        request ??= new SetChannelPicon();
        Func<string, Task>? write = null;
        if (!string.IsNullOrWhiteSpace(request.PreviewToken))
        {
            // The token must be a 32-digit GUID in "N" format, so a value carrying path parts
            // never reaches the file check.
            var token = request.PreviewToken.Trim();
            var preview = Path.Combine(Owner.PiconPreviewDirectory, token + ".png");
            if (!Guid.TryParseExact(token, "N", out _) || !System.IO.File.Exists(preview))
            {
                return Failed(L.T("Previzualizarea nu mai există; încarcă imaginea din nou.", "The preview no longer exists; load the image again."));
            }

            // The preview file is moved, not copied, so a token can be used once; a second use
            // fails with the "preview no longer exists" message.
            write = target =>
            {
                System.IO.File.Move(preview, target, overwrite: true);
                return Task.CompletedTask;
            };
        }
        else if (!string.IsNullOrWhiteSpace(request.Url))
        {
            // The download is deferred inside the delegate, so it only runs after
            // ChangeAndSaveAsync has found the channel and chosen the target path.
            write = async target => PiconImporter.Normalize(await DownloadAsync(request.Url).ConfigureAwait(false), target, PiconFormat.From(Owner.Configuration));
        }

        // With no token and no URL, write stays null and the name alone decides; an empty name
        // clears the channel's picon.
        return await ChangeAndSaveAsync([(request.ChannelId, request.Name, write)]).ConfigureAwait(false);
    }

    /// <summary>POST <c>/Headend/Channels/Picon/Upload?ChannelId=</c> — imaginea din corpul cererii devine picon-ul canalului.</summary>
    [HttpPost("Channels/Picon/Upload")]
    public Task<PiconChangeResult> PostUploadChannelPicon([FromQuery] string channelId)
        => ChangeAndSaveAsync([(channelId, null, async target => PiconImporter.Normalize(await ReadBodyAsync().ConfigureAwait(false), target, PiconFormat.From(Owner.Configuration)))]);

    /// <summary>POST <c>/Headend/Channels/Picons</c> — mai multe alegeri deodata, in ordine.</summary>
    [HttpPost("Channels/Picons")]
    public Task<PiconChangeResult> PostSetChannelPicons([FromBody] SetChannelPicons request)
        => ChangeAndSaveAsync((request?.Items ?? []).Select(i => (i.ChannelId, (string?)i.Name, (Func<string, Task>?)null)).ToList());

    /// <summary>Aplica alegerile, salveaza suprascrierile o data; raspunsul are adresa picon-ului ultimului canal schimbat.</summary>
    private async Task<PiconChangeResult> ChangeAndSaveAsync(List<(string ChannelId, string? Name, Func<string, Task>? Write)> choices)
    {
        var plugin = Owner;
        var config = plugin.Configuration;
        var picons = PiconResolver.Load(plugin.PiconsDirectory);
        // Rows are built once, and each row's channel is updated in place below, so a later choice
        // for the same channel sees the earlier one.
        var rows = Channels(config);
        var result = new PiconChangeResult { Success = true };
        foreach (var (channelId, name, write) in choices)
        {
            // An unknown channel marks the whole result as failed but does not stop the loop; the
            // other choices are still applied and saved, and Error keeps only the last failure.
            var row = rows.FirstOrDefault(r => SameId(r.Channel, channelId));
            if (row is null)
            {
                result.Success = false;
                result.Error = L.T("Canalul nu există: ", "No such channel: ") + channelId;
                continue;
            }

            string? chosen = null;
            try
            {
                if (write is not null)
                {
                    // The file name is the channel id with invalid file-name characters replaced
                    // by '_', so "a/b" becomes "custom/a_b.png"; each channel owns exactly one
                    // custom file, and a later upload overwrites it.
                    var target = Path.Combine(picons.Directory!, "custom", string.Join('_', row.Channel.Source.Id.Split(Path.GetInvalidFileNameChars())) + ".png");
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await write(target).ConfigureAwait(false);
                    // The override stores the path relative to the picons folder, the same form
                    // the name branch produces.
                    chosen = Path.GetRelativePath(picons.Directory!, target);
                }
                else if (!string.IsNullOrWhiteSpace(name))
                {
                    // A name that does not resolve raises FileNotFoundException, an IOException,
                    // so the catch below reports it as that choice's failure.
                    chosen = picons.ResolveInDirectory(name) is { } path
                        ? Path.GetRelativePath(picons.Directory!, path)
                        : throw new FileNotFoundException(L.T("Picon-ul nu există în dosar: ", "The picon is not in the folder: ") + name);
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException or ArgumentException or OperationCanceledException or UnauthorizedAccessException)
            {
                result.Success = false;
                result.Error = Reason(ex);
                continue;
            }

            // Matching uses the last override with this id, so if duplicates exist, the last entry
            // wins.
            var overrides = (config.ChannelOverrides ?? []).ToList();
            var entry = overrides.LastOrDefault(o => string.Equals(o.Id, row.Channel.Source.Id, StringComparison.OrdinalIgnoreCase));
            // An entry is only created when a picon is being set; clearing a channel that has no
            // override adds nothing.
            if (entry is null && chosen is not null)
            {
                overrides.Add(entry = new ChannelOverride { Id = row.Channel.Source.Id });
            }

            entry?.Picon = chosen;
            // The list is written back as a new array, so the configuration holds the added entry
            // even when ChannelOverrides started as null.
            config.ChannelOverrides = [.. overrides];
            // Updating the in-memory channel lets Current resolve the new picon right away,
            // without rereading the configuration.
            row.Channel.PiconOverride = chosen;
            // Each successful choice overwrites this field, so the response carries the URL of the
            // last changed channel as Current resolves it now.
            result.Picon = WebUrl(picons, Current(picons, row));
            result.Count++;
        }

        // The configuration is saved once, and only when at least one choice succeeded.
        if (result.Count > 0)
        {
            plugin.UpdateConfiguration(config);
        }

        return result;
    }

    private async Task<PiconPreviewResult> PreviewAsync(Func<Task<byte[]>> read)
    {
        // The format is read once, so the returned Width and Height match the format used for the
        // normalization.
        var format = PiconFormat.From(Owner.Configuration);
        try
        {
            var data = await read().ConfigureAwait(false);
            var token = Guid.NewGuid().ToString("N");
            var path = Path.Combine(Owner.PiconPreviewDirectory, token + ".png");
            // The normalized PNG is written under a new token, and that token is what
            // PostSetChannelPicon later expects.
            PiconImporter.Normalize(data, path, format);
            // Bounds are read from the original bytes, so SourceWidth and SourceHeight describe
            // the image as uploaded, not as normalized.
            var source = SKBitmap.DecodeBounds(data);
            return new PiconPreviewResult
            {
                Success = true,
                Token = token,
                Image = "data:image/png;base64," + Convert.ToBase64String(await System.IO.File.ReadAllBytesAsync(path).ConfigureAwait(false)),
                SourceWidth = source.Width,
                SourceHeight = source.Height,
                Width = format.Width,
                Height = format.Height,
            };
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException or ArgumentException or OperationCanceledException or UnauthorizedAccessException)
        {
            // Expected failures come back as an error result with Success left false, instead of
            // an HTTP error.
            return new PiconPreviewResult { Error = Reason(ex) };
        }
    }

    /// <summary>Imaginea de la o adresa externa, prin garda, cel mult marimea maxima a unei imagini.</summary>
    private Task<byte[]> DownloadAsync(string url)
        => PiconImporter.DownloadAsync(url.Trim(), PiconFormat.MaxBytes(Owner.Configuration), HttpContext.RequestAborted, false);

    /// <summary>Corpul cererii, cel mult marimea maxima a unei imagini.</summary>
    private async Task<byte[]> ReadBodyAsync()
    {
        // The body is wrapped so that reading it is capped at the configured maximum image size.
        var body = new LimitedStream(Request.Body, PiconFormat.MaxBytes(Owner.Configuration));
        using var data = new MemoryStream();
        // The request-abort token ends the copy if the client disconnects.
        await body.CopyToAsync(data, HttpContext.RequestAborted).ConfigureAwait(false);
        return data.ToArray();
    }

    /// <summary>
    /// A cancellation gets a fixed timeout message; any other exception passes on its own message.
    /// </summary>
    private static string Reason(Exception ex) => ex is OperationCanceledException
        ? L.T("Adresa nu a răspuns la timp.", "The address did not respond in time.")
        : ex.Message;

    private static PiconChangeResult Failed(string error) => new() { Error = error };

    private static bool SameId(ResolvedChannel channel, string? id)
        => string.Equals(channel.Source.Id, id, StringComparison.OrdinalIgnoreCase);

    /// <summary>Canalele receptorului si, cand sunt pornite, cele de internet, ca in lista de canale.</summary>
    private List<Listed> Channels(PluginConfiguration config)
    {
        var rows = new List<Listed>();
        // Only tuners of type "headend" are read, and each tuner's cached list goes through the
        // configured channel rules before it is listed.
        foreach (var tuner in LiveTvSources.GetTunerHostInfos(_liveTvManager, "headend"))
        {
            foreach (var channel in ChannelRules.Apply(ChannelCatalog.Get(tuner.Id), config))
            {
                // The parse result is ignored: the row is kept either way, and Current treats a
                // row with a null reference as having no picon.
                ServiceReference.TryParse(channel.Source.ServiceReference, out var reference);
                rows.Add(new Listed(channel, reference, false));
            }
        }

        if (config.IptvEnabled)
        {
            // Internet channels carry no service reference and are flagged, so Current resolves
            // their picon through the IPTV logo lookup.
            rows.AddRange(IptvCatalog.Resolve(config).Select(c => new Listed(c, null, true)));
        }

        return rows;
    }

    /// <summary>Picon-ul canalului acum, cu alegerea manuala, cum il vad Live TV si lista de canale.</summary>
    private static string? Current(PiconResolver picons, Listed row) => row.Internet
        ? IptvTunerHost.LogoFor(picons, row.Channel)
        : row.Reference is null ? null : picons.Find(row.Reference, row.Channel.Name, row.Channel.PiconOverride);

    /// <summary>Picon-urile din dosar si din <c>custom/</c>; cheia e calea relativa.</summary>
    private static List<PiconItem> Catalog(PiconResolver picons)
    {
        var items = new List<PiconItem>();
        // The root holds normal picons and custom/ holds chosen ones; EnumerateFiles is not
        // recursive, so custom files are not listed twice.
        foreach (var (folder, custom) in new[] { (picons.Directory!, false), (Path.Combine(picons.Directory!, "custom"), true) })
        {
            if (Directory.Exists(folder))
            {
                items.AddRange(Directory.EnumerateFiles(folder, "*.png").Select(f => new PiconItem
                {
                    Path = Path.GetRelativePath(picons.Directory!, f).Replace(Path.DirectorySeparatorChar, '/'),
                    Name = Path.GetFileNameWithoutExtension(f),
                    Label = Path.GetFileNameWithoutExtension(f),
                    Custom = custom,
                }));
            }
        }

        // Custom picons come first, then all picons sorted by name, ignoring case.
        return [.. items.OrderByDescending(p => p.Custom).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Cele mai bune potriviri: 1 pentru picon-ul pe care l-ar lua singur (dupa referinta sau numele SNP),
    /// altfel asemanarea perechilor de litere intre numele normalizate (<see cref="EpgChannelMatcher"/>).
    /// </summary>
    private static List<PiconItem> Rank(PiconResolver picons, List<PiconItem> catalog, Listed row, int limit)
    {
        // The override is passed as null, so this is the picon the resolver would pick on its own,
        // not the currently chosen one.
        var auto = row.Reference is { } reference ? picons.Find(reference, row.Channel.Name, null) : picons.FindByName(row.Channel.Name, null);
        // The path is converted to '/' separators so it can be compared with the Path of catalog
        // items.
        var automatic = auto is null ? null : Path.GetRelativePath(picons.Directory!, auto).Replace(Path.DirectorySeparatorChar, '/');
        var name = EpgChannelMatcher.Normalize(row.Channel.Name);
        return catalog
            .Select(p => new PiconItem
            {
                Path = p.Path,
                Name = p.Name,
                Label = p.Label,
                Custom = p.Custom,
                Score = p.Path == automatic ? 1 : Math.Round(Similarity(name, EpgChannelMatcher.Normalize(p.Name)), 3),
            })
            .Where(p => p.Score > 0)
            .OrderByDescending(p => p.Score)
            .ThenByDescending(p => p.Custom)
            .Take(limit)
            .ToList();
    }

    /// <summary>Coeficientul Dice pe perechile de litere vecine: 1 la nume egale, 0 fara nicio pereche comuna.</summary>
    private static double Similarity(string a, string b)
    {
        // A string with fewer than two characters has no letter pairs, so it only counts as a
        // match when it is equal and not empty: "a" against "a" gives 1, while "" against "" gives
        // 0.
        if (a.Length < 2 || b.Length < 2)
        {
            return a.Length > 0 && a == b ? 1 : 0;
        }

        var pairs = Enumerable.Range(0, a.Length - 1).Select(i => a.Substring(i, 2)).ToList();
        // Remove takes each matched pair out of the list, so a pair repeated in b is only counted
        // as often as it occurs in a.
        var common = Enumerable.Range(0, b.Length - 1).Count(i => pairs.Remove(b.Substring(i, 2)));
        // For example, "abc" and "abd" share only "ab", giving 2 × 1 / (3 + 3 − 2) = 0.5.
        return 2.0 * common / (a.Length + b.Length - 2);
    }

    /// <summary>
    /// Each path segment is escaped separately and joined with '/', so "custom/a b.png" becomes
    /// "/Headend/Picons/Image/custom/a%20b.png".
    /// </summary>
    private static string? WebUrl(PiconResolver picons, string? path) => path is null
        ? null
        : ImageRoute + string.Join('/', Path.GetRelativePath(picons.Directory!, path).Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));

    /// <summary>
    /// Reference is null for internet channels and for service references that do not parse.
    /// </summary>
    private sealed record Listed(ResolvedChannel Channel, ServiceReference? Reference, bool Internet);
}
