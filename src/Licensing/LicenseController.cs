/*
 * Request and response shapes for the license endpoints: request bodies for trial, checkout and
 * key activation, field-less types for the other actions, LicenseFlowResult for flow outcomes and
 * LicenseStatusDto for the status view.
 */
using System;
using System.Collections.Generic;

namespace Headend.Licensing;

/// <summary>Cererea statusului licenței curente.</summary>
public sealed class GetLicenseStatus;

public sealed class PostLicenseTrial
{
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// A trial defaults to the "monthly" plan on the "jf-bundle" product, while a checkout defaults
    /// to "jf-headend". A caller that omits these fields gets different products from the two
    /// requests.
    /// </summary>
    public string Plan { get; set; } = "monthly";

    public string PlanProduct { get; set; } = "jf-bundle";

    public string Locale { get; set; } = "en";
}

public sealed class PostLicenseCheckout
{
    public string Email { get; set; } = string.Empty;

    public string Kind { get; set; } = "monthly";

    public string Product { get; set; } = "jf-headend";

    /// <summary>Limba UI (implicit "en").</summary>
    public string Locale { get; set; } = "en";
}

public sealed class PostLicenseActivate
{
    public string Key { get; set; } = string.Empty;
}

public sealed class PostLicenseCheck;

public sealed class PostLicenseDeactivate;

public sealed class PostLicenseClaim;

public sealed class PostLicenseRollback;

public sealed class PostLicenseUpdate;

public sealed class PostLicenseForget;

public sealed class LicenseFlowResult
{
    public string Status { get; set; } = string.Empty;

    public string? CheckoutUrl { get; set; }

    public string? Message { get; set; }

    public Dictionary<string, string[]>? Errors { get; set; }
}

public sealed class LicenseStatusDto
{
    public string Mode { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    public bool AllowsFull { get; set; }

    public string? Cause { get; set; }

    public string? KeyMasked { get; set; }

    public string? Kind { get; set; }

    public string? Status { get; set; }

    public DateTimeOffset? ExpiresAt { get; set; }

    public DateTimeOffset? GraceUntil { get; set; }

    public DateTimeOffset? UpdatesUntil { get; set; }

    public DateTimeOffset? LastCheckAt { get; set; }

    public DateTimeOffset? LastCheckOkAt { get; set; }

    public string? LastError { get; set; }

    public string? CheckoutUrl { get; set; }

    public bool ClaimPending { get; set; }

    /// <summary>
    /// Defaults to "jf-headend", the same default as PostLicenseCheckout.Product.
    /// </summary>
    public string Product { get; set; } = "jf-headend";

    /// <summary>
    /// Set from LicenseConfig.PluginVersion each time an instance is created, and it keeps that
    /// value unless a caller assigns another.
    /// </summary>
    public string PluginVersion { get; set; } = LicenseConfig.PluginVersion;

    /// <summary>Ultima versiune publicată.</summary>
    public string? LatestVersion { get; set; }

    public bool UpdateAvailable { get; set; }

    public bool LatestDownloadAllowed { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public string[] Products { get; set; } = [];

    public string? LockedRunning { get; set; }

    /// <summary>Versiunea dinainte de ultima actualizare.</summary>
    public string? RollbackVersion { get; set; }

    public bool RollbackAllowed { get; set; }

    public string? LatestReason { get; set; }

    public string? ActionError { get; set; }

    /// <summary>
    /// This is nullable, so "not set" is distinct from false, unlike AutoSendLogs.
    /// </summary>
    public bool? AutoUpdate { get; set; }

    /// <summary>
    /// Both links have fixed defaults, while UpgradeUrl and CheckoutUrl stay null until assigned.
    /// </summary>
    public string AccountUrl { get; set; } = "https://taldero.works/account";

    public string PricingUrl { get; set; } = "https://taldero.works/pricing";

    public string? UpgradeUrl { get; set; }

    public string? LastAction { get; set; }

    public bool AutoSendLogs { get; set; }

    public DateTimeOffset? LastLogUploadAt { get; set; }
}
