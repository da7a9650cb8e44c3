using MediaBrowser.Model.LiveTv;

namespace Headend.Channels;

/// <summary>Lista de canale a fiecarui tuner, citita din buchetele alese.</summary>
public static class ChannelCatalog
{
    public static IReadOnlyList<BoxChannel> Get(string? tunerId) => throw new NotImplementedException("issue 5");

    public static Task<IReadOnlyList<BoxChannel>> RefreshAsync(TunerHostInfo tuner, CancellationToken cancellationToken) => throw new NotImplementedException("issue 5");
}
