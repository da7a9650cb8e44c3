/*
 * Exercises PiconsController against a temporary picon folder and a channel catalog written to
 * disk for each test. The constructor fills the folder once per test instance. Each Controller
 * call rebuilds the plugin configuration through TestPlugin.Create, rewrites the catalog file for
 * tuner p11, and returns a controller whose request body holds the given bytes. Plugin is
 * reassigned on every Controller call, so Override reads the configuration of the latest
 * controller. That is why the tests look up overrides right after the call they check.
 */
using System.Text.Json;
using Headend.Api;
using Headend.Channels;
using Headend.Tests.Support;
using MediaBrowser.Model.LiveTv;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SkiaSharp;

namespace Headend.Tests.Picons;

// Through the controller.
public class PiconsTests
{
    /// <summary>
    /// Channel ids in underscore form. Controller turns each into a service reference by swapping
    /// underscores for colons and adding a trailing colon. ProTv also names one picon file, the one
    /// matched by reference.
    /// </summary>
    private const string ProTv = "1_0_19_1F42_3EF_1_C00000_0_0_0", Antena3 = "1_0_1_1F43_3EF_1_C00000_0_0_0", KanalX = "1_0_1_1F44_3EF_1_C00000_0_0_0";

    /// <summary>
    /// A 100×50 transparent PNG with a red rectangle inside. The preview tests expect it normalized
    /// to 220×132 and its source size reported as 100×50.
    /// </summary>
    private static readonly byte[] Png = LocalHttp.Image(100, 50, SKColors.Transparent, new SKRect(30, 10, 70, 40), SKColors.Red);

