using System;
using System.Linq;
using System.Threading.Tasks;
using Headend.Channels;
using Headend.Iptv;
using Headend.Platform;
using MediaBrowser.Controller.LiveTv;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Headend.Api;

/// <summary>Request for GET <c>/Headend/Iptv/Status</c>.</summary>
public sealed class GetIptvStatus
{
}

/// <summary>State of the IPTV list: settings, run state and channel counts.</summary>
public sealed class IptvStatus
{
    /// <summary>Gets or sets a value indicating whether the IPTV list is enabled.</summary>
    public bool Enabled { get; set; }

    /// <summary>Gets or sets a value indicating whether a refresh is in progress.</summary>
    public bool Running { get; set; }

    /// <summary>Gets or sets the last progress line, or null before any run.</summary>
    public string? Progress { get; set; }

    /// <summary>Gets or sets a value indicating whether the IPTV Live TV source is registered.</summary>
    public bool TunerAdded { get; set; }

    /// <summary>Gets or sets the number of channels in the list.</summary>
    public int Channels { get; set; }

    /// <summary>Gets or sets the number of channels found alive.</summary>
    public int Alive { get; set; }

    /// <summary>Gets or sets the number of channels found dead.</summary>
    public int Dead { get; set; }

    /// <summary>Gets or sets the number of channels that duplicate another.</summary>
    public int Duplicates { get; set; }

    /// <summary>Gets or sets the number of visible channels.</summary>
    public int Visible { get; set; }

    /// <summary>Gets or sets when the list was last fetched.</summary>
    public DateTimeOffset? Fetched { get; set; }

    /// <summary>Gets or sets the last error, if any.</summary>
    public string? LastError { get; set; }
}

/// <summary>Request for POST <c>/Headend/Iptv/Refresh</c>.</summary>
public sealed class RefreshIptv
{
}

/// <summary>Request for POST <c>/Headend/Iptv/AddTuner</c>.</summary>
public sealed class AddIptvTuner
{
}

/// <summary>IPTV list status/refresh plus adding the "Headend IPTV" Live TV source.</summary>
[ApiController]
[Route("Headend")]
[Authorize(Policy = "RequiresElevation")]
public sealed class IptvController : ControllerBase
{
    private readonly ILiveTvManager _liveTvManager;
    private readonly ITunerHostManager _tunerHosts;

    /// <summary>Sets the dependencies.</summary>
    /// <param name="liveTvManager">Live TV manager.</param>
    /// <param name="tunerHosts">Tuner host manager.</param>
    public IptvController(ILiveTvManager liveTvManager, ITunerHostManager tunerHosts)
    {
        _liveTvManager = liveTvManager;
        _tunerHosts = tunerHosts;
    }

    /// <summary>GET <c>/Headend/Iptv/Status</c> — enabled/running, counts, last error.</summary>
    [HttpGet("Iptv/Status")]
    public object GetIptvStatus([FromQuery] GetIptvStatus request)
    {
        request ??= new GetIptvStatus();
        var config = Plugin.Instance?.Configuration ?? new PluginConfiguration();
        // Read the catalog once so every count below comes from the same data object.
        var data = IptvCatalog.Data;

        return new IptvStatus
        {
            Enabled = config.IptvEnabled,
            Running = IptvSync.Instance?.Running ?? false,
            Progress = IptvSync.Instance?.Progress,
            TunerAdded = LiveTvSources.GetTunerHostInfos(_liveTvManager, "headend-iptv").Count > 0,
            Channels = data.Channels.Count,
            Alive = data.Channels.Count(c => c.Alive == true),
            Dead = data.Channels.Count(c => c.Alive == false),
            Duplicates = data.Channels.Count(c => c.DuplicateOf is not null),
            Visible = IptvCatalog.Resolve(config).Count(c => c.Visible),
            Fetched = data.Fetched,
            LastError = data.LastError,
        };
    }

    /// <summary>POST <c>/Headend/Iptv/Refresh</c> — start a refresh in the background.</summary>
    [HttpPost("Iptv/Refresh")]
    public object PostRefreshIptv([FromBody] RefreshIptv request)
    {
        request ??= new RefreshIptv();

        if (!Licensing.LicenseGate.AllowsFull)
        {
            return new OperationResult { Success = false, Error = Licensing.LicenseGate.Reason };
        }

        var sync = IptvSync.Instance;
        // A missing instance and a run already in progress are refused with different messages.
        if (sync is null || sync.Running)
        {
            return new OperationResult
            {
                Success = false,
                Error = sync is null ? Localization.L.T("Actualizarea nu este pornită.", "The update is not running.") : Localization.L.T("Actualizarea rulează deja.", "The update is already running."),
            };
        }

        // The refresh runs in the background with no cancellation and outlives this request.
        // Progress is read back through the Status endpoint.
        _ = Task.Run(() => sync.RunAsync(CancellationToken.None));
        return new OperationResult();
    }

    /// <summary>
    /// POST <c>/Headend/Iptv/AddTuner</c> — add the "Headend IPTV" Live TV source if it is not
    /// registered yet.
    /// </summary>
    [HttpPost("Iptv/AddTuner")]
    public async Task<object> PostAddIptvTuner([FromBody] AddIptvTuner request)
    {
        request ??= new AddIptvTuner();
        // The source is saved only when no "headend-iptv" host is registered, so repeated calls
        // add no duplicate. The same result comes back whether or not one was added.
        if (LiveTvSources.GetTunerHostInfos(_liveTvManager, "headend-iptv").Count == 0)
        {
            await _tunerHosts.SaveTunerHost(IptvTunerHost.CreateDefaultConfiguration(), true)
                .ConfigureAwait(false);
        }

        return new OperationResult();
    }
}
