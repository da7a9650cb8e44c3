using System;
using System.Collections.Generic;
using Headend.Epg.External;
using Headend.Monitoring;

namespace Headend.Api;

/// <summary>Generic answer of an action; a new instance means success.</summary>
public sealed class OperationResult
{
    public bool Success { get; set; } = true;

    public string? Error { get; set; }

    public int Count { get; set; }
}

/// <summary>Request for <c>GET /Headend/Channels</c>.</summary>
public sealed class GetChannels
{
    /// <summary>Gets or sets a value indicating whether the channels are read again from the receiver.</summary>
    public bool Reload { get; set; }
}

/// <summary>Request for <c>GET /Headend/Epg/External/Mappings</c>.</summary>
public sealed class GetExternalEpgMappings
{
}

/// <summary>Request for <c>GET /Headend/Epg/External/Status</c>.</summary>
public sealed class GetExternalEpgStatus
{
}

/// <summary>Request for the list of known genres.</summary>
public sealed class GetGenres
{
}

/// <summary>Request for <c>GET /Headend/Status</c>.</summary>
public sealed class GetStatus
{
}

/// <summary>Request to reload the channels from the receivers.</summary>
public sealed class RefreshChannels
{
}

/// <summary>Request for <c>POST /Headend/Epg/External/Sync</c>.</summary>
public sealed class SyncExternalEpg
{
}

/// <summary>External EPG run state and per-source stats.</summary>
public sealed class ExternalEpgStatus
{
    public bool Running { get; set; }

    public string? Progress { get; set; }

    public List<ExternalSourceStatus> Sources { get; set; } = [];
}

/// <summary>The external EPG matching view.</summary>
public sealed class ExternalEpgMappings
{
    public List<SourceInfo> Sources { get; set; } = [];

    /// <summary>Gets or sets each source's full channel directory, by source id.</summary>
    public Dictionary<string, List<SourceChannel>> SourceChannels { get; set; } = new();

    public List<ChannelMappingRow> Channels { get; set; } = [];
}

/// <summary>An external EPG source.</summary>
public sealed class SourceInfo
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}

/// <summary>One Headend channel and what each source resolved it to.</summary>
public sealed class ChannelMappingRow
{
    public string ChannelId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>Gets or sets the match per source id.</summary>
    public Dictionary<string, MappingCell> Sources { get; set; } = new();
}

/// <summary>The source channel one guide resolved a channel to.</summary>
public sealed class MappingCell
{
    /// <summary>Gets or sets the source channel id; "-" for a manual mapping that resolves to nothing.</summary>
    public string? SourceChannelId { get; set; }

    public string? SourceChannelName { get; set; }

    public bool Manual { get; set; }

    public int Programs { get; set; }
}

/// <summary>Request for <c>POST /Headend/Probe</c>.</summary>
public sealed class ProbeBox
{
    public string Url { get; set; } = string.Empty;

    public int WebPort { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    /// <summary>Gets or sets the tuner whose stored password is used when <see cref="Password"/> is empty.</summary>
    public string? TunerId { get; set; }

    public bool UseHttps { get; set; }
}

/// <summary>Answer of <c>POST /Headend/Probe</c>.</summary>
public sealed class ProbeResult
{
    public bool Success { get; set; }

    public string? Error { get; set; }

    public string? Model { get; set; }

    public string? Image { get; set; }

    public string? Webif { get; set; }

    public List<TunerGroup> Tuners { get; set; } = [];

    public List<BouquetItem> Bouquets { get; set; } = [];
}

/// <summary>The receiver's tuners of one type.</summary>
public sealed class TunerGroup
{
    public string Type { get; set; } = string.Empty;

    public int Count { get; set; }

    public int Busy { get; set; }
}

/// <summary>A bouquet on the receiver.</summary>
public sealed class BouquetItem
{
    public string Reference { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool IsRadio { get; set; }
}

/// <summary>Answer of <c>GET /Headend/Status</c>.</summary>
public sealed class StatusResult
{
    public string Version { get; set; } = string.Empty;

