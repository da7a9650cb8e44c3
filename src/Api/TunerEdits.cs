using System.Text.Json;
using Headend.Enigma2;
using MediaBrowser.Model.LiveTv;

namespace Headend.Api;

/// <summary>
/// The Tuner editor document. Passwords travel only INTO this object; reads expose PasswordSet, never
/// the credential itself.
/// </summary>
public sealed class HeadendTunerEdit
{
    /// <summary>Tuner host id. Blank creates a new tuner.</summary>
    public string? Id { get; set; }

    /// <summary>Jellyfin tuner type.</summary>
    public string? Type { get; set; }

    /// <summary>Display name.</summary>
    public string? FriendlyName { get; set; }

    /// <summary>Device HTTP base, for example http://192.168.1.187.</summary>
    public string? Url { get; set; }

    /// <summary>Box options serialized as JSON, with the password removed.</summary>
    public string? ProviderOptions { get; set; }

    /// <summary>Jellyfin's tuner row capacity.</summary>
    public int TunerCount { get; set; } = 8;

    /// <summary>Jellyfin transcoding hint.</summary>
    public bool AllowHWTranscoding { get; set; } = true;

    /// <summary>
    /// ProviderOptions is built from the redacted copy, never from the options as given.
    /// </summary>
    public static HeadendTunerEdit From(TunerHostInfo tuner, BoxOptions options) => new()
    {
        Id = tuner.Id,
        Type = tuner.Type,
        FriendlyName = tuner.FriendlyName,
        Url = tuner.Url,
        TunerCount = tuner.TunerCount,
        AllowHWTranscoding = tuner.AllowHWTranscoding,
        ProviderOptions = JsonSerializer.Serialize(Public(options))
    };

    private static BoxOptions Public(BoxOptions options)
    {
        var copy = (BoxOptions)options.Clone();
        // PasswordSet is true only when there is a tuner id and the plugin's secret store has an
        // entry under its key. With no plugin instance it is false.
        copy.PasswordSet = !string.IsNullOrEmpty(copy.TunerId) &&
            Plugin.Instance?.Secrets.Has(BoxSecrets.Key(copy.TunerId!)) == true;
        // The password is blanked on the clone, not on the options passed in, so the serialized
        // ProviderOptions never carries the credential.
        copy.Password = string.Empty;
        copy.PasswordClear = false;
        return copy;
    }
}
