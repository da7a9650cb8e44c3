/*
 * Classes that System.Text.Json fills from OpenWebif JSON replies, with JsonPropertyName mapping
 * the box's lowercase keys onto the properties. List properties start as empty lists, so a reply
 * that lacks the key yields an empty list instead of null. Most scalar fields are nullable, so an
 * absent value stays distinct from zero or an empty string. AboutResponse nests AboutInfo, which
 * carries the list of TunerEntry.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Headend.Enigma2;

/// <summary>
/// Deserializarea raspunsurilor OpenWebif.
/// </summary>
internal sealed class BouquetsResponse
{
    // Fiecare intrare a listei e (sref, name).
    [JsonPropertyName("bouquets")]
    public List<List<string>> Bouquets { get; set; } = [];
}

internal sealed class ServicesResponse
{
    [JsonPropertyName("services")]
    public List<ServiceEntry> Services { get; set; } = [];
}

internal sealed class ServiceEntry
{
    [JsonPropertyName("servicename")]
    public string ServiceName { get; set; } = string.Empty;

    [JsonPropertyName("servicereference")]
    public string ServiceReference { get; set; } = string.Empty;
}

internal sealed class EpgResponse
{
    [JsonPropertyName("events")]
    public List<EpgEvent> Events { get; set; } = [];
}

internal sealed class EpgEvent
{
    /// <summary>
    /// Nullable, so an event without an id is not read as id zero.
    /// </summary>
    [JsonPropertyName("id")]
    public long? Id { get; set; }

    [JsonPropertyName("sname")]
    public string? ServiceName { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("shortdesc")]
    public string? ShortDescription { get; set; }

    [JsonPropertyName("longdesc")]
    public string? LongDescription { get; set; }

    /// <summary>
    /// Start and duration are both nullable; an event missing either can be detected and is not
    /// taken as starting or lasting zero.
    /// </summary>
    [JsonPropertyName("begin_timestamp")]
    public long? BeginTimestamp { get; set; }

    [JsonPropertyName("duration_sec")]
    public long? DurationSeconds { get; set; }

    [JsonPropertyName("genre")]
    public string? Genre { get; set; }

    /// <summary>
    /// Unlike the other event fields, this one is non-nullable and defaults to empty when the key
    /// is missing.
    /// </summary>
    [JsonPropertyName("sref")]
    public string ServiceReference { get; set; } = string.Empty;
}

internal sealed class PowerStateResponse
{
    /// <summary>
    /// A reply without "instandby" leaves this false.
    /// </summary>
    [JsonPropertyName("instandby")]
    public bool InStandby { get; set; }
}

internal sealed class AboutResponse
{
    /// <summary>
    /// Null when the reply has no "info" object, so readers must check it.
    /// </summary>
    [JsonPropertyName("info")]
    public AboutInfo? Info { get; set; }
}

internal sealed class AboutInfo
{
    [JsonPropertyName("brand")]
    public string? Brand { get; set; }

    [JsonPropertyName("model")]
    public string? Model { get; set; }

    [JsonPropertyName("imagedistro")]
    public string? ImageDistro { get; set; }

    [JsonPropertyName("imagever")]
    public string? ImageVersion { get; set; }

    [JsonPropertyName("webifver")]
    public string? WebifVersion { get; set; }

    [JsonPropertyName("tuners")]
    public List<TunerEntry> Tuners { get; set; } = [];
}

internal sealed class TunerEntry
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    /// <summary>
    /// Live and Recording stay raw strings; a missing key leaves null.
    /// </summary>
    [JsonPropertyName("live")]
    public string? Live { get; set; }

    [JsonPropertyName("rec")]
    public string? Recording { get; set; }
}
