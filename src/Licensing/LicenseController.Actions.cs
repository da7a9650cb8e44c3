/*
 * HTTP endpoints under Headend/License behind the RequiresElevation policy, which reach the
 * licence client of the running LicenseEntryPoint. Status is read locally from the client's state
 * and judged by LicenseGate. Each licence flow is handed to FlowAsync under its own name. Forget
 * clears the client and builds its own answer.
 */
using Headend.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Headend.Licensing;

/// <summary>Pagina Licență: statusul și cererile către serverul de licențe.</summary>
[ApiController]
[Route("Headend")]
[Authorize(Policy = "RequiresElevation")]
public sealed class LicenseController : ControllerBase
{
    /// <summary>
    /// Looked up on every request rather than cached, so the controller only works once
    /// LicenseEntryPoint.StartAsync has set Instance; before then each action fails with
    /// InvalidOperationException and its localized message.
    /// </summary>
    private static LicenseClient Client => (LicenseEntryPoint.Instance
        ?? throw new InvalidOperationException(L.T("Licențierea nu a pornit.", "Licensing has not started."))).Client;

    [HttpGet("License/Status")]
    public LicenseStatusDto GetLicenseStatus([FromQuery] GetLicenseStatus? request)
    {
        // The state is read once, so every field of the answer comes from one snapshot, even if a
        // periodic check replaces the client's state in the meantime.
        LicenseClient client = Client;
        LicenseClientState state = client.State;
        return new LicenseStatusDto
        {
            Mode = state.Mode.ToString(),
            AllowsFull = LicenseGate.Allows(state, DateTimeOffset.UtcNow),
            Reason = LicenseGate.ReasonFor(state, DateTimeOffset.UtcNow),
            KeyMasked = state.KeyMasked,
            ExpiresAt = state.ExpiresAt,
            GraceUntil = state.GraceUntil,
            LastCheckAt = state.LastCheckAt,
            LastError = state.LastError,
            ServerId = client.ServerId,
            AutoSendLogs = state.AutoSendLogs,
            LastLogUploadAt = state.LastLogUploadAt,
        };
    }

    [HttpPost("License/Trial")]
    public Task<LicenseFlowResult> PostLicenseTrial([FromBody] PostLicenseTrial? request)
    {
        // A missing body becomes an empty request, so the flow still runs and sends each field as
        // null instead of failing here.
        request ??= new PostLicenseTrial();
        return Client.FlowAsync("trial", new()
        {
            ["email"] = request.Email, ["plan"] = request.Plan, ["planProduct"] = request.PlanProduct, ["locale"] = request.Locale,
        });
    }

    [HttpPost("License/Checkout")]
    public Task<LicenseFlowResult> PostLicenseCheckout([FromBody] PostLicenseCheckout? request)
    {
        request ??= new PostLicenseCheckout();
        // The checkout flow gets the same shape of parameters as the trial, with kind and product
        // in place of plan and planProduct.
        return Client.FlowAsync("checkout", new()
        {
            ["email"] = request.Email, ["kind"] = request.Kind, ["product"] = request.Product, ["locale"] = request.Locale,
        });
    }

    /// <summary>
    /// With no body the key is sent as null; the server side of the flow decides what that means.
    /// </summary>
    [HttpPost("License/Activate")]
    public Task<LicenseFlowResult> PostLicenseActivate([FromBody] PostLicenseActivate? request)
        => Client.FlowAsync("activate", new() { ["key"] = request?.Key });

    /// <summary>
    /// The request objects of this and the following actions carry nothing that is read; only the
    /// flow name goes to the client.
    /// </summary>
    [HttpPost("License/Check")]
    public Task<LicenseFlowResult> PostLicenseCheck([FromBody] PostLicenseCheck? request) => Client.FlowAsync("check");

    [HttpPost("License/Deactivate")]
    public Task<LicenseFlowResult> PostLicenseDeactivate([FromBody] PostLicenseDeactivate? request) => Client.FlowAsync("deactivate");

    [HttpPost("License/Claim")]
    public Task<LicenseFlowResult> PostLicenseClaim([FromBody] PostLicenseClaim? request) => Client.FlowAsync("claim");

    [HttpPost("License/Rollback")]
    public Task<LicenseFlowResult> PostLicenseRollback([FromBody] PostLicenseRollback? request) => Client.FlowAsync("rollback");

    [HttpPost("License/Update")]
    public Task<LicenseFlowResult> PostLicenseUpdate([FromBody] PostLicenseUpdate? request) => Client.FlowAsync("update");

    [HttpPost("License/Forget")]
    public LicenseFlowResult PostLicenseForget([FromBody] PostLicenseForget? request)
    {
        Client.Forget();
        return new LicenseFlowResult
        {
            Status = "ok",
            Message = L.T("Cheia și starea licenței au fost șterse de pe acest server.", "The licence key and state were removed from this server."),
        };
    }
}
