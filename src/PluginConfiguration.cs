/*
 * Holds the settings the plugin base class persists as Headend.xml, plus the small record types
 * nested inside them. The property initializers are the defaults a brand-new configuration starts
 * with. After loading, Plugin.Migrate adjusts some of these values by ConfigVersion and by whether
 * the file existed at startup. For new installs, ApplyNewInstallPrivacyDefaults switches off the
 * watchdog, iptv-org and external EPG flags whose defaults here are true. Saving after a change
 * goes through Plugin.UpdateConfiguration, which first hands Boxes to BoxSecrets.Absorb and then
 * raises the static ConfigurationChanged event.
 */
using System;
using System.Collections.Generic;
using MediaBrowser.Model.Plugins;

namespace Headend
{
    public class PluginConfiguration : BasePluginConfiguration
    {
        public bool DisableForNewUsers { get; set; } = true;
        public bool ApplyPlaybackPreferencesToNewUsers { get; set; } = true;

        // Channel list / EPG behaviour:
        public bool ShowChannelNumbers { get; set; }
        public ChannelSortMode ChannelSortMode { get; set; }
        public bool PlayDefaultAudioTrack { get; set; } = true;
        public string AudioLanguages { get; set; } = "eng,rum";
        public string SubtitleLanguages { get; set; } = "rum";
        public string SubtitleMode { get; set; } = "Smart";

        // Picons
        public bool HideUnnamedChannels { get; set; } = true;
        public bool HideSdWhenHdExists { get; set; } = true;
        public string[] ChannelOrder { get; set; } = Array.Empty<string>();
        public int PiconWidth { get; set; } = 220;
        public int PiconHeight { get; set; } = 132;
        public int PiconPaddingPercent { get; set; }
        public bool PiconTrimMargins { get; set; } = true;
        public int PiconMaxSizeMb { get; set; } = 10;
        public bool SyncPiconsToJellyfin { get; set; } = true;

        // Per-channel overrides.
        public ChannelOverride[] ChannelOverrides { get; set; } = Array.Empty<ChannelOverride>();

        // Adult protection (PIN).
        public bool AdultProtectionEnabled { get; set; } = true;
        public string AdultPinHash { get; set; } = string.Empty;
        public string AdultPinSalt { get; set; } = string.Empty;
        public int AdultUnlockMinutes { get; set; } = 240;
        public int AdultMaxAttempts { get; set; } = 5;
        public int AdultLockoutMinutes { get; set; } = 15;
        /// <summary>
        /// One comma-separated string holding the default keyword list, spaces included. It is kept
        /// as text rather than an array, so the whole list is replaced as a single value when
        /// edited.
        /// </summary>
        public string AdultKeywords { get; set; } = "xxx, adult, adults, erotic, erotica, erotik, playboy, hustler, dorcel, brazzers, penthouse, redlight, private tv, vivid, babes tv, extasy, x-mo, blue hustler, passion xxx, reality kings, spice, venus, meiden, daring, pink erotic, hot xxl, sextreme";
        public string[] AdultUnlockDeniedUsers { get; set; } = Array.Empty<string>();

        // Per-user channel access by genre.
        public List<UserChannelAccess> UserChannelAccess { get; set; } = new();

        // Stream join
        public int FirstDataTimeoutSeconds { get; set; } = 10;
        public int JoinBufferSeconds { get; set; } = 6;
        public int LiveSegmentSeconds { get; set; } = 1;
        public int HeadendStartupBufferSeconds { get; set; } = -1;
        /// <summary>
        /// The default here is 0. ApplyNewInstallPrivacyDefaults sets 120, but only for a
        /// configuration judged new during the v3 migration step. An upgraded install keeps its
        /// saved value, or 0 if none was saved.
        /// </summary>
        public int BufferLimitInMinutes { get; set; }

        // Enigma2 boxes.
        public Enigma2.BoxOptions[] Boxes { get; set; } = Array.Empty<Enigma2.BoxOptions>();

