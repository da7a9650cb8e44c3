// Stands in for Jellyfin's application paths (IServerApplicationPaths), XML serializer (IXmlSerializer), server
// configuration (IServerConfigurationManager: ServerConfiguration and the "livetv" named configuration, kept as XML
// files in the data folder as Jellyfin keeps them, with NamedConfigurationUpdated) and server host (IServerApplicationHost: SystemId, local API URL).
using System.Net;
using System.Xml.Serialization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.LiveTv;

namespace Headend.Stubs;

public sealed class ServerPaths
{
    public ServerPaths(string root)
    {
        ProgramDataPath = root;
        foreach (var folder in new[] { DataPath, ConfigurationDirectoryPath, PluginConfigurationsPath, CachePath, LogDirectoryPath, TempDirectory })
        {
            Directory.CreateDirectory(folder);
        }
    }

    public string ProgramDataPath { get; }

    public string DataPath => Path.Combine(ProgramDataPath, "data");

    public string ConfigurationDirectoryPath => Path.Combine(ProgramDataPath, "config");

    public string PluginsPath => Path.Combine(ProgramDataPath, "plugins");

    public string PluginConfigurationsPath => Path.Combine(PluginsPath, "configurations");

    public string CachePath => Path.Combine(ProgramDataPath, "cache");

    public string LogDirectoryPath => Path.Combine(ProgramDataPath, "log");

    public string TempDirectory => Path.Combine(ProgramDataPath, "temp");
}

public sealed class XmlFiles
{
    public object? DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return new XmlSerializer(type).Deserialize(stream);
    }

    public void SerializeToFile(object obj, string file)
    {
        using var stream = File.Create(file);
        new XmlSerializer(obj.GetType()).Serialize(stream, obj);
    }
}

public sealed class ServerConfig
{
    private readonly ServerPaths _paths;
    private readonly XmlFiles _xml;
    private LiveTvOptions? _liveTv;

    public ServerConfig(ServerPaths paths, XmlFiles xml)
    {
        _paths = paths;
        _xml = xml;
        Configuration = File.Exists(FileOf("system")) ? (ServerConfiguration)xml.DeserializeFromFile(typeof(ServerConfiguration), FileOf("system"))! : new ServerConfiguration();
        SaveConfiguration();
    }

    public event EventHandler<ConfigurationUpdateEventArgs>? NamedConfigurationUpdated;

    public ServerConfiguration Configuration { get; }

    public BaseApplicationConfiguration CommonConfiguration => Configuration;

    public LiveTvOptions LiveTv => (LiveTvOptions)GetConfiguration("livetv");

    public void SaveConfiguration() => _xml.SerializeToFile(Configuration, FileOf("system"));

    /// <summary>
    /// Only "livetv" is served in this stub; any other key throws NotSupportedException, while
    /// Jellyfin returns each registered named configuration.
    /// </summary>
    public object GetConfiguration(string key)
    {
        lock (_xml)
        {
            return key == "livetv"
                ? _liveTv ??= File.Exists(FileOf(key)) ? (LiveTvOptions)_xml.DeserializeFromFile(typeof(LiveTvOptions), FileOf(key))! : new LiveTvOptions()
                : throw new NotSupportedException("IServerConfigurationManager.GetConfiguration(" + key + ")");
        }
    }

    /// <summary>
    /// Saving a key other than "livetv" throws here, unlike Jellyfin, which saves any registered
    /// named configuration.
    /// </summary>
    public void SaveConfiguration(string key, object configuration)
    {
        lock (_xml)
        {
            _liveTv = key == "livetv" ? (LiveTvOptions)configuration : throw new NotSupportedException("IServerConfigurationManager.SaveConfiguration(" + key + ")");
            _xml.SerializeToFile(configuration, FileOf(key));
        }

        NamedConfigurationUpdated?.Invoke(this, new ConfigurationUpdateEventArgs(key, configuration));
    }

    private string FileOf(string key) => Path.Combine(_paths.ConfigurationDirectoryPath, key + ".xml");
}

public sealed class ServerHost(ServerPaths paths, string url)
{
    public string SystemId { get; } = SystemIdIn(paths);

    /// <summary>
    /// Both arguments are ignored and the fixed start URL is returned, unlike Jellyfin, which
    /// builds the address from the given IP and the HTTPS setting.
    /// </summary>
    public string GetApiUrlForLocalAccess(IPAddress? ipAddress, bool allowHttps) => url.TrimEnd('/');

    // Jellyfin keeps its server id in data/device.txt.
    private static string SystemIdIn(ServerPaths paths)
    {
        var file = Path.Combine(paths.DataPath, "device.txt");
        if (!File.Exists(file))
        {
            File.WriteAllText(file, Guid.NewGuid().ToString("N"));
        }

        return File.ReadAllText(file).Trim();
    }
}
