/*
 * Runs a loopback HTTP server for one test. The constructor finds a free port, registers that URL
 * with an HttpListener and starts a background loop. The loop answers each request from Routes by
 * its absolute path and records the request headers in Seen. Tests fill Routes before sending
 * requests and read Seen afterwards. Dispose closes the listener, which ends the loop. The static
 * helpers build sample bodies: raw TS packets and images drawn with SkiaSharp.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using SkiaSharp;

namespace Headend.Tests.Support;

/// <summary>A test's own HTTP server on 127.0.0.1: a fixed answer per path, the request headers it saw.</summary>
internal sealed class LocalHttp : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalHttp()
    {
        // Binding to port 0 makes the OS choose a free port. The probe is stopped before the
        // HttpListener takes that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The serve loop runs in the background, so the constructor returns as soon as the
        // listener is started.
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Four MPEG-TS packets.</summary>
    public static byte[] Ts { get; } = Enumerable.Range(0, 4 * 188).Select(i => (byte)(i % 188 == 0 ? 0x47 : 0xFF)).ToArray();

    public string Url { get; }

    /// <summary>
    /// Keys are absolute paths with their leading slash, such as "/a.ts". The dictionary is
    /// concurrent because the serve loop reads it while the test writes to it.
    /// </summary>
    public ConcurrentDictionary<string, (int Status, string Type, byte[] Body)> Routes { get; } = new();

    /// <summary>
    /// Only the latest headers per path are kept: a second request to the same path replaces the
    /// first one's entry.
    /// </summary>
    public ConcurrentDictionary<string, System.Collections.Specialized.NameValueCollection> Seen { get; } = new();

    /// <summary>An image of <paramref name="width"/>×<paramref name="height"/> on a background, with a filled rectangle.</summary>
    public static byte[] Image(int width, int height, SKColor background, SKRect box, SKColor fill, SKEncodedImageFormat format = SKEncodedImageFormat.Png)
    {
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        surface.Canvas.Clear(background);
        using var paint = new SKPaint { Color = fill };
        surface.Canvas.DrawRect(box, paint);
        using var image = surface.Snapshot();
        // Encodes the snapshot at quality 95 in the requested format and copies the encoded data
        // into a new array.
        return image.Encode(format, 95).ToArray();
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Once Dispose closes the listener, this await throws one of the two caught
                // exceptions, and the loop returns.
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            var path = context.Request.Url!.AbsolutePath;
            Seen[path] = context.Request.Headers;
            // An unknown path gets a 404 with the plain-text body "no".
            var (status, type, body) = Routes.TryGetValue(path, out var route) ? route : (404, "text/plain", "no"u8.ToArray());
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            try
            {
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
            catch (HttpListenerException)
            {
                // The client stopped reading (a stream check reads only the start).
            }
        }
    }
}
