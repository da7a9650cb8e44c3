namespace Headend.Enigma2;

/// <summary>Datele receptorului din <c>/api/about</c>.</summary>
public sealed record BoxInfo(string? Model, string? Image, string? Webif, IReadOnlyList<BoxTuner> Tuners);
