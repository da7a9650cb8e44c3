/*
 * Tests PiconImporter.Normalize, which redraws a logo on a 220×132 PNG canvas, trims transparent
 * or flat margins, applies padding, scales the logo to fit and centres it. Normalized applies the
 * settings to a fresh configuration, writes the PNG under the test plugin folder with a new name
 * and decodes it back.
 */
using Headend.Channels;
using Headend.Tests.Support;
using SkiaSharp;
using Xunit;

namespace Headend.Tests.Channels;

public class PiconImporterTests
{
    private static SKBitmap Normalized(byte[] image, Action<PluginConfiguration> configure)
    {
        var settings = new PluginConfiguration();
        configure(settings);
        var path = Path.Combine(TestPlugin.Folder, "picons", Guid.NewGuid() + ".png");
        PiconImporter.Normalize(image, path, PiconFormat.From(settings));
        return SKBitmap.Decode(path);
    }

    [Fact]
    public void Normalize_TrimsTransparentMargins_AndFillsTheHeight()
    {
        // A 40×30 logo in a transparent 100×50 image: trimmed, it scales by 4.4 to 176×132, centred from x=22.
        using var picon = Normalized(LocalHttp.Image(100, 50, SKColors.Transparent, new SKRect(30, 10, 70, 40), SKColors.Red), _ => { });

        Assert.Equal((220, 132), (picon.Width, picon.Height));
        // A red pixel in the top row shows the logo fills the height; the pixel at x=10 lies left
        // of x=22 and stays transparent.
        Assert.Equal(SKColors.Red, picon.GetPixel(110, 1));
        Assert.Equal(SKColors.Red, picon.GetPixel(30, 66));
        Assert.Equal(0, picon.GetPixel(10, 66).Alpha);
    }

    [Fact]
    public void Normalize_TrimsFlatMargins_WithPadding_OrKeepsThemWhenNotAsked()
    {
        // A 60×30 logo on white, 100×50 JPEG; 10% padding leaves 176×105.6: it scales to 176×88, from (22, 22).
        var jpeg = LocalHttp.Image(100, 50, SKColors.White, new SKRect(20, 10, 80, 40), SKColors.Blue, SKEncodedImageFormat.Jpeg);
        using var trimmed = Normalized(jpeg, s => s.PiconPaddingPercent = 10);
        using var whole = Normalized(jpeg, s => s.PiconTrimMargins = false);

        Assert.Equal((220, 132), (trimmed.Width, trimmed.Height));
        // JPEG colours are lossy, so blue is checked with thresholds instead of exact equality.
        Assert.True(trimmed.GetPixel(110, 66).Blue > 200 && trimmed.GetPixel(110, 66).Red < 50);
        Assert.Equal(0, trimmed.GetPixel(110, 15).Alpha);
        Assert.Equal(0, trimmed.GetPixel(15, 66).Alpha);
        // Without trimming, the white JPEG background stays opaque even near the left edge.
        Assert.Equal((255, 255), (whole.GetPixel(5, 66).Red, whole.GetPixel(5, 66).Alpha));
        Assert.Equal(0, whole.GetPixel(110, 5).Alpha);
    }
}
