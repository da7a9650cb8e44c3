using System;

namespace Headend.Localization;

/// <summary>
/// Texts for the plugin's buttons, messages and notes, in the language chosen in Jellyfin.
/// </summary>
public static class L
{
    /// <summary>Returns Jellyfin's UI culture.</summary>
    internal static Func<string?>? Culture { get; set; }

    /// <summary>True if the dashboard is running in Romanian.</summary>
    public static bool IsRomanian
    {
        get
        {
            string? culture = null;
            // A failing culture callback counts as no culture, so the texts fall back to English.
            try
            {
                culture = Culture?.Invoke();
            }
            catch
            {
            }

            // The prefix matches "ro" as well as regional forms such as "ro-RO"; a null culture
            // means English.
            return culture is not null && culture.StartsWith("ro", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The Romanian text for Romanian, the English one for anything else.</summary>
    public static string T(string ro, string en) => IsRomanian ? ro : en;
}
