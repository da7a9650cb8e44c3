// Stands in for an Enigma2 receiver: the OpenWebif API that Headend reads (/api/about, /api/bouquets, /api/getservices,
// /api/epgbouquet, /api/powerstate) behind HTTP basic auth, from a JSON file of bouquets, services and events, and the
// stream port, which serves a live MPEG-TS per service reference encoded by Debian's ffmpeg from a test source.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Headend.Stubs.Receiver;

public static class ReceiverStandIn
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Starts the receiver on 127.0.0.1 (port 0 = a free one); dispose the handle to stop it.</summary>
    public static (Uri Web, int StreamPort, IAsyncDisposable Stop) Start(string dataFile, string user, string password, int webPort = 0, int streamPort = 0)
    {
        var data = JsonSerializer.Deserialize<ReceiverData>(File.ReadAllText(dataFile), Json) ?? new ReceiverData();
        var hour = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 3600 * 3600; // event times are minutes from this hour
        var standby = false;
        ListenOptions web = null!, stream = null!;

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, webPort, o => web = o);
            k.Listen(IPAddress.Loopback, streamPort, o => stream = o);
        });
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            if (user.Length > 0 && context.Request.Headers.Authorization != expected)
            {
                context.Response.StatusCode = 401;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"OpenWebif\"";
                return;
            }

            if (context.Connection.LocalPort == stream.IPEndPoint!.Port)
            {
                await StreamAsync(context, data).ConfigureAwait(false);
                return;
            }

            await next(context).ConfigureAwait(false);
        });

        app.MapGet("/api/about", () => Results.Json(new { info = data.About }));
        app.MapGet("/api/bouquets", (string? stype) => Results.Json(new
        {
            bouquets = data.Bouquets.Where(b => b.Radio == (stype == "radio")).Select(b => new[] { b.Ref, b.Name }),
        }));
        app.MapGet("/api/getservices", (string? sRef) => Results.Json(new
        {
            services = Find(data, sRef)?.Services.Select(s => new { servicereference = s.Ref, servicename = s.Name }) ?? [],
        }));
        app.MapGet("/api/epgbouquet", (string? bRef, long? time, long? endTime) =>
        {
            var services = Find(data, bRef)?.Services.Select(s => Canon(s.Ref)).ToHashSet() ?? [];
            var from = time is > 0 ? time.Value : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var to = endTime is > 0 ? from + (endTime.Value * 60) : long.MaxValue; // endTime is minutes, as in Enigma2's EPG cache
            // Event ids here are positions in the data file's event list, counted from 1, and
            // begin times are the file's minute offsets added to the current hour. A real receiver
            // instead reports the event ids and broadcast times that its EPG holds.
            var events = data.Events
                .Select((e, i) => (Event: e, Id: i + 1, Begin: hour + (e.Start * 60)))
                .Where(x => services.Contains(Canon(x.Event.Sref)) && x.Begin < to && x.Begin + (x.Event.Minutes * 60) > from)
                .Select(x => new
                {
                    id = x.Id,
                    sref = x.Event.Sref,
                    sname = Service(data, x.Event.Sref)?.Name,
                    title = x.Event.Title,
                    shortdesc = x.Event.ShortDesc,
                    longdesc = x.Event.LongDesc,
                    begin_timestamp = x.Begin,
                    duration_sec = x.Event.Minutes * 60,
                    genre = x.Event.Genre,
                });
            return Results.Json(new { events, result = true });
        });
        app.MapGet("/api/powerstate", (int? newstate) =>
        {
            // 0 toggles standby, 4 wakes up, 5 goes to standby; the rest (deep standby, reboot, restart) only answer.
            standby = newstate switch { 0 => !standby, 4 => false, 5 => true, _ => standby };
            return Results.Json(new { result = true, instandby = standby });
        });

        app.StartAsync().GetAwaiter().GetResult();
        return (new Uri("http://127.0.0.1:" + web.IPEndPoint!.Port.ToString(CultureInfo.InvariantCulture)), stream.IPEndPoint!.Port, new Handle(app));
    }

    /// <summary>Stops at once, live streams included, then frees the ports.</summary>
    private sealed class Handle(WebApplication app) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await app.StopAsync(new CancellationToken(true)).ConfigureAwait(false);
            await app.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>GET /&lt;service reference&gt;: a live MPEG-TS of a test picture (720x576, 1280x720 for HD types) and a tone.</summary>
    private static async Task StreamAsync(HttpContext context, ReceiverData data)
    {
        var target = context.Features.Get<IHttpRequestFeature>()!.RawTarget.TrimStart('/');
        var service = Service(data, target);
        if (service is null)
        {
            context.Response.StatusCode = 404;
            return;
        }

        var type = uint.Parse(service.Ref.Split(':')[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var radio = type is 2 or 10;
        var hd = type is 0x11 or 0x19 or 0x1F or 0x20;
        var video = radio ? string.Empty : "-re -f lavfi -i testsrc=size=" + (hd ? "1280x720" : "720x576") + ":rate=25 ";
        var codec = radio ? string.Empty
            : hd ? "-c:v libx264 -preset ultrafast -tune zerolatency -g 25 -pix_fmt yuv420p "
            : "-c:v mpeg2video -b:v 2M -g 12 ";
        var start = new ProcessStartInfo("ffmpeg",
            "-hide_banner -loglevel error " + video + "-re -f lavfi -i sine=frequency=1000:sample_rate=48000 " + codec
            + "-c:a mp2 -b:a 128k -f mpegts pipe:1")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };

        using var ffmpeg = Process.Start(start)!;
        try
        {
            context.Response.ContentType = "video/mp2t";
            await context.Response.StartAsync(context.RequestAborted).ConfigureAwait(false);
            await ffmpeg.StandardOutput.BaseStream.CopyToAsync(context.Response.Body, context.RequestAborted).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            // The viewer went away.
        }
        finally
        {
            if (!ffmpeg.HasExited)
            {
                ffmpeg.Kill(entireProcessTree: true);
            }
        }
    }

    private static BouquetData? Find(ReceiverData data, string? reference) => data.Bouquets.FirstOrDefault(b => b.Ref == reference);

    private static ServiceData? Service(ReceiverData data, string reference)
        => data.Bouquets.SelectMany(b => b.Services).FirstOrDefault(s => Canon(s.Ref) == Canon(Uri.UnescapeDataString(reference)));

    /// <summary>A reference compared field by field: hex without leading zeros, upper case, no trailing colons or name.</summary>
    private static string Canon(string reference)
        => string.Join(':', reference.Split(':').Take(11).Select((f, i) => i < 10 && uint.TryParse(f, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? v.ToString("X", CultureInfo.InvariantCulture)
            : Uri.UnescapeDataString(f))).TrimEnd(':');

    private sealed class ReceiverData
    {
        /// <summary>Served as is by /api/about (brand, model, imagedistro, imagever, webifver, tuners).</summary>
        public JsonElement About { get; set; }

        public List<BouquetData> Bouquets { get; set; } = [];

        public List<EventData> Events { get; set; } = [];
    }

    private sealed class BouquetData
    {
        public string Ref { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public bool Radio { get; set; }

        public List<ServiceData> Services { get; set; } = [];
    }

    private sealed class ServiceData
    {
        public string Ref { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;
    }

    private sealed class EventData
    {
        public string Sref { get; set; } = string.Empty;

        public long Start { get; set; }

        public long Minutes { get; set; }

        public string Title { get; set; } = string.Empty;

        public string ShortDesc { get; set; } = string.Empty;

        public string LongDesc { get; set; } = string.Empty;

        public string Genre { get; set; } = string.Empty;
    }
}
