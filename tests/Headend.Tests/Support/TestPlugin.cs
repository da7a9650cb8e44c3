/*
 * Builds the plugin much as Jellyfin would, over fakes for its application paths, XML serializer,
 * server configuration manager and host, all rooted in one temporary folder. Create constructs a
 * new plugin only while Plugin.Instance is null and otherwise reuses it. Each call then swaps in a
 * fresh configuration. The fake serializer reads and writes real XML files, so saved configuration
 * lands under the temporary folder. The "livetv" named configuration is always the one LiveTv
 * object, which tests may change directly.
 */
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.LiveTv;
using MediaBrowser.Model.Serialization;

namespace Headend.Tests.Support;

/// <summary>The real <see cref="Plugin"/>, created the way Jellyfin creates it, over a temporary folder.</summary>
public static class TestPlugin
{
    public static LiveTvOptions LiveTv { get; } = new();

    public static string Folder { get; } = Directory.CreateTempSubdirectory("headend-tests-").FullName;

    public static Plugin Create(Action<PluginConfiguration>? configure = null)
    {
        var plugin = Plugin.Instance ?? New();
        Directory.CreateDirectory(plugin.DataFolderPath); // Jellyfin's plugin folder, where the DLL lies
        // Each call starts from a default PluginConfiguration, so a setting from an earlier call
        // persists only if it is given again.
        var configuration = new PluginConfiguration();
        configure?.Invoke(configuration);
        plugin.UpdateConfiguration(configuration);
        return plugin;
    }

    private static Plugin New()
    {
        // This local helper creates the subfolder if it is missing and returns its full path. It
        // runs on every getter call.
        string Dir(string name) => Directory.CreateDirectory(Path.Combine(Folder, name)).FullName;
        // Property getters are matched by their accessor names, "get_" plus the property name.
        // Each entry returns a folder under Folder.
        var paths = Fake<IApplicationPaths>.Of(
            ("get_PluginConfigurationsPath", _ => Dir("plugins/configurations")),
            ("get_PluginsPath", _ => Dir("plugins")),
            ("get_DataPath", _ => Dir("data")),
            ("get_ProgramDataPath", _ => Folder),
            ("get_CachePath", _ => Dir("cache")),
            ("get_LogDirectoryPath", _ => Dir("log")),
            ("get_TempDirectory", _ => Dir("temp")),
            ("get_ConfigurationDirectoryPath", _ => Dir("config")));
        // For DeserializeFromFile, a[0] is the target type and a[1] the file path. For
        // SerializeToFile, a[0] is the object and a[1] the path.
        var xml = Fake<IXmlSerializer>.Of(
            ("DeserializeFromFile", a => Read((Type)a[0]!, (string)a[1]!)),
            ("SerializeToFile", a => Write(a[0]!, (string)a[1]!)));
        var server = new ServerConfiguration { UICulture = "en-US" };
        var config = Fake<IServerConfigurationManager>.Of(
            ("get_Configuration", _ => server),
            ("get_CommonConfiguration", _ => server),
            ("GetConfiguration", a => (string)a[0]! == "livetv" ? LiveTv : throw new NotSupportedException((string)a[0]!)),
            ("SaveConfiguration", _ => null));
        var host = Fake<IServerApplicationHost>.Of(
            ("get_SystemId", _ => "0123456789abcdef0123456789abcdef"),
            ("get_ApplicationVersion", _ => new Version(10, 11, 11)),
            ("get_ApplicationVersionString", _ => "10.11.11"),
            ("get_FriendlyName", _ => "test"));
        return new Plugin(paths, xml, config, host);
    }

    private static object Read(Type type, string path)
    {
        using var file = File.OpenRead(path);
        // Uses the System.Xml serializer for the requested type. It throws if the file does not
        // exist.
        return new System.Xml.Serialization.XmlSerializer(type).Deserialize(file)!;
    }

    private static object? Write(object value, string path)
    {
        using var file = File.Create(path);
        new System.Xml.Serialization.XmlSerializer(value.GetType()).Serialize(file, value);
        // Returns null because SerializeToFile has no result, but the fake's handler must still
        // return something.
        return null;
    }
}