        public int WarmChannelSeconds { get; set; } = 60;
        public int WarmChannelMax { get; set; } = 1;
        public int UnclaimedStreamSeconds { get; set; } = 60;
        public int BoxRequestTimeoutSeconds { get; set; } = 30;

        // Box watchdog
        public bool BoxWatchdogEnabled { get; set; } = true;
        /// <summary>
        /// The defaults below are inert when BoxWatchdogEnabled is false, which the new-install
        /// privacy defaults set even though the initializer above says true.
        /// </summary>
        public int BoxWatchdogIntervalMinutes { get; set; } = 3;
        public int BoxWatchdogFailuresBeforeRestart { get; set; } = 2;
        public int BoxWatchdogRetryMinutes { get; set; } = 5;
        public int BoxWatchdogMaxWaitForViewersMinutes { get; set; } = 15;
        public int BoxWatchdogProbeTimeoutSeconds { get; set; } = 15;
        public int BoxRebootAfterFailedRestarts { get; set; } = 2;

        // Power management when the last receiver viewer leaves.
        public bool BoxKeepStandby { get; set; } = true;
        public int BoxStandbyAfterMinutes { get; set; } = 10;
        // SSH access to the box for diagnostics, restart and reboot.
        public bool BoxCollectDiagnostics { get; set; } = true;
        public string BoxSshUser { get; set; } = "root";
        public int BoxSshPort { get; set; } = 22;
        public string BoxSshKeyPath { get; set; } = string.Empty;
        public string BoxRestartCommand { get; set; } = "/sbin/init 4; sleep 10; P=$(pidof enigma2); [ -n \"$P\" ] && kill -9 $P; sleep 3; /sbin/init 3";
        public string BoxRebootCommand { get; set; } = "/sbin/reboot";

        public int EpgRequestTimeoutSeconds { get; set; } = 120;

        // GPU upscale
        public bool UpscaleEnabled { get; set; } = true;
        public int UpscaleHeight { get; set; } = 1080;
        public int UpscaleFrameRate { get; set; } = 25;
        public int UpscaleBitrateKbps { get; set; } = 8000;
        public string UpscaleInterpolation { get; set; } = "lanczos";
        public int UpscaleMaxSessions { get; set; } = 8;
        public int StreamProfileCacheHours { get; set; } = 24;

        // IPTV catalogue
        public bool ChannelScanEnabled { get; set; } = true;
        public bool IptvEnabled { get; set; } = true;

        /// <summary>
        /// The default is 1. The v2 migration step rewrites a stored 24 to 1, but only when
        /// ConfigVersion is below 2. A 24 saved deliberately at version 2 or later survives.
        /// </summary>
        public int IptvRefreshHours { get; set; } = 1;
        /// <summary>
        /// This is true for a configuration created from these initializers, but the privacy
        /// defaults turn it and ChannelGenresFromIptvOrg off for new installs. Existing installs
        /// keep whatever their file held.
        /// </summary>
        public bool IptvOrgEnabled { get; set; } = true;
        public string IptvOrgCountries { get; set; } = "RO,MD";
        public string IptvOrgCategories { get; set; } = string.Empty;
        public string IptvOrgLanguages { get; set; } = string.Empty;
        public bool IptvOrgNsfw { get; set; } = false;
        public string IptvPlaylists { get; set; } = string.Empty;
        public bool IptvHideDuplicates { get; set; } = true;
        public bool ChannelGenresFromIptvOrg { get; set; } = true;
        public bool ChannelGenreTags { get; set; } = true;
        // Hours of the nightly scan.
        public int ChannelScanStartHour { get; set; } = 2;
        public int ChannelScanEndHour { get; set; } = 6;
        public int ChannelScanMaxPerRun { get; set; } = 300;

        public bool BurnImageSubtitles { get; set; } = true;

        public int ConversionBitrateKbps { get; set; } = 10000;

        public int UpscaleBelowHeight { get; set; } = 720;
        public bool UpscaleSkipHdChannels { get; set; } = true;
        public string UpscalePreset { get; set; } = "p5";
        public bool UpscaleSpatialAq { get; set; } = true;
        public int UpscaleStartTimeoutSeconds { get; set; } = 15;

