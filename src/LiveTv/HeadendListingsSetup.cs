/*
 * Keeps Jellyfin's livetv options holding a listings provider of the headend type with every
 * Headend tuner enabled. Ensure runs once at start and again whenever the livetv named
 * configuration is updated. It reads the options, adds the provider or the missing tuner ids, and
 * saves only if it changed something.
 */
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.LiveTv;
using Microsoft.Extensions.Logging;

namespace Headend.LiveTv;

/// <summary>
/// Asigura in configuratia livetv un furnizor de ghid de tip headend, pornit pentru tunerele Headend, ca
/// reimprospatarea ghidului din Jellyfin sa ceara programele de la <see cref="HeadendListingsProvider"/>.
/// Se verifica la pornire si dupa fiecare schimbare a configuratiei livetv (un tuner adaugat).
/// </summary>
public sealed class HeadendListingsSetup : Microsoft.Extensions.Hosting.IHostedService
{
    private const string LiveTvKey = "livetv";

    private readonly IServerConfigurationManager _config;
    private readonly ILogger _logger;

    public HeadendListingsSetup(IServerConfigurationManager config, ILoggerFactory logManager)
    {
        _config = config;
        _logger = logManager.CreateLogger("Headend");
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _config.NamedConfigurationUpdated += OnConfigurationUpdated;
        Ensure();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _config.NamedConfigurationUpdated -= OnConfigurationUpdated;
        return Task.CompletedTask;
    }

    private void OnConfigurationUpdated(object? sender, ConfigurationUpdateEventArgs e)
    {
        if (string.Equals(e.Key, LiveTvKey, StringComparison.OrdinalIgnoreCase))
        {
            Ensure();
        }
    }

    /// <summary>Adauga furnizorul sau tunerele care ii lipsesc; salveaza numai cand s-a schimbat ceva.</summary>
    private void Ensure()
    {
        var options = _config.GetConfiguration<LiveTvOptions>(LiveTvKey);
        // Tuners of either Headend type that have a non-empty id are included. The type match
        // ignores case.
        var tuners = (options.TunerHosts ?? [])
            .Where(t => (string.Equals(t.Type, HeadendTunerHost.TunerType, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(t.Type, "headend-iptv", StringComparison.OrdinalIgnoreCase))
                        && !string.IsNullOrEmpty(t.Id))
            .Select(t => t.Id)
            .ToList();
        var providers = options.ListingProviders ?? [];
        var provider = providers.FirstOrDefault(p => string.Equals(p.Type, HeadendListingsProvider.ProviderType, StringComparison.OrdinalIgnoreCase));
        // With no provider and no Headend tuners there is nothing to set up, so no empty provider
        // is created.
        if (provider is null && tuners.Count == 0)
        {
            return;
        }

        // A provider with EnableAllTuners already covers every tuner. Otherwise ids are compared
        // ignoring case: enabled [a] and tuners [a, b] give missing [b].
        var missing = provider is { EnableAllTuners: true } ? [] : tuners.Except(provider?.EnabledTuners ?? [], StringComparer.OrdinalIgnoreCase).ToList();
        // Returning without a save matters here. If a save raises the livetv update event again,
        // the next Ensure finds nothing missing and stops.
        if (provider is not null && missing.Count == 0)
        {
            return;
        }

        if (provider is null)
        {
            // A new provider starts with no tuners listed and receives every current Headend tuner
            // from missing below.
            provider = new ListingsProviderInfo { Id = Guid.NewGuid().ToString("N"), Type = HeadendListingsProvider.ProviderType, EnableAllTuners = false, EnabledTuners = [] };
            options.ListingProviders = [.. providers, provider];
        }

        // Existing ids are kept and the missing ones appended, so tuners already enabled are not
        // lost.
        provider.EnabledTuners = [.. provider.EnabledTuners ?? [], .. missing];
        _config.SaveConfiguration(LiveTvKey, options);
        _logger.LogInformation("Headend: furnizorul de ghid headend e pornit pentru {0} tunere", provider.EnabledTuners.Length);
    }
}
