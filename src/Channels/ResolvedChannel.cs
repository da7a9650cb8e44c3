/*
 * Holds the per-channel view built from a BoxChannel. Name starts as the box name. Visible
 * defaults to true and the nullable overrides default to null, and all of these can be changed
 * after construction.
 */
namespace Headend.Channels;

/// <summary>Un <see cref="BoxChannel"/> dupa suprascrierile administratorului si regulile de nume.</summary>
public sealed class ResolvedChannel
{
    public ResolvedChannel(BoxChannel source)
    {
        Source = source;
        // Starts as the box's own name; later rules replace it through the public setter.
        Name = source.BoxName;
    }

    public BoxChannel Source { get; }

    public string Name { get; set; }

    public int Number { get; set; }

    public bool Visible { get; set; } = true;

    public string? HiddenReason { get; set; }

    public bool IsAdult { get; set; }

    public bool AdultDetected { get; set; }

    public string? HdTwin { get; set; }

    public string? PiconOverride { get; set; }

    public bool? UpscaleOverride { get; set; }

    public bool? BurnSubtitlesOverride { get; set; }

    public string? GenreOverride { get; set; }
}
