using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Headend.Channels;
using Headend.Epg.External;
using Headend.Licensing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Headend.Api;

/// <summary>External EPG tools: sync status/trigger and the channel matching view.</summary>
[ApiController]
[Route("Headend")]
[Authorize(Policy = "RequiresElevation")]
public sealed class ExternalEpgController : ControllerBase
{
    /// <summary>GET <c>/Headend/Epg/External/Status</c> — run state, last progress, and per-source stats.</summary>
    [HttpGet("Epg/External/Status")]
    public object GetExternalEpgStatus([FromQuery] GetExternalEpgStatus request)
    {
        request ??= new GetExternalEpgStatus();
        var sync = ExternalEpgSync.Instance;
        // Without a sync instance, this reports not running, no progress and an empty source list
        // rather than failing.
        return new ExternalEpgStatus
        {
            Running = sync?.Running ?? false,
            Progress = sync?.Progress,
            Sources = sync?.Status() ?? [],
        };
    }

    /// <summary>POST <c>/Headend/Epg/External/Sync</c> — start a sync run in the background.</summary>
    [HttpPost("Epg/External/Sync")]
    public object PostSyncExternalEpg([FromBody] SyncExternalEpg request)
    {
        request ??= new SyncExternalEpg();

        // The license check comes first, so an unlicensed caller gets the license reason even when
        // sync is not running.
        if (!LicenseGate.AllowsFull)
        {
            return new OperationResult { Success = false, Error = LicenseGate.Reason };
        }

        var sync = ExternalEpgSync.Instance;
        if (sync is null)
        {
            return new OperationResult { Success = false, Error = Localization.L.T("Sincronizarea nu este pornită.", "Synchronization is not running.") };
        }
        if (sync.Running)
        {
            return new OperationResult { Success = false, Error = Localization.L.T("Sincronizarea rulează deja.", "Synchronization is already running.") };
        }

        // The run is fire-and-forget with no cancellation, so it outlives this request. The reply
        // returns at once, and callers follow progress through the Status endpoint.
        _ = Task.Run(() => sync.RunAsync(CancellationToken.None));
        return new OperationResult();
    }

    /// <summary>
    /// GET <c>/Headend/Epg/External/Mappings</c> — the matching view: every source listed,
    /// one row per Headend channel sorted by name, and for each row the source channel each
    /// guide resolved to plus how many programs that guide has for it. "-" = a manual mapping
    /// that resolves to no source channel. Each guide's full channel directory comes along
    /// as the candidate list for every row.
    /// </summary>
    [HttpGet("Epg/External/Mappings")]
    public object GetExternalEpgMappings([FromQuery] GetExternalEpgMappings request)
    {
        request ??= new GetExternalEpgMappings();
        var sync = ExternalEpgSync.Instance;
        var config = Plugin.Instance?.Configuration ?? new PluginConfiguration();
        var result = new ExternalEpgMappings();
        if (sync is null)
        {
            return result;
        }

        var sources = ExternalEpgSync.AllSources(config);
        result.Sources = sources.Select(s => new SourceInfo { Id = s.Id, Name = s.Name }).ToList();

        // Source ids must be unique, because a repeated id makes ToDictionary throw.
        var guides = sources.ToDictionary(s => s.Id, s => ExternalEpgStore.Get(s.Id));
        // Each guide is locked while it is read. The index is built once per source and reused for
        // every row.
        var candidates = guides.ToDictionary(g => g.Key, g => { lock (g.Value) return EpgChannelMatcher.Index(g.Value.Channels); });

        // Per-source full channel directories, sorted by name — the per-cell pick lists.
        foreach (var (id, guide) in guides)
        {
            lock (guide)
            {
                result.SourceChannels[id] = guide.Channels
                    .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        // Rows sort by current culture, case-insensitively. The pick lists above sort ordinally.
        foreach (var channel in sync.TargetChannels(config).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var row = new ChannelMappingRow { ChannelId = channel.Source.Id, Name = channel.Name };
            foreach (var (id, guide) in guides)
            {
                lock (guide)
                {
                    // Both ids compare case-insensitively. A null mapping list counts as no manual
                    // mapping.
                    var manual = config.EpgChannelMappings?.Any(m =>
                        string.Equals(m.ChannelId, channel.Source.Id, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(m.Source, id, StringComparison.OrdinalIgnoreCase)) == true;
                    var resolved = ExternalEpgSync.Resolve(config, id, channel.Source.Id, channel.Name, guide, candidates[id]);
                    row.Sources[id] = new MappingCell
                    {
                        SourceChannelId = resolved?.Id ?? (manual ? "-" : null),
                        SourceChannelName = resolved?.Name,
                        Manual = manual,
                        Programs = resolved is not null && guide.Guides.TryGetValue(resolved.Id, out var g) ? g.Programs.Count : 0,
                    };
                }
            }

            result.Channels.Add(row);
        }

        return result;
    }
}