    // protv and antena1 by name, protv HD's own by its reference, a longer protv name, kanald of the user's own; one outside.
    private readonly string _picons = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("picons-").FullName, "picons")).FullName;

    /// <summary>
    /// Writes the same PNG under each name. custom/kanald needs its subfolder first, and ../outside
    /// lands in the temporary parent, so that file exists but lies outside the picon folder.
    /// </summary>
    public PiconsTests()
    {
        foreach (var name in new[] { "protv", "antena1", "protvinternational", "custom/kanald", ProTv, "../outside" })
        {
            // The directory of the combined path is where the file goes: the picon folder, its
            // custom subfolder, or the parent for ../outside.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_picons, name))!);
            File.WriteAllBytes(Path.Combine(_picons, name + ".png"), Png);
        }
    }

    /// <summary>
    /// Set by Controller and null until its first call.
    /// </summary>
    private Plugin Plugin { get; set; } = null!;

    /// <summary>
    /// If several overrides share an id, the last one wins. The result is null when the channel has
    /// none.
    /// </summary>
    private ChannelOverride? Override(string id) => Plugin.Configuration.ChannelOverrides.LastOrDefault(o => o.Id == id);

    // A tuner with Pro TV HD, Antena 3 and a hidden Kanal X, as the channel catalog keeps them; the settings anew each time.
    private PiconsController Controller(Action<PluginConfiguration>? configure = null, byte[]? body = null)
    {
        // The tuner list holds only p11, matching the catalog file name written below.
        TestPlugin.LiveTv.TunerHosts = [new TunerHostInfo { Id = "p11", Type = "headend" }];
        Plugin = TestPlugin.Create(c =>
        {
            c.PiconsPath = _picons;
            c.IptvEnabled = false;
            // Each call starts with Kanal X hidden. configure runs afterwards and can replace the
            // whole override list, as the clearing test does.
            c.ChannelOverrides = [new ChannelOverride { Id = KanalX, Hidden = true }];
            configure?.Invoke(c);
        });
        // Positions are 1, 2, 3 in array order. For example, ProTv gets the reference
        // 1:0:19:1F42:3EF:1:C00000:0:0:0:.
        var channels = new[] { (ProTv, "Pro TV HD"), (Antena3, "Antena 3"), (KanalX, "Kanal X") }
            .Select((c, i) => new BoxChannel { Id = c.Item1, BoxName = c.Item2, Position = i + 1, ServiceReference = c.Item1.Replace('_', ':') + ":" });
        Directory.CreateDirectory(Plugin.ChannelCatalogDirectory);
        File.WriteAllText(Path.Combine(Plugin.ChannelCatalogDirectory, "p11.json"), JsonSerializer.Serialize(channels));
        // Only the request body is set on the HTTP context. The upload and preview calls read
        // their bytes from it, and an empty stream is used when no body is given.
        return new PiconsController(null!) { ControllerContext = new() { HttpContext = new DefaultHttpContext { Request = { Body = new MemoryStream(body ?? []) } } } };
    }

    [Fact]
    public void Search_FiltersByName_MarksCustom_AndPages()
    {
        // "Pro TV" matches protv and protvinternational. It does not match the reference-named
        // file, antena1 or kanald.
        var found = Controller().GetPicons(new SearchPicons { Search = "Pro TV" });
        var page = Controller().GetPicons(new SearchPicons { StartIndex = 0, Limit = 2 });

        Assert.Equal(["protv.png", "protvinternational.png"], found.Items.Select(p => p.Path));
        // Five files lie inside the folder, and ../outside is not counted. The two-item page
        // starts with custom/kanald flagged Custom, then the reference-named file.
        Assert.Equal(5, page.TotalRecordCount);
        Assert.Equal([("custom/kanald.png", true), (ProTv + ".png", false)], page.Items.Select(p => (p.Path, p.Custom)));
    }

    [Fact]
    public void Image_ServesAPicon_RefusesANameOutsideTheFolder()
    {
        var controller = Controller();

        // An in-folder name yields the full physical path. A relative escape and an absolute path
        // resolving outside both give BadRequest, while an in-folder name with no file gives
        // NotFound.
        Assert.Equal(Path.Combine(_picons, "custom", "kanald.png"), Assert.IsType<PhysicalFileResult>(controller.GetPiconImage(new GetPiconImage { Name = "custom/kanald.png" })).FileName);
        Assert.IsType<BadRequestObjectResult>(controller.GetPiconImage(new GetPiconImage { Name = "../outside.png" }));
        Assert.IsType<BadRequestObjectResult>(controller.GetPiconImage(new GetPiconImage { Name = Path.Combine(_picons, "..", "outside.png") }));
        Assert.IsType<NotFoundResult>(controller.GetPiconImage(new GetPiconImage { Name = "nope.png" }));
    }

    [Fact]
    public void Suggest_RanksByScore_TheOwnPiconFirst_UnrelatedLeftOut()
    {
        var ranked = Controller().GetSuggestions(new SuggestPicons { ChannelId = ProTv });

        // The picon the resolver takes by reference and the same name score 1; a longer name less; antena1 and kanald nothing.
        Assert.Equal([ProTv + ".png", "protv.png", "protvinternational.png"], ranked.Select(p => p.Path));
        Assert.Equal(new double[] { 1, 1 }, ranked.Take(2).Select(p => p.Score!.Value));
        Assert.InRange(ranked[2].Score!.Value, 0.3, 0.5);
        // Limit caps the ranked list, so with 1 only the top entry comes back.
        Assert.Single(Controller().GetSuggestions(new SuggestPicons { ChannelId = ProTv, Limit = 1 }));
    }

    [Fact]
    public void Missing_ListsVisibleChannelsWithoutPicon_WithTheirBestMatches()
    {
        // Only Antena 3 is reported. Pro TV HD has its reference picon, and Kanal X is hidden by
        // the default override. Suggestions = 1 keeps one match.
        var missing = Assert.Single(Controller().GetMissing(new GetMissingPicons { Suggestions = 1 }));

        Assert.Equal((Antena3, "Antena 3"), (missing.ChannelId, missing.Name));
        Assert.Equal("antena1.png", Assert.Single(missing.Suggestions).Path);
    }

    [Fact]
    public async Task PreviewUpload_NormalizesIntoThePreviews_RefusesNonImagesAndOversizedBodies()
    {
        // Three separate controllers: the PNG, a text body, and a body of the PNG plus 1 MB of
        // zeros under a 1 MB cap, so the cap is exceeded.
        var preview = await Controller(body: Png).PostPreviewUpload();
        var text = await Controller(body: "not an image"u8.ToArray()).PostPreviewUpload();
        var large = await Controller(c => c.PiconMaxSizeMb = 1, [.. Png, .. new byte[1024 * 1024]]).PostPreviewUpload();

        Assert.True(preview.Success, preview.Error);
        Assert.StartsWith("data:image/png;base64,", preview.Image);
        // The 100×50 source is fitted into 220×132, and the preview file named by the token has
        // that same size.
        Assert.Equal((100, 50, 220, 132), (preview.SourceWidth, preview.SourceHeight, preview.Width, preview.Height));
        using (var picon = SKBitmap.Decode(Path.Combine(Plugin.PiconPreviewDirectory, preview.Token + ".png")))
        {
            Assert.Equal((220, 132), (picon.Width, picon.Height));
        }

        Assert.False(text.Success);
        // The read error text is exact, while the size error only has to mention the cap.
        Assert.Equal("The image cannot be read.", text.Error);
        Assert.False(large.Success);
        Assert.Contains("1 MB", large.Error);
    }

    [Fact]
    public async Task PreviewAndChooseFromUrl_GoThroughTheGuard_WhichLetsTheLocalNetworkOnlyWhenAllowed()
    {
        using var server = new LocalHttp();
        server.Routes["/logo.png"] = (200, "image/png", Png);
        var url = server.Url + "logo.png";

        // Default settings refuse the loopback address. IptvAllowLanSources lets both the preview
        // and the choice through.
        var refused = await Controller().PostPreviewFromUrl(new PreviewPiconFromUrl { Url = url });
        var preview = await Controller(c => c.IptvAllowLanSources = true).PostPreviewFromUrl(new PreviewPiconFromUrl { Url = url });
        var chosen = await Controller(c => c.IptvAllowLanSources = true).PostSetChannelPicon(new SetChannelPicon { ChannelId = Antena3, Url = url });

        Assert.False(refused.Success);
        Assert.Contains("127.0.0.1 is on the local network", refused.Error);
        Assert.True(preview.Success, preview.Error);
        Assert.Equal((100, 50), (preview.SourceWidth, preview.SourceHeight));
        Assert.True(chosen.Success, chosen.Error);
        // A URL choice is downloaded into custom/ under the channel id and served through the
        // Image route.
        Assert.Equal("/Headend/Picons/Image/custom/" + Antena3 + ".png", chosen.Picon);
        Assert.True(File.Exists(Path.Combine(_picons, "custom", Antena3 + ".png")));
    }

    [Fact]
    public async Task SetChannelPicon_ByName_ByPreviewToken_OrEmptyToClear()
    {
        // A bare name gets .png added, both in the route and in the stored override.
        var byName = await Controller().PostSetChannelPicon(new SetChannelPicon { ChannelId = Antena3, Name = "antena1" });
        Assert.Equal((true, "/Headend/Picons/Image/antena1.png", "antena1.png"), (byName.Success, byName.Picon, Override(Antena3)?.Picon));

        // Choosing a preview token moves the previewed image into custom/ under the channel id,
        // and the preview file is then gone.
        var token = (await Controller(body: Png).PostPreviewUpload()).Token;
        var byToken = await Controller().PostSetChannelPicon(new SetChannelPicon { ChannelId = ProTv, PreviewToken = token });
        Assert.Equal("/Headend/Picons/Image/custom/" + ProTv + ".png", byToken.Picon);
        Assert.Equal("custom/" + ProTv + ".png", Override(ProTv)?.Picon);
        Assert.False(File.Exists(Path.Combine(Plugin.PiconPreviewDirectory, token + ".png")));

        // Cleared: Antena 3 has no picon of its own.
        var cleared = await Controller(c => c.ChannelOverrides = [new ChannelOverride { Id = Antena3, Picon = "antena1.png" }])
            .PostSetChannelPicon(new SetChannelPicon { ChannelId = Antena3 });
        Assert.Equal((true, null, null), (cleared.Success, cleared.Picon, Override(Antena3)?.Picon));

        // Each Controller call resets the overrides to Kanal X only, so a null override for Antena
        // 3 shows that neither failed call saved anything.
        var unknown = await Controller().PostSetChannelPicon(new SetChannelPicon { ChannelId = Antena3, Name = "../outside.png" });
        var expired = await Controller().PostSetChannelPicon(new SetChannelPicon { ChannelId = Antena3, PreviewToken = token });
        Assert.False(unknown.Success || expired.Success);
        Assert.Null(Override(Antena3));
    }

    [Fact]
    public async Task UploadChannelPicon_NormalizesTheBodyIntoCustom_AndSavesTheOverride()
    {
        // The body is normalized to 220×132, written as custom/<channel>.png, and counted as 1.
        var result = await Controller(body: Png).PostUploadChannelPicon(Antena3);

        Assert.Equal((true, 1, "/Headend/Picons/Image/custom/" + Antena3 + ".png"), (result.Success, result.Count, result.Picon));
        Assert.Equal("custom/" + Antena3 + ".png", Override(Antena3)?.Picon);
        using var picon = SKBitmap.Decode(Path.Combine(_picons, "custom", Antena3 + ".png"));
        Assert.Equal((220, 132), (picon.Width, picon.Height));
    }

    [Fact]
    public async Task SetChannelPicons_AppliesEachChoice_AndReportsTheUnknownChannel()
    {
        // Three items, one with an unknown channel id. The other two are applied, Count is 2,
        // Success is false, and the error names the unknown id.
        var result = await Controller().PostSetChannelPicons(new SetChannelPicons
        {
            Items = [new() { ChannelId = Antena3, Name = "antena1.png" }, new() { ChannelId = "none", Name = "protv" }, new() { ChannelId = ProTv, Name = "custom/kanald.png" }],
        });

        Assert.Equal((false, 2), (result.Success, result.Count));
        Assert.Contains("none", result.Error);
        Assert.Equal(("antena1.png", "custom/kanald.png"), (Override(Antena3)?.Picon, Override(ProTv)?.Picon));
    }
}
