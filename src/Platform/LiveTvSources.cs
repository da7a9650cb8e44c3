using System;
using System.Collections.Generic;
using System.Linq;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.LiveTv;

namespace Headend.Platform;

/// <summary>
/// Tunerele Jellyfin de un anumit tip ("headend", "headend-iptv"), citite din configuratia numita "livetv".
/// </summary>
public static class LiveTvSources
{
    /// <summary>Configuratia serverului; o seteaza constructorul pluginului.</summary>
    public static IServerConfigurationManager? Config { get; set; }

    public static IReadOnlyList<TunerHostInfo> GetTunerHostInfos(ILiveTvManager liveTvManager, string type)
    {
        if (Config?.GetConfiguration("livetv") is not LiveTvOptions options)
        {
            return Array.Empty<TunerHostInfo>();
        }

        return (options.TunerHosts ?? Array.Empty<TunerHostInfo>())
            .Where(h => string.Equals(h.Type, type, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }
}
