using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.LiveTv;

namespace Headend.LiveTv;

public partial class HeadendTunerHost
{
    private Task<ILiveStream> OpenHeadendStreamAsync(TunerHostInfo tuner, ChannelInfo tunerChannel, Action<string> reportMode, CancellationToken cancellationToken)
        => throw new NotImplementedException("issue 6");
}
