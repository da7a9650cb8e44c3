using Headend.Channels;

namespace Headend.Epg.External;

public sealed partial class ExternalEpgSync
{
    private Task<bool> SyncSourceAsync(IEpgSource source, int days, List<ResolvedChannel> channels, PluginConfiguration settings, CancellationToken cancellationToken)
        => throw new NotImplementedException("issue 8");
}
