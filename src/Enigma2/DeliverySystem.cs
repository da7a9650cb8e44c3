namespace Headend.Enigma2;

/// <summary>
/// Which delivery system a tuner package serves. Drives both how references are built and
/// which fields we care about when matching an existing service.
/// </summary>
public enum DeliverySystem
{
    /// <summary>
    /// Value 0, so a default-initialised delivery system reads as Unknown.
    /// </summary>
    Unknown,
    Satellite,
    Cable,
    Terrestrial,
    /// <summary>Streaming URL — no DVB signal involved at all.</summary>
    Iptv,
}
