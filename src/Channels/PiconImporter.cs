/*
 * Downloads a logo over HTTP(S) into a byte array and turns it into a transparent PNG of a fixed
 * size. PiconFormat.From and MaxBytes turn the plugin settings into bounded values. DownloadAsync
 * returns the raw bytes, and Normalize takes those bytes plus a format. Normalize decodes the
 * image and, if asked, crops it to the rectangle found by Content. It then scales the image to fit
 * inside the padded target, centres it on a cleared surface and writes the PNG through a temporary
 * file.
 */
using System.Net;
using Headend.Localization;
using Headend.Net;
using SkiaSharp;

namespace Headend.Channels;

/// <summary>Formatul picon-urilor (dimensiune, margini, marime maxima).</summary>
public sealed class PiconFormat
{
    /// <summary>
    /// Target canvas width in pixels, kept within 16..2048 by From.
    /// </summary>
    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>
    /// Padding as a percent of each canvas dimension, applied on both sides; From keeps it within
    /// 0..40.
    /// </summary>
    public int PaddingPercent { get; init; }

    /// <summary>
    /// When true, Normalize crops to the rectangle that Content finds before scaling.
    /// </summary>
    public bool TrimMargins { get; init; }

    /// <summary>
    /// Out-of-range settings are pulled to the nearest bound. For example, a width of 0 becomes 16,
    /// 5000 becomes 2048, and a padding of 60 becomes 40.
    /// </summary>
    public static PiconFormat From(PluginConfiguration settings) => new()
    {
        Width = Math.Clamp(settings.PiconWidth, 16, 2048),
        Height = Math.Clamp(settings.PiconHeight, 16, 2048),
        PaddingPercent = Math.Clamp(settings.PiconPaddingPercent, 0, 40),
        TrimMargins = settings.PiconTrimMargins,
    };

    /// <summary>
    /// A setting of 0 or less counts as 1, so the cap is at least 1048576 bytes. For example, 5
    /// gives 5 * 1024 * 1024 = 5242880. The 1024L makes the product long.
    /// </summary>
    public static long MaxBytes(PluginConfiguration settings) => Math.Max(1, settings.PiconMaxSizeMb) * 1024L * 1024;
}

