using System.Diagnostics;

namespace Headend.Transcode;

/// <summary>ffprobe pe primii octeti ai unui flux.</summary>
public static class StreamProber
{
    public static Task<StreamProfile?> ProbeAsync(FfmpegTools tools, byte[] prebuffer, int length, CancellationToken cancellationToken)
        => throw new NotImplementedException("issue 6");

    public static void TryKill(Process process) => throw new NotImplementedException("issue 6");
}
