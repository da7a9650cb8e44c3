/*
 * A PIN-setting request whose PIN starts empty, and a result with a success flag and an optional
 * error.
 */
namespace Headend.Api;

public sealed class SetAdultPin
{
    public string Pin { get; set; } = string.Empty;
}

public sealed class SetPinResult
{
    public bool Success { get; set; }

    public string? Error { get; set; }
}
