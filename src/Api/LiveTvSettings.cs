using System;
using Jellyfin.Data.Enums;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.LiveTv;

namespace Headend.Api;

/// <summary>The few Jellyfin storage options the Tuner editor uses directly.</summary>
internal static class LiveTvSettings
{
    /// <summary>Read the settings shown by the Tuner editor.</summary>
    public static HeadendLiveTvOptions Read(IConfigurationManager config)
    {
        var options = config.GetConfiguration<LiveTvOptions>("livetv");
        return new HeadendLiveTvOptions
        {
            GuideDays = options.GuideDays,
            BufferLimitInMinutes = Plugin.Instance?.Configuration.BufferLimitInMinutes ?? 0,
            PrePaddingSeconds = options.PrePaddingSeconds,
            PostPaddingSeconds = options.PostPaddingSeconds,
            RecordingPostProcessor = options.RecordingPostProcessor,
            RecordingPostProcessorArguments = options.RecordingPostProcessorArguments,
        };
    }

    /// <summary>
    /// Merge valid settings into Jellyfin's LiveTv document. Unknown fields are intentionally ignored;
    /// PUT therefore cannot wipe the wide range of encoder, logo and store options Jellyfin owns.
    /// </summary>
    public static void Write(IConfigurationManager config, HeadendLiveTvOptions request)
    {
        var options = config.GetConfiguration<LiveTvOptions>("livetv");
        // A missing, zero or negative value clears GuideDays to null, unlike the fields below,
        // which keep their value when null. Larger values are capped at 14, so 30 becomes 14.
        options.GuideDays = request.GuideDays is > 0 ? Math.Min(request.GuideDays.Value, 14) : null;
        // The buffer limit lives in the plugin's own configuration, not the livetv document, so it
        // is saved separately. It is skipped when no plugin instance exists. It is clamped to
        // 0..1440, so 2000 becomes 1440.
        if (request.BufferLimitInMinutes is not null && Plugin.Instance is not null)
        {
            Plugin.Instance.Configuration.BufferLimitInMinutes = Math.Clamp(request.BufferLimitInMinutes.Value, 0, 1440);
            Plugin.Instance.SaveConfiguration();
        }

        // Null leaves the stored padding unchanged. Values are clamped to 0..3600, so 5000 becomes
        // 3600.
        if (request.PrePaddingSeconds is not null)
            options.PrePaddingSeconds = Math.Clamp(request.PrePaddingSeconds.Value, 0, 3600);
        if (request.PostPaddingSeconds is not null)
            options.PostPaddingSeconds = Math.Clamp(request.PostPaddingSeconds.Value, 0, 3600);

        if (request.RecordingPostProcessor is not null)
            options.RecordingPostProcessor = request.RecordingPostProcessor.Trim();
        if (request.RecordingPostProcessorArguments is not null)
            options.RecordingPostProcessorArguments = request.RecordingPostProcessorArguments.Trim();

        // The whole fetched document is written back, so fields this method never touched keep
        // their values.
        config.SaveConfiguration("livetv", options);
    }
}
