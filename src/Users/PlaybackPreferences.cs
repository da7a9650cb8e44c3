/*
 * Copies the plugin's playback defaults into one user's Jellyfin configuration. Apply reads the
 * stored configuration, overwrites the default-audio-track flag and the first audio and subtitle
 * language, sets the subtitle mode only when the setting parses, then saves.
 */
using System;
using System.Linq;
using Headend.Platform;
using MediaBrowser.Controller.Library;
using Jellyfin.Database.Implementations.Enums;

namespace Headend.Users;

/// <summary>
/// Preferintele de redare (pista audio implicita, limbile audio si de subtitrare, modul
/// subtitrarilor) se scriu in configuratia utilizatorului Jellyfin (UserConfiguration).
/// </summary>
public static class PlaybackPreferences
{
    /// <summary>
    /// Enum.IsDefined rejects numeric strings such as "42", which Enum.TryParse accepts as values
    /// outside the enum.
    /// </summary>
    public static bool TryParseMode(string? value, out SubtitlePlaybackMode mode)
        => Enum.TryParse(value, ignoreCase: true, out mode) && Enum.IsDefined(mode);

    public static void Apply(IUserManager userManager, Jellyfin.Database.Implementations.Entities.User user, PluginConfiguration settings)
    {
        var configuration = userManager.GetUserConfiguration(user);

        configuration.PlayDefaultAudioTrack = settings.PlayDefaultAudioTrack;
        // First returns null for an empty list, and that null is stored as the preference.
        configuration.AudioLanguagePreference = First(settings.AudioLanguages);
        configuration.SubtitleLanguagePreference = First(settings.SubtitleLanguages);
        if (TryParseMode(settings.SubtitleMode, out var mode))
        {
            configuration.SubtitleMode = mode;
        }

        userManager.UpdateConfiguration(user, configuration);
    }

    /// <summary>
    /// Example: " FR; en,fr" normalizes to "fr,en", so First gives "fr".
    /// </summary>
    internal static string? First(string? languages)
        => Normalize(languages).Split(',', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

    /// <summary>Coduri de limba separate prin virgula, in minuscule, fara duplicate.</summary>
    internal static string Normalize(string? languages)
        => string.Join(',',
            (languages ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim().ToLowerInvariant())
                .Distinct());
}
