namespace Headend.Licensing;

/// <summary>
/// The licence mode the admin countdown badge and plan label are drawn from, and the gauge the
/// sync-pause background service reads each tick.
/// </summary>
public enum LicenseMode
{
    /// <summary>
    /// Value 0, so an unset mode reads as None, not Trial.
    /// </summary>
    None,
    Pending,
    Trial,
    Active,
    PastDue,
    Limited,
    Locked,
}
