using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Headend.Secrets;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace Headend
{
    /// <summary>
    /// Plugin entry point: keeps the static Instance, owns the lazily created secret store, runs
    /// the one-shot config migration and exposes the storage folders.
    /// </summary>
    public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
    {
        private readonly IApplicationPaths _applicationPaths;
        private readonly MediaBrowser.Controller.IServerApplicationHost _appHost;
        private SecretStore? _secrets;
        /// <summary>
        /// Guards both the lazy creation of _secrets and the whole of MigrateConfiguration(). C#
        /// locks are reentrant, so reading Secrets inside the migration's lock does not deadlock.
        /// </summary>
        private readonly object _secretsLock = new object();

        // Persisted schema version. Version 2 fixed IptvRefreshHours, version 3
        // added the external-source review and new-install privacy defaults,
        // version 4 the local-network IPTV sources option.
        public const int CurrentConfigVersion = 4;

        public static Plugin? Instance { get; private set; }

        public Plugin(
            IApplicationPaths applicationPaths,
            IXmlSerializer xmlSerializer,
            IServerConfigurationManager serverConfig,
            MediaBrowser.Controller.IServerApplicationHost appHost)
            : base(applicationPaths, xmlSerializer)
        {
            _applicationPaths = applicationPaths;
            _appHost = appHost;
            // Captured here, before any UpdateConfiguration() or SaveConfiguration() can write the
            // file. The name must stay in step with the XML file the plugin base uses for this
            // plugin.
            ConfigExistedAtStart = File.Exists(Path.Combine(applicationPaths.PluginConfigurationsPath, "Headend.xml"));
            // The static Secret() and other static readers go through Instance, so they see no
            // store until this constructor has run.
            Instance = this;
            Platform.LiveTvSources.Config = serverConfig;
            // Localized strings follow the server's UI culture.
            Localization.L.Culture = () => serverConfig.Configuration?.UICulture;

            // Secrets are not loaded here: the store is created lazily by the
            // Secrets property and Secret() below; migration waits until the
            // host calls MigrateConfiguration().
        }

        /// <summary>
        /// Whether the plugin config XML already existed before this assembly was
        /// loaded. UpdateConfiguration() rewrites that file before the migration
        /// finishes, so the migration could no longer tell an existing install
        /// from a new one by looking at the file afterwards.
        /// </summary>
        public bool ConfigExistedAtStart { get; }

        /// <summary>
        /// Encrypted settings store under the plugin data folder. Lazy: nothing
        /// is created until a key is actually read or written.
        /// </summary>
        public SecretStore Secrets
        {
            get
            {
                lock (_secretsLock)
                {
                    // Created at most once. Later calls return the same store, so every caller
                    // shares one set of decrypted values.
                    return _secrets ??= new SecretStore(DataFolderPath, _appHost.SystemId, "headend");
                }
            }
        }

        /// <summary>Current secret value (decrypted) or empty.</summary>
        public static string Secret(string name)
        {
            // Falls back to an empty string both when no plugin instance exists yet and when the
            // key has no value.
            return Instance?.Secrets.Get(name) ?? string.Empty;
        }

        // One-shot migration, each step guarded by the stored version:
        //   - v2: an IptvRefreshHours of 24 from an older XML becomes 1.
        //   - v3: existing installs are marked as having reviewed external
        //     sources; new installs get the privacy defaults.
        //   - v4: existing installs whose saved IPTV sources use local-network
        //     hosts get IptvAllowLanSources enabled, with a note naming them.
        // Box secrets found in the configuration are absorbed into the store.
        public void MigrateConfiguration()
        {
            lock (_secretsLock)
            {
                // Uses a non-short-circuit '|' so Absorb always runs even when Migrate already
                // returned true. Saves once if either step changed anything.
                if (Migrate(Configuration, ConfigExistedAtStart, LocalIptvHosts)
                    | Enigma2.BoxSecrets.Absorb(Configuration.Boxes, Secrets))
                {
                    SaveConfiguration();
                }
            }
        }

        /// <summary>
        /// Set by the migration when it enabled local-network IPTV sources for an
        /// existing install; names the local hosts that were found.
        /// </summary>
        public static string? PendingMigrationNote { get; set; }

        /// <summary>
        /// Collects both stream and logo URLs from the catalogue channels, so a local host used
        /// only for logos also counts.
        /// </summary>
        private static IReadOnlyCollection<string> LocalIptvHosts(PluginConfiguration config)
        {
            IEnumerable<string> iptvUrls = Iptv.IptvCatalog.Data.Channels.SelectMany(c => new[]
            {
                c.Url, c.LogoUrl,
            });
            return Net.SafeHttp.LocalHostsIn(
                iptvUrls, Net.SafeHttp.Receivers(), Net.SafeHttp.AdminHostsFrom(config));
        }

        /// <summary>
        /// Returns true when the config changed and must be saved. A config already at
        /// CurrentConfigVersion is left untouched. existingInstall defaults to true and the v4 scan
        /// is skipped when localIptvHosts is null, so callers that pass only the config get the
        /// upgrade path without the network check.
        /// </summary>
        internal static bool Migrate(
            PluginConfiguration config,
            bool existingInstall = true,
            Func<PluginConfiguration, IReadOnlyCollection<string>>? localIptvHosts = null)
        {
            // A config that never stored a version deserializes with ConfigVersion 0, so it goes
            // through every step.
            if (config.ConfigVersion >= CurrentConfigVersion) return false;
            if (config.ConfigVersion < 2 && config.IptvRefreshHours == 24)
                config.IptvRefreshHours = 1;
            // Steps run cumulatively, each guarded by its own version so an
            // upgrade from any earlier build applies everything it missed:
            // v1 -> v2 needs only the refresh fix, v1/v2 -> v3 also needs the
            // review/privacy defaults, and v1/v2/v3 -> v4 also needs the local
            // IPTV host scan.
            if (config.ConfigVersion < 3)
            {
                if (existingInstall)
                {
                    // Existing installs keep running exactly as they were.
                    config.ExternalSourcesReviewed = true;
                }
                else
                {
                    // New installs never get silent network/cover-art sources.
                    ApplyNewInstallPrivacyDefaults(config);
                }
            }
            // v4: existing installs whose saved IPTV sources sit on the local
            // network keep working after upgrade, with the option enabled and
            // a note explaining why.
            if (config.ConfigVersion < 4
                && existingInstall
                && !config.IptvAllowLanSources
                && localIptvHosts is not null)
            {
                try
                {
                    // If the scan throws, the catch below swallows it and the version is still
                    // raised to 4, so the scan is not retried on a later start.
                    var hosts = localIptvHosts(config);
                    if (hosts.Count > 0)
                    {
                        config.IptvAllowLanSources = true;
                        // At most five hosts are named in the note, however many were found.
                        PendingMigrationNote =
                            "Headend: sursele IPTV salvate folosesc adrese din reteaua locala ("
                            + string.Join(", ", hosts.Take(5))
                            + "); am bifat „Surse IPTV din reteaua locala” ca sa mearga in continuare";
                    }
                }
                catch (Exception)
                {
                    // the migration must not abort on it
                }
            }
            // Bumped only after all steps, so the same config never runs them twice.
            config.ConfigVersion = CurrentConfigVersion;
            return true;
        }

        /// <summary>
        /// Turns off every external network or guide source and marks the sources as not reviewed.
        /// BufferLimitInMinutes is set to 120 here, while the property itself defaults to 0.
        /// </summary>
        internal static void ApplyNewInstallPrivacyDefaults(PluginConfiguration config)
        {
            config.BoxWatchdogEnabled = false;
            config.IptvOrgEnabled = false;
            config.ChannelGenresFromIptvOrg = false;
            config.EpgProgrameTvEnabled = false;
            config.EpgCinemagiaEnabled = false;
            config.EpgEpgshare01Enabled = false;
            config.EpgOpenEpgEnabled = false;
            config.ExternalSourcesReviewed = false;
            config.BufferLimitInMinutes = 120;
        }

        public static event EventHandler? ConfigurationChanged;

        /// <summary>
        /// Absorb runs before the base update, so the store receives box secrets before the new
        /// configuration is applied. A configuration of another type skips the absorb.
        /// </summary>
        public override void UpdateConfiguration(BasePluginConfiguration configuration)
        {
            if (configuration is PluginConfiguration typedConfig)
                Enigma2.BoxSecrets.Absorb(typedConfig.Boxes, Secrets);
            base.UpdateConfiguration(configuration);
            // Raised only after the base update, so handlers read the new values through
            // Configuration.
            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        public override string Name => "Headend by TaldeRo";

        /// <summary>
        /// Returned by Id. Keep it stable, because the host identifies the plugin and its saved
        /// settings by this value.
        /// </summary>
        public static readonly Guid PluginId = new("41e69d3c-6751-45ae-abc4-53ff9ba528d7");

        public string PiconsDirectory
        {
            get
            {
                // A blank or whitespace-only path counts as unset and falls back to the data
                // folder.
                if (!string.IsNullOrWhiteSpace(Configuration.PiconsPath))
                    return Configuration.PiconsPath;
                return Path.Combine(DataFolderPath, "picons");
            }
        }

        public string EpgDirectory
        {
            get
            {
                // Same rule as PiconsDirectory, but the fallback lives under the cache path, so
                // guide data sits with other cache files rather than the plugin data folder.
                if (!string.IsNullOrWhiteSpace(Configuration.EpgStoragePath))
                    return Configuration.EpgStoragePath;
                return Path.Combine(_applicationPaths.CachePath, "headend", "epg");
            }
        }

        public string PiconPreviewDirectory => Path.Combine(_applicationPaths.CachePath, "headend", "picon-previews");
        public string LiveDirectory => Path.Combine(_applicationPaths.CachePath, "headend", "live");
        public string ChannelCatalogDirectory => Path.Combine(DataFolderPath, "channels");

        public override Guid Id => PluginId;

        public IEnumerable<PluginPageInfo> GetPages()
        {
            // Each EmbeddedResourcePath must match an embedded resource name exactly. Entries
            // without DisplayName serve the scripts used by the pages.
            return new[]
            {
                new PluginPageInfo
                {
                    Name = "headend",
                    DisplayName = "Headend",
                    EmbeddedResourcePath = "Headend.Configuration.headend.html",
                    EnableInMainMenu = true,
                    MenuIcon = "live_tv"
                },
                new PluginPageInfo
                {
                    Name = "headendjs",
                    EmbeddedResourcePath = "Headend.Configuration.headend.js"
                },
                // License activation page.
                new PluginPageInfo
                {
                    Name = "headendlicense",
                    DisplayName = Localization.L.T("Licență", "License"),
                    EmbeddedResourcePath = "Headend.Configuration.headendlicense.html",
                    EnableInMainMenu = false
                },
                new PluginPageInfo
                {
                    Name = "headendlicensejs",
                    EmbeddedResourcePath = "Headend.Configuration.headendlicense.js"
                }
            };
        }

        public override string Description => Localization.L.T(
            "Receptor Enigma2 (Vu+) ca sursă de televiziune pentru Jellyfin: canale, ghid de programe și logo-uri din aceeași cutie, cu fluxul trecut prin server ca sursa să rămână ascunsă.",
            "Enigma2 (Vu+) receiver as a TV source for Jellyfin: channels, program guide and logos from the same box, with the stream passed through the server so the source stays hidden.");
    }
}