    public int OpenSessions { get; set; }

    public string PiconsDirectory { get; set; } = string.Empty;

    public int PiconCount { get; set; }

    public int CustomPiconCount { get; set; }

    public string EpgDirectory { get; set; } = string.Empty;

    public long EpgFreeBytes { get; set; }

    public BoxWatchdogStatus? BoxWatchdog { get; set; }

    public DateTimeOffset? EpgNextSync { get; set; }

    public string? EpgLastError { get; set; }

    public int ServerGuideDays { get; set; }

    public bool AdultPinSet { get; set; }

    public int UpscaleSessions { get; set; }

    public string? ServerFfmpegPath { get; set; }

    public string? ServerFfprobePath { get; set; }

    public List<FeedStatus> Feeds { get; set; } = [];

    public int TunersInUse { get; set; }

    public List<TunerStatus> Tuners { get; set; } = [];

    public Headend.LiveTv.ChannelScanStatus? ChannelScan { get; set; }
}

/// <summary>An open live feed.</summary>
public sealed class FeedStatus
{
    public string Name { get; set; } = string.Empty;

    public int Viewers { get; set; }

    /// <summary>Gets or sets the seconds the feed has been kept warm without viewers, or null.</summary>
    public int? WarmSeconds { get; set; }

    public int OpenSeconds { get; set; }

    public long Bytes { get; set; }
}

/// <summary>One tuner's usage and guide.</summary>
public sealed class TunerStatus
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public int TunerCount { get; set; }

    public int TunersInUse { get; set; }

    public DateTimeOffset? EpgLastSync { get; set; }

    public DateTimeOffset? EpgLastChange { get; set; }

    public int EpgChannels { get; set; }

    public int EpgPrograms { get; set; }

    public long EpgBytes { get; set; }

    public DateTimeOffset? EpgFirst { get; set; }

    public DateTimeOffset? EpgLast { get; set; }
}

/// <summary>One source's channels, for <c>GET /Headend/Channels</c>.</summary>
public sealed class TunerChannels
{
    public string TunerId { get; set; } = string.Empty;

    public string TunerName { get; set; } = string.Empty;

    public bool IsInternet { get; set; }

    public string? Error { get; set; }

    public List<ChannelRow> Channels { get; set; } = [];
}

/// <summary>One channel with its stream decisions.</summary>
public sealed class ChannelRow
{
    public string Id { get; set; } = string.Empty;

    public int Position { get; set; }

    public string BoxName { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool Visible { get; set; }

    public string? HiddenReason { get; set; }

    public bool IsAdult { get; set; }

    public bool AdultDetected { get; set; }

    public string Bouquet { get; set; } = string.Empty;

    public bool IsRadio { get; set; }

    public bool IsHd { get; set; }

    public string Genre { get; set; } = string.Empty;

    public string AutoGenre { get; set; } = string.Empty;

    public string AutoGenreSource { get; set; } = string.Empty;

    public string? HdTwin { get; set; }

    public string? Resolution { get; set; }

    public string? UpscaleTarget { get; set; }

    public string? BurnedSubtitle { get; set; }

    public string? ImageSubtitles { get; set; }

    public bool HasLogo { get; set; }

    public string? Picon { get; set; }

    /// <summary>Gets or sets "manual" or "auto", or null without a picon.</summary>
    public string? PiconSource { get; set; }

    public int EpgPrograms { get; set; }

    public int ExternalPrograms { get; set; }

    public string? StreamUrl { get; set; }

    public bool? StreamAlive { get; set; }

    public string? StreamError { get; set; }

    public string? StreamDuplicateOf { get; set; }
}

/// <summary>Fingerprints of the stored receiver SSH host keys.</summary>
public sealed class BoxHostKeyResult
{
    public string[] Fingerprints { get; set; } = [];
}
