/*
 * Shared fixture for the receiver tests. A receiver serving sample.json is started lazily once per
 * process, and helpers point the plugin's configuration at its web and stream ports. Tuner
 * registers tuner t5 in the shared live TV options and recreates the plugin with IPTV and the
 * external guide sources off, so the receiver is the only source. Host and Controller are built
 * over the same fake server configuration, which answers only GetConfiguration, with
 * TestPlugin.LiveTv.
 */
using Headend.Api;
using Headend.Enigma2;
using Headend.LiveTv;
using Headend.Stubs.Receiver;
using Headend.Tests.Support;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.LiveTv;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Headend.Tests.Receiver;

// The receiver stand-in with its sample data, one for all tests, and a tuner "t5" on it.
internal static class Box
{
    /// <summary>
    /// Password matches the one the receiver is started with. AlfaHd is the colon form of Ids[1].
    /// </summary>
    public const string Password = "pw5", AlfaHd = "1:0:19:1F42:3EF:1:FFFF0000:0:0:0:";

    // Alfa TV, Alfa TV HD, Beta Știri, Delta Sport HD, Kids Zone
    public static readonly string[] Ids = [.. new[] { "1_1F41_3EF", "19_1F42_3EF", "16_1F43_3EF", "19_2001_3F0", "1_2002_3F0" }.Select(s => "1_0_" + s + "_1_FFFF0000_0_0_0")];

    /// <summary>
    /// The receiver starts on the first read of WebPort or Tuner, and every later test shares it.
    /// </summary>
    private static readonly Lazy<(Uri Web, int Stream, IAsyncDisposable)> Started = new(() => ReceiverStandIn.Start(AppContext.BaseDirectory + "sample.json", "root", Password));

    private static readonly IServerConfigurationManager Config = Fake<IServerConfigurationManager>.Of(("GetConfiguration", _ => TestPlugin.LiveTv));

    public static int WebPort => Started.Value.Web.Port;

    public static TunerHostInfo Tuner(Action<PluginConfiguration>? configure = null, string password = Password)
    {
        // Url holds only the host, and the ports come from BoxOptions below.
        var tuner = new TunerHostInfo { Id = "t5", Type = "headend", Url = "http://127.0.0.1" };
        TestPlugin.LiveTv.TunerHosts = [tuner];
        TestPlugin.Create(c =>
        {
            c.IptvEnabled = c.ChannelGenresFromIptvOrg = c.EpgProgrameTvEnabled = c.EpgCinemagiaEnabled = c.EpgEpgshare01Enabled = c.EpgOpenEpgEnabled = false;
            // Passing a password other than Password lets a test make validation against the
            // receiver fail.
            c.Boxes = [new BoxOptions { TunerId = "t5", WebPort = WebPort, StreamPort = Started.Value.Stream, Username = "root", Password = password }];
            configure?.Invoke(c);
        });
        return tuner;
    }

    // The services these jobs do not reach are left out.
    public static HeadendTunerHost Host() => new(Config, null!, null!, null!, NullLogger<HeadendTunerHost>.Instance);

    /// <summary>
    /// RequestServices is an empty service provider.
    /// </summary>
    public static SetupController Controller(ITunerHostManager? tuners = null)
        => new(null!, tuners!, Config, null!, null!)
        {
            ControllerContext = new() { HttpContext = new DefaultHttpContext { RequestServices = new ServiceCollection().BuildServiceProvider() } },
        };
}
