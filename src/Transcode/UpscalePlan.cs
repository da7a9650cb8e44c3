namespace Headend.Transcode;

/// <summary>Ce face upscalerul pentru un canal: dimensiunea tinta, dublarea cadrelor, bitrate, deinterlace, subtitrarea arsa.</summary>
public sealed record UpscalePlan(
    int Width,
    int Height,
    bool DoubleFrameRate,
    int BitrateKbps,
    bool Deinterlace,
    SubtitleTrack? Subtitle,
    bool Upscaled);
