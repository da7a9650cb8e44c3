namespace Headend.Channels;

/// <summary>Un canal citit dintr-un buchet al receptorului (sau sintetizat dintr-un canal de internet).</summary>
public sealed class BoxChannel
{
    /// <summary>Id stabil al canalului (cheia suprascrierilor si a ghidului).</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Full reference text; it is parsed back with ServiceReference.TryParse to find the picon.
    /// </summary>
    public string ServiceReference { get; set; } = string.Empty;

    /// <summary>Numele trimis de receptor.</summary>
    public string BoxName { get; set; } = string.Empty;

    /// <summary>Pozitia in ordinea buchetelor alese.</summary>
    public int Position { get; set; }

    /// <summary>
    /// Only the first bouquet that holds the service, since duplicates are dropped.
    /// </summary>
    public string Bouquet { get; set; } = string.Empty;

    public bool IsRadio { get; set; }

    public bool IsHd { get; set; }
}
