using System;
using Headend.Monitoring;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Headend.Api;

/// <summary>Headend history for the admin UI: channel starts, system samples and recent alerts.</summary>
[ApiController]
[Route("Headend")]
[Authorize(Policy = "RequiresElevation")]
public sealed class MonitoringController : ControllerBase
{
    /// <summary>GET <c>/Headend/History</c> — channel starts, host samples and the last 24 hours of alerts.</summary>
    [HttpGet("History")]
    public object GetHistory([FromQuery] GetHistory request)
    {
        request ??= new GetHistory();
        var data = HeadendHistory.Snapshot();
        // Starts and samples are whatever the history snapshot holds. Only alerts are cut to the
        // last 24 hours.
        return new HistoryResult { Starts = data.Starts, Samples = data.Samples, Alerts = HeadendAlerts.Latest(TimeSpan.FromHours(24)) };
    }
}
