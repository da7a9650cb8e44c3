/*
 * Covers the receiver path from tuner setup to Live TV. It adds and edits a tuner through the
 * setup controller with the password kept out of the returned options. It also refreshes the
 * channel catalog from chosen bouquets, builds channels with overrides, numbers and picons, and
 * checks the order the picon resolver tries files in. Each test starts by calling Box.Tuner to
 * reset the plugin configuration. Save takes the part of the server's tuner save: it validates,
 * assigns an id and stores the tuner in the shared options.
 */
using System.Text.Json;
using Headend.Api;
using Headend.Channels;
using Headend.Enigma2;
using Headend.Tests.Support;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.LiveTv;
using MediaBrowser.Model.Tasks;
using Microsoft.Extensions.Logging.Abstractions;

namespace Headend.Tests.Receiver;

public sealed class ReceiverChannelsTests
{
    [Fact]
    public async Task Receiver_is_added_and_edited_keeping_the_password_secret()
    {
        Box.Tuner();
        // The tuner list starts empty here, and Save fills it with the one tuner.
        TestPlugin.LiveTv.TunerHosts = [];
        var host = Box.Host();
        // The fake manager's SaveTunerHost routes to Save, so each PostTuner runs the host's
        // validation against the receiver.
        var controller = Box.Controller(Fake<ITunerHostManager>.Of(("SaveTunerHost", a => Save(host, (TunerHostInfo)a[0]!))));
        var options = JsonSerializer.Serialize(new BoxOptions { WebPort = Box.WebPort, Username = "root", Password = Box.Password });

        var added = await controller.PostTuner(new HeadendTunerEdit { Url = "127.0.0.1", ProviderOptions = options });
        // Posting the shown options back, which lack the password, keeps the stored secret.
        var shown = controller.GetTuner(added.Id);
        // Password left empty: the saved one is kept.
        var edited = await controller.PostTuner(new HeadendTunerEdit { Id = added.Id, FriendlyName = "Hol", Url = "127.0.0.1", ProviderOptions = shown.ProviderOptions });

        // The password is kept in the plugin's secrets under the tuner id, and none of the three
        // returned options contains it.
        Assert.Equal((Box.Password, "Hol"), (Plugin.Secret(BoxSecrets.Key(added.Id!)), TestPlugin.LiveTv.TunerHosts.Single().FriendlyName));
        Assert.All([added, shown, edited], t => Assert.DoesNotContain(Box.Password, t.ProviderOptions));
        // Box.Tuner with a wrong password reconfigures the plugin, so validation throws
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => host.Validate(Box.Tuner(password: "wrong")));
    }

    [Fact]
    public async Task Catalog_reads_chosen_bouquets_and_keeps_them_on_disk()
    {
        // The radio bouquet is built with type 2 and the TV one with type 1.
        static string Bouquet(int type, string name) => $"1:7:{type}:0:0:0:0:0:0:0:FROM BOUQUET \"userbouquet.favourites.{name}\" ORDER BY bouquet";
        var tuner = Box.Tuner(c => c.Boxes[0].Bouquets = [Bouquet(2, "radio"), Bouquet(1, "tv")]);

        var channels = await ChannelCatalog.RefreshAsync(tuner, default);

        // Positions run across both bouquets in the configured order, radio first. R marks radio,
        // H marks HD, and anything else is blank.
        Assert.Equal(["1Radio Unu R", "2Alfa TV ", "3Alfa TV HD H", "4Beta Știri ", "5Delta Sport HD H", "6Kids Zone "],
            channels.Select(c => $"{c.Position}{c.BoxName} {(c.IsRadio ? "R" : c.IsHd ? "H" : "")}"));
        var folder = Plugin.Instance!.ChannelCatalogDirectory;
        // Reading the copy under a new name shows that Get loads the catalog from disk.
        File.Copy(Path.Combine(folder, "t5.json"), Path.Combine(folder, "restarted.json"), overwrite: true);
        Assert.Equal(channels.Select(c => c.Id), ChannelCatalog.Get("restarted").Select(c => c.Id));
    }

    // RefreshGuide, the channels page, then the image sync that follows RefreshGuide.
    [Fact]
    public async Task Channels_reach_live_tv_with_names_numbers_picons_and_tags()
    {
        var tuner = Box.Tuner(c =>
        {
            c.ShowChannelNumbers = true;
            c.ChannelOverrides = [new ChannelOverride { Id = Box.Ids[2], Hidden = true }, new ChannelOverride { Id = Box.Ids[4], Name = "Zona Copii" }];
        });
        var picon = Directory.CreateDirectory(Plugin.Instance!.PiconsDirectory).FullName + "/" + Box.Ids[1] + ".png";
        File.WriteAllText(picon, "png");
        // ExternalId is headend_<tuner>_<channel id>. The library fake returns this item and
        // accepts updates.
        var item = new LiveTvChannel { ExternalId = "headend_t5_" + Box.Ids[1] };
        var library = Fake<ILibraryManager>.Of(("GetItemList", _ => new List<BaseItem> { item }), ("UpdateItemAsync", _ => Task.CompletedTask));

        var channels = await Box.Host().GetChannels(tuner, false, default);
        var rows = ((List<TunerChannels>)await Box.Controller().GetChannels(new GetChannels { Reload = true })).Single().Channels;
        await new ChannelImageSync(library, Fake<ILiveTvManager>.Of(), Fake<ITaskManager>.Of(), NullLoggerFactory.Instance).SyncAfterGateAsync();

        var alfa = channels[0];
        // Alfa TV is not listed; its row names Alfa TV HD as its HD twin. Beta Știri is hidden,
        // and Kids Zone takes its override name. The numbers count only the shown channels, 1 to
        // 3.
        Assert.Equal(["1 Alfa TV HD", "2 Delta Sport HD", "3 Zona Copii"], channels.Select(c => $"{c.Number} {c.Name}"));
        // The first channel's Id is the item's ExternalId, its Path is the service reference, and
        // its ImagePath is the picon written above.
        Assert.Equal((item.ExternalId, Box.AlfaHd, picon, true, 2), (alfa.Id, alfa.Path, alfa.ImagePath, alfa.IsHD, alfa.Tags.Length));
        Assert.Equal(("Alfa TV HD", Box.Ids[1] + ".png"), (rows.Single(r => r.Id == Box.Ids[0]).HdTwin, rows.Single(r => r.HasLogo).Picon));
        // After the sync, the item's primary image is the picon, and its sort name is its number 1
        // padded to four digits.
        Assert.Equal((picon, "0001"), (item.GetImageInfo(ImageType.Primary, 0)?.Path, item.ForcedSortName));
    }

    [Fact]
    public void Picons_are_manual_custom_by_reference_then_by_name()
    {
        var folder = Directory.CreateTempSubdirectory("picons-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "custom"));
        // Five candidates from most to least preferred: a manual name, custom by reference, custom
        // by name, the reference with _19_ changed to _1_, and by name.
        var files = new[] { "mine", "custom/" + Box.Ids[1], "custom/alfatv", Box.Ids[1].Replace("_19_", "_1_"), "alfatv" }.Select(f => Path.Combine(folder, f + ".png")).ToList();
        files.ForEach(f => File.WriteAllText(f, "png"));
        ServiceReference.TryParse(Box.AlfaHd, out var reference);

        // Three of the five files lie outside custom/, and Count is 3.
        Assert.Equal(3, PiconResolver.Load(folder).Count);
        // Each pass expects the most preferred file still present, then deletes it, so the loop
        // walks the whole order.
        foreach (var file in files)
        {
            Assert.Equal(file, PiconResolver.Load(folder).Find(reference!, "Alfa TV HD", "mine"));
            File.Delete(file);
        }

        // With every file deleted, the manual name ../mine finds nothing either.
        Assert.Null(PiconResolver.Load(folder).Find(reference!, "Alfa TV HD", "../mine"));
        // Pro TV+ & Știri becomes protvplusandstiri: lowercase, + as plus, & as and, Ș and ț
        // folded to s and t, and spaces dropped.
        Assert.Equal("protvplusandstiri", PiconResolver.Snp("Pro TV+ & Știri"));
    }

    // Jellyfin's SaveTunerHost
    private static async Task<TunerHostInfo> Save(Headend.LiveTv.HeadendTunerHost host, TunerHostInfo info)
    {
        await host.Validate(info);
        // An id is assigned only when absent, so an edit keeps the existing one.
        info.Id ??= Guid.NewGuid().ToString("N");
        TestPlugin.LiveTv.TunerHosts = [info];
        return info;
    }
}
