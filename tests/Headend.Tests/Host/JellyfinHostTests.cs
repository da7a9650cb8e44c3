using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using Headend.Tests.Licensing;
using Headend.Tests.Support;

namespace Headend.Tests.Host;

// The plugin asks the licence server at start: the licence stand-in, as the start command runs it.
public class JellyfinHostTests : IClassFixture<LicenseStandIn>
{
    [Fact]
    public async Task PluginEndpointAnswersTheAdministratorThroughTheHost()
    {
        // The host creates its own Plugin and starts the plugin's services, which keep process-wide state: it runs in a
        // load context of its own, beside the tests' plugin.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port; the listener is stopped so the host can bind that
        // port itself.
        listener.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new HostContext().LoadFromAssemblyName(new AssemblyName("JellyfinHost")).GetType("Headend.Stubs.JellyfinHost")!.GetMethod("StartAsync")!;

        // Reached by reflection and dynamic because the host's types come from the other load
        // context; a cast to the tests' own types would not match.
        await using var host = (IAsyncDisposable)await (dynamic)start.Invoke(null, [Path.Combine(TestPlugin.Folder, "jellyfin-host"), url])!;
        using var http = new HttpClient { BaseAddress = new Uri(url) };
        // The endpoint needs an administrator, so the token is the one the host made.
        http.DefaultRequestHeaders.Add("X-Emby-Token", (string)((dynamic)host).AdminToken);
        var info = await http.GetFromJsonAsync<JsonElement>("/Headend/PathInfo?Path=" + Uri.EscapeDataString(TestPlugin.Folder));

        Assert.True(info.GetProperty("IsDirectory").GetBoolean());
    }

    private sealed class HostContext() : AssemblyLoadContext("jellyfin-host")
    {
        /// <summary>
        /// Only Headend and JellyfinHost are loaded anew; null sends every other assembly to the
        /// default context, so the framework and Jellyfin types are shared with the tests.
        /// </summary>
        protected override Assembly? Load(AssemblyName name)
            => name.Name is "Headend" or "JellyfinHost" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }
}
