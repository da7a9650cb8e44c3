using System.Collections.Generic;
using System.IO;

namespace Headend.Api;

/// <summary>Request for <c>GET /Headend/History</c>.</summary>
public sealed class GetHistory
{
}

/// <summary>Channel starts plus host samples and recent alerts.</summary>
public sealed class HistoryResult
{
    /// <summary>Gets or sets the channel starts.</summary>
    public List<Monitoring.ChannelStart> Starts { get; set; } = [];

    /// <summary>Gets or sets host samples.</summary>
    public List<Monitoring.UsageSample> Samples { get; set; } = [];

    /// <summary>Gets or sets recent alerts.</summary>
    public List<Monitoring.HeadendAlert> Alerts { get; set; } = [];
}

/// <summary>Paginated picon catalog search.</summary>
public sealed class SearchPicons
{
    /// <summary>Gets or sets the match string.</summary>
    public string? Search { get; set; }

    /// <summary>Gets or sets the window start (0-based).</summary>
    public int StartIndex { get; set; }

    /// <summary>Gets or sets the max items per page.</summary>
    public int Limit { get; set; } = 60;
}

/// <summary>One page of picon matches.</summary>
public sealed class PiconSearchResult
{
    /// <summary>Gets or sets the total matching rows across all pages.</summary>
    public int TotalRecordCount { get; set; }

    /// <summary>Gets or sets this page's rows.</summary>
    public List<PiconItem> Items { get; set; } = [];
}

/// <summary>One picon, enough for the picker to render it.</summary>
public sealed class PiconItem
{
    /// <summary>Gets or sets the caption shown in the grid.</summary>
    public string? Label { get; set; }

    /// <summary>Gets or sets the lookup key the picon is filed under.</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>Gets or sets the picon's own name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Gets or sets a value indicating whether this row comes from the user's own uploads.</summary>
    public bool Custom { get; set; }

    /// <summary>Gets or sets the match closeness, or null where there is nothing to score against.</summary>
    public double? Score { get; set; }
}

/// <summary>Request for <c>GET /Headend/Picons/Image/{name}</c> — a stored picon's raw bytes.</summary>
public sealed class GetPiconImage
{
    /// <summary>Gets or sets the name identifying the picon.</summary>
    public string Name { get; set; } = string.Empty;
}

/// <summary>Request for <c>GET /Headend/Picons/Suggest</c> — ranked picon matches for one channel.</summary>
public sealed class SuggestPicons
{
    /// <summary>Gets or sets the target channel's id.</summary>
    public string ChannelId { get; set; } = string.Empty;

    /// <summary>Gets or sets the max suggestions to return.</summary>
    public int Limit { get; set; } = 24;
}

/// <summary>
/// Request for <c>GET /Headend/Picons/Missing</c> — the channels that still have no picon assigned,
/// each with its top matches.
/// </summary>
public sealed class GetMissingPicons
{
    /// <summary>Gets or sets how many suggestions to attach per channel.</summary>
    public int Suggestions { get; set; } = 4;
}

/// <summary>One channel with no picon, and its ranked candidates.</summary>
public sealed class MissingPicon
{
    /// <summary>Gets or sets the channel's id.</summary>
    public string ChannelId { get; set; } = string.Empty;

    /// <summary>Gets or sets the channel's display name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Gets or sets the channel's name at its source.</summary>
    public string BoxName { get; set; } = string.Empty;

    /// <summary>Gets or sets the ranked matches, up to <see cref="GetMissingPicons.Suggestions"/>.</summary>
    public List<PiconItem> Suggestions { get; set; } = [];
}

/// <summary>A picon fetched from an external URL, shown in the crop dialog.</summary>
public sealed class PreviewPiconFromUrl
{
    /// <summary>Gets or sets the remote image URL.</summary>
    public string Url { get; set; } = string.Empty;
}

/// <summary>Result of a crop-dialog preview: the image and its token.</summary>
public sealed class PiconPreviewResult
{
    /// <summary>Gets or sets a value indicating whether the preview succeeded.</summary>
    public bool Success { get; set; }

    /// <summary>Gets or sets the human-readable failure when <see cref="Success"/> is false.</summary>
    public string? Error { get; set; }

    /// <summary>Gets or sets the token the dialog's save sends back as <c>previewToken</c>.</summary>
    public string? Token { get; set; }

    /// <summary>Gets or sets the image to display in the crop editor.</summary>
    public string? Image { get; set; }

    /// <summary>Gets or sets the source width in pixels.</summary>
    public int SourceWidth { get; set; }

    /// <summary>Gets or sets the source height in pixels.</summary>
    public int SourceHeight { get; set; }

    /// <summary>Gets or sets the picon width in pixels.</summary>
    public int Width { get; set; }

    /// <summary>Gets or sets the picon height in pixels.</summary>
    public int Height { get; set; }
}

/// <summary>A picon uploaded from the user's disk; the request body is the raw image.</summary>
public sealed class PreviewPiconUpload
{
    /// <summary>Gets or sets the raw upload body stream.</summary>
    public Stream RequestStream { get; set; } = Stream.Null;
}

/// <summary>Picker choice to persist for one channel: a picon name, an external image URL, or a preview token.</summary>
public sealed class SetChannelPicon
{
    /// <summary>Gets or sets the channel id.</summary>
    public string ChannelId { get; set; } = string.Empty;

    /// <summary>Gets or sets the picon name, or empty to clear.</summary>
    public string? Name { get; set; }

    /// <summary>Gets or sets an external image URL to import as this channel's picon.</summary>
    public string? Url { get; set; }

    /// <summary>Gets or sets the token from a <c>Picons/Preview/...</c> call.</summary>
    public string? PreviewToken { get; set; }
}

/// <summary>A picon uploaded for one channel; the request body is the raw image.</summary>
public sealed class UploadChannelPicon
{
    /// <summary>Gets or sets the channel id.</summary>
    public string ChannelId { get; set; } = string.Empty;

    /// <summary>Gets or sets the raw upload body stream.</summary>
    public Stream RequestStream { get; set; } = Stream.Null;
}

/// <summary>Applies <see cref="SetChannelPicon"/> to each picker choice in order.</summary>
public sealed class SetChannelPicons
{
    /// <summary>Gets or sets the choices.</summary>
    public List<PiconChoice> Items { get; set; } = [];
}

/// <summary>One picker choice inside <see cref="SetChannelPicons"/>.</summary>
public sealed class PiconChoice
{
    /// <summary>Gets or sets the channel id.</summary>
    public string ChannelId { get; set; } = string.Empty;

    /// <summary>Gets or sets the chosen picon name, or empty to clear.</summary>
    public string Name { get; set; } = string.Empty;
}

/// <summary>Result of a picon change.</summary>
public sealed class PiconChangeResult
{
    /// <summary>Gets or sets a value indicating whether the change was persisted.</summary>
    public bool Success { get; set; }

    /// <summary>Gets or sets the human-readable reason <see cref="Success"/> is false.</summary>
    public string? Error { get; set; }

    /// <summary>Gets or sets the web URL of the channel's picon, or null when unset.</summary>
    public string? Picon { get; set; }

    /// <summary>Gets or sets the number of channels affected.</summary>
    public int Count { get; set; }
}