        // Optional overrides for FFmpeg tools.
        public string FfmpegPath { get; set; } = string.Empty;
        public string FfprobePath { get; set; } = string.Empty;

        // EPG / picon locations and refresh
        public string PiconsPath { get; set; } = string.Empty;
        /// <summary>
        /// When this or PiconsPath above is empty or whitespace, Plugin falls back to default
        /// locations. EpgDirectory becomes headend/epg under the server cache path, and
        /// PiconsDirectory becomes picons under the plugin data folder.
        /// </summary>
        public string EpgStoragePath { get; set; } = string.Empty;
        public int EpgSyncIntervalMinutes { get; set; } = 60;
        public int EpgHistoryHours { get; set; } = 24;
        public int EpgDaysAhead { get; set; } = 14;

        // External EPG sources.
        public bool EpgProgrameTvEnabled { get; set; } = true;
        public int EpgProgrameTvDays { get; set; } = 3;
        /// <summary>
        /// The new-install privacy defaults set this, EpgProgrameTvEnabled, EpgEpgshare01Enabled
        /// and EpgOpenEpgEnabled to false.
        /// </summary>
        public bool EpgCinemagiaEnabled { get; set; } = true;
        public string EpgXmltvLocation { get; set; } = string.Empty;
        public string EpgSourceOrder { get; set; } = "programetv,cinemagia,epgshare01-ro,openepg-ro1,openepg-ro2,xmltv";
        public bool EpgEpgshare01Enabled { get; set; } = true;
        public bool EpgOpenEpgEnabled { get; set; } = true;
        public int EpgExternalSyncHour { get; set; } = 4;
        public int EpgExternalRequestDelaySeconds { get; set; } = 2;

        /// <summary>
        /// Starts at 0 when the file has no value. Migrate runs each step whose guard is below its
        /// own number, then stores CurrentConfigVersion (4) and returns true so the caller saves.
        /// For example, a file at version 1 gets the refresh-hours fix, the v3 review/privacy step
        /// and the v4 LAN scan in one pass. A file already at 4 returns false and nothing is
        /// written.
        /// </summary>
        public int ConfigVersion { get; set; }
        /// <summary>
        /// The v3 migration step sets this to true for existing installs. For new installs,
        /// ApplyNewInstallPrivacyDefaults resets it to false.
        /// </summary>
        public bool ExternalSourcesReviewed { get; set; }

        /// <summary>
        /// Migration turns this on only for an existing install below version 4 that has it off,
        /// and only when the scan finds local-network hosts in IPTV channel or logo URLs. In that
        /// case it also fills PendingMigrationNote with at most five of those hosts. If the scan
        /// throws, the flag stays unchanged and the migration carries on.
        /// </summary>
        public bool IptvAllowLanSources { get; set; } = false;

        public int UpscaleGpuIndex { get; set; } // default 0

        public bool EpgXmltvEnabled { get; set; } = false;

        public bool VerboseLogging { get; set; }

        public EpgChannelMapping[] EpgChannelMappings { get; set; } = Array.Empty<EpgChannelMapping>();

        public int GuideRefreshHours { get; set; } = 6;
    }

    public class EpgChannelMapping
    {
        public string ChannelId { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string SourceChannelId { get; set; } = string.Empty;
    }

    /// <summary>Per-user genre allow list.</summary>
    public class UserChannelAccess
    {
        public string UserId { get; set; } = string.Empty;
        public List<string> Genres { get; set; } = new();
    }

    /// <summary>
    /// Per-channel flags and labels, keyed by the receiver service reference.
    /// </summary>
    public class ChannelOverride
    {
        public string Id { get; set; } = string.Empty;
        public string? Name { get; set; }
        public bool? Upscale { get; set; }
        public string? Picon { get; set; }
        public bool? Hidden { get; set; }
        public bool? Adult { get; set; }
        public bool? BurnSubtitles { get; set; }
        public string? Genre { get; set; }
    }
}
