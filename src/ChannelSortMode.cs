namespace Headend;

/// <summary>How channels are ordered.</summary>
public enum ChannelSortMode
{
    /// <summary>
    /// Value 0, so a default-initialised sort mode reads as Alphabetical.
    /// </summary>
    Alphabetical,
    Bouquet,
    Custom,
}