/// <summary>Descarca si normalizeaza sigle.</summary>
public static class PiconImporter
{
    /// <summary>
    /// Client whose handler is wrapped by SafeHttp.Guard; DownloadAsync uses it unless allowLocal
    /// is true.
    /// </summary>
    private static readonly HttpClient Guarded = Client(SafeHttp.Guard(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All }));
    /// <summary>
    /// Same handler setup without the guard wrapper. Both handlers decompress automatically, so the
    /// size cap counts decoded body bytes.
    /// </summary>
    private static readonly HttpClient Unguarded = Client(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All });

    /// <summary>
    /// Both clients share this 30 second timeout.
    /// </summary>
    private static HttpClient Client(SocketsHttpHandler handler) => new(handler) { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Sigla de la adresa data, cel mult <paramref name="maxBytes"/>; prin garda, afara de <paramref name="allowLocal"/>.</summary>
    public static async Task<byte[]> DownloadAsync(string url, long maxBytes, CancellationToken cancellationToken, bool allowLocal)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException(L.T("Doar adrese http sau https.", "Only http or https addresses."), nameof(url));
        }

        // ResponseHeadersRead returns as soon as the headers arrive, so the body is read as a
        // stream through LimitedStream rather than buffered by HttpClient.
        using var response = await (allowLocal ? Unguarded : Guarded)
            .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The numeric status and host go into the message, and the status code is also kept on
            // the exception's StatusCode.
            throw new HttpRequestException("HTTP " + (int)response.StatusCode + " pentru " + uri.Host, null, response.StatusCode);
        }

        // The response stream is wrapped in LimitedStream with maxBytes before any byte is copied.
        using var body = new LimitedStream(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), maxBytes);
        using var data = new MemoryStream();
        await body.CopyToAsync(data, cancellationToken).ConfigureAwait(false);
        // Returns a copy of all bytes read from the wrapped stream.
        return data.ToArray();
    }

    /// <summary>PNG transparent de marimea formatului: imaginea (PNG, JPEG, WebP, GIF), fara marginile transparente
    /// sau de o culoare cand se cere, incape in latime si inaltime cu spatiul cerut, centrata.</summary>
    public static void Normalize(byte[] data, string targetPath, PiconFormat format)
    {
        // DecodeBounds reads only the header. A zero or negative size skips the full decode and
        // ends in the InvalidDataException below.
        var bounds = SKBitmap.DecodeBounds(data);
        // Decodes as unpremultiplied RGBA8888 so Content can read each pixel as four bytes R, G,
        // B, A at offset x * 4.
        using var source = bounds.Width > 0 && bounds.Height > 0
            ? SKBitmap.Decode(data, new SKImageInfo(bounds.Width, bounds.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul))
            : null;
        if (source == null)
        {
            throw new InvalidDataException(L.T("Imaginea nu poate fi citită.", "The image cannot be read."));
        }

        // Without trimming, the whole bitmap is the area.
        var area = format.TrimMargins ? Content(source) : new SKRectI(0, 0, source.Width, source.Height);
        float padX = format.Width * format.PaddingPercent / 100f;
        float padY = format.Height * format.PaddingPercent / 100f;
        // Example: a 256x256 target with 10% padding gives pads of 25.6 and 204.8 usable on each
        // axis. A 400x200 area gets scale min(0.512, 1.024) = 0.512 and is drawn at 204.8x102.4
        // from (25.6, 76.8). Small images get a scale above 1 and are enlarged.
        var scale = Math.Min((format.Width - (2 * padX)) / area.Width, (format.Height - (2 * padY)) / area.Height);
        float width = area.Width * scale, height = area.Height * scale;

        // The surface is cleared to transparent so the padding and any letterbox band stay
        // transparent in the PNG.
        using var surface = SKSurface.Create(new SKImageInfo(format.Width, format.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        surface.Canvas.Clear(SKColors.Transparent);
        using (var image = SKImage.FromBitmap(source))
        using (var content = image.Subset(area))
        {
            // Decupata intai, ca marginile ei sa nu se amestece cu ce a fost taiat.
            surface.Canvas.DrawImage(content, SKRect.Create((format.Width - width) / 2, (format.Height - height) / 2, width, height),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
        }

        using var snapshot = surface.Snapshot();
        using var png = snapshot.Encode(SKEncodedImageFormat.Png, 100);
        // Creates the target folder if it is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        using (var file = File.Create(targetPath + ".tmp"))
        {
            png.SaveTo(file);
        }

        // The file is written under a .tmp name and then moved over the target, so targetPath
        // never holds a half-written PNG.
        File.Move(targetPath + ".tmp", targetPath, overwrite: true);
    }

    /// <summary>Dreptunghiul cu continut: fara pixelii transparenti si fara cei de culoarea coltului, cand coltul e opac.</summary>
    private static SKRectI Content(SKBitmap bitmap)
    {
        // Rows are RowBytes apart, which can exceed Width * 4, so indexing uses stride and not the
        // width.
        var pixels = bitmap.GetPixelSpan();
        int stride = bitmap.RowBytes, left = bitmap.Width, top = bitmap.Height, right = -1, bottom = -1;
        // The top-left pixel is the corner. If its alpha is at least 16, its colour also counts as
        // background; otherwise only near-transparent pixels do.
        bool flat = pixels[3] >= 16;
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                var i = (y * stride) + (x * 4);
                // A pixel is background if its alpha is below 16, or if it is within 24 of the
                // corner on every channel. For example, a corner of (255,255,255,255) and a pixel
                // of (240,245,250,255) differ by 15, 10, 5 and 0, so the pixel counts as
                // background.
                var background = pixels[i + 3] < 16 || (flat
                    && Math.Abs(pixels[i] - pixels[0]) <= 24 && Math.Abs(pixels[i + 1] - pixels[1]) <= 24
                    && Math.Abs(pixels[i + 2] - pixels[2]) <= 24 && Math.Abs(pixels[i + 3] - pixels[3]) <= 24);
                if (!background)
                {
                    // The bounds grow to cover every content pixel; right and bottom hold the last
                    // content column and row.
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                }
            }
        }

        // If no content pixel is found, right stays -1 and the full image is used. Otherwise right
        // + 1 and bottom + 1 make the far edges exclusive for SKRectI.
        return right < 0 ? new SKRectI(0, 0, bitmap.Width, bitmap.Height) : new SKRectI(left, top, right + 1, bottom + 1);
    }
}
