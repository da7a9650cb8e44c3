/*
 * Lets a signed-in user see, unlock and relock adult-channel protection. The user is found from
 * the "Jellyfin-UserId" claim through the user manager, and a missing or unknown user gets 401.
 * Unlock attempts, lock state and lockouts are all held by the shared AdultGuard instance, which
 * every endpoint except the anonymous page uses.
 */
using Headend.Adult;
using Headend.Localization;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using User = Jellyfin.Database.Implementations.Entities.User;

namespace Headend.Api;

/// <summary>
/// Deblocarea canalelor pentru adulti de catre utilizatorul conectat: pagina, starea, PIN-ul si blocarea la loc.
/// </summary>
[ApiController]
[Route("Headend")]
public sealed class UnlockController : ControllerBase
{
    private readonly IUserManager _userManager;

    public UnlockController(IUserManager userManager)
    {
        _userManager = userManager;
    }

    /// <summary>GET <c>/Headend/Unlock</c> — pagina unde utilizatorul introduce PIN-ul.</summary>
    [HttpGet("Unlock")]
    [AllowAnonymous]
    public ActionResult GetUnlockPage()
        => TvPageController.EmbeddedPage(this, "Headend.Web.unlock.html", "Pagina de deblocare lipseste din plugin.");

    /// <summary>GET <c>/Headend/Unlock/Status</c> — starea protectiei pentru utilizatorul conectat.</summary>
    [HttpGet("Unlock/Status")]
    [Authorize]
    public ActionResult<UnlockStatus> GetStatus()
        => CurrentUser() is { } user ? Status(user) : Unauthorized();

    /// <summary>POST <c>/Headend/Unlock</c> — deblocheaza cu PIN-ul dat.</summary>
    [HttpPost("Unlock")]
    [Authorize]
    public ActionResult<UnlockResult> PostUnlock([FromBody] UnlockAdult? request)
        => CurrentUser() is { } user ? Guard.TryUnlock(user, request?.Pin?.Trim() ?? string.Empty) : Unauthorized();

    /// <summary>POST <c>/Headend/Unlock/Lock</c> — blocheaza la loc canalele pentru utilizatorul conectat.</summary>
    [HttpPost("Unlock/Lock")]
    [Authorize]
    public ActionResult<UnlockStatus> PostLock()
    {
        // If the user cannot be resolved, nothing is locked.
        if (CurrentUser() is not { } user)
            return Unauthorized();
        // Locking happens before the status is built, so the response already shows no
        // UnlockedUntil.
        Guard.Lock(user);
        return Status(user);
    }

    /// <summary>
    /// This throws when protection is not running, so the status, unlock and lock endpoints fail
    /// instead of reporting an unprotected state.
    /// </summary>
    private static AdultGuard Guard => AdultGuard.Instance
        ?? throw new InvalidOperationException(L.T("Protecția canalelor pentru adulți nu este pornită.", "Adult channel protection is not running."));

    /// <summary>
    /// A missing claim or a value that is not a GUID gives null without calling the user manager.
    /// </summary>
    private User? CurrentUser()
        => Guid.TryParse(User.FindFirst("Jellyfin-UserId")?.Value, out var id) ? _userManager.GetUserById(id) : null;

    /// <summary>
    /// ProtectionEnabled and PinSet are global settings; the other fields are per user, and
    /// UnlockedUntil is null while the user is locked.
    /// </summary>
    private static UnlockStatus Status(User user) => new()
    {
        UserName = user.Username,
        ProtectionEnabled = AdultGuard.ProtectionEnabled,
        PinSet = AdultGuard.PinSet,
        CanUnlock = Guard.CanUnlock(user),
        UnlockedUntil = Guard.IsUnlocked(user.Id, out var until) ? until : null,
        LockedOutUntil = Guard.LockedOutUntil(user.Id),
    };
}

/// <summary>Cererea pentru <c>POST /Headend/Unlock</c>.</summary>
public sealed class UnlockAdult
{
    public string Pin { get; set; } = string.Empty;
}

/// <summary>Starea protectiei pentru utilizatorul conectat.</summary>
public sealed class UnlockStatus
{
    public string UserName { get; set; } = string.Empty;

    public bool ProtectionEnabled { get; set; }

    public bool PinSet { get; set; }

    public bool CanUnlock { get; set; }

    public DateTimeOffset? UnlockedUntil { get; set; }

    public DateTimeOffset? LockedOutUntil { get; set; }
}
