using MediaBrowser.Controller;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Dto;
using Microsoft.Extensions.Logging;

namespace Headend.LiveTv;

/// <summary>Fluxul live predat lui Jellyfin, citit dintr-un LiveFeed.</summary>
internal sealed class HeadendLiveStream : ILiveStream
{
    public HeadendLiveStream(LiveFeed feed, MediaSourceInfo mediaSource, string tunerId, IMediaSourceManager mediaSourceManager,
        IServerApplicationHost appHost, ILogger logger, Func<PluginConfiguration> settings) => throw new NotImplementedException("issue 6");

    public int ConsumerCount { get; set; }

    public string OriginalStreamId { get; set; } = string.Empty;

    public string TunerHostId => throw new NotImplementedException("issue 6");

    public bool EnableStreamSharing => throw new NotImplementedException("issue 6");

    public MediaSourceInfo MediaSource { get; set; } = null!;

    public string UniqueId => throw new NotImplementedException("issue 6");

    public Task Open(CancellationToken openCancellationToken) => throw new NotImplementedException("issue 6");

    public Task Close() => throw new NotImplementedException("issue 6");

    public Stream GetStream() => throw new NotImplementedException("issue 6");

    public void Dispose() => throw new NotImplementedException("issue 6");
}
