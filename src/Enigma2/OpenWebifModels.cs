using System;

namespace Headend.Enigma2;

/// <summary>
/// Un eveniment din ghidul electronic de programe al boxei, pentru un serviciu.
/// </summary>
public sealed record BoxProgram(
    string ServiceReference,
    long EventId,
    string Title,
    string ShortDescription,
    string LongDescription,
    DateTimeOffset Start,
    DateTimeOffset End,
    string Genre);

/// <summary>Un tuner fizic al unui receptor.</summary>
public sealed record BoxTuner(string Name, string Type, bool IsBusy)
{
    /// <summary>Tunerul inregistreaza (o salvare a utilizatorului e in curs).</summary>
    public bool IsRecording { get; init; }

    /// <summary>
    /// Sistemul de transport dedus din tipul pe care il raporteaza boxa pentru
    /// tuner - de pilda <c>"DVB-C"</c>, <c>"DVB-T2"</c>, <c>"DVB-S2"</c>.
    /// </summary>
    public DeliverySystem Delivery =>
        Type.Contains("DVB-C", StringComparison.OrdinalIgnoreCase) ? DeliverySystem.Cable
        : Type.Contains("DVB-T", StringComparison.OrdinalIgnoreCase) ? DeliverySystem.Terrestrial
        : Type.Contains("DVB-S", StringComparison.OrdinalIgnoreCase) ? DeliverySystem.Satellite
        : DeliverySystem.Unknown;
}
