/*
 * Live TV option types, where the save request takes its whole option set by inheriting from the
 * base class. Every option is nullable, so each one can be left unset.
 */
namespace Headend.Api;

public sealed class GetLiveTvOptions
{
}

public sealed class SaveLiveTvOptions : HeadendLiveTvOptions
{
}

public class HeadendLiveTvOptions
{
    public int? GuideDays
    {
        get;
        set;
    }

    public int? BufferLimitInMinutes
    {
        get;
        set;
    }

    public int? PrePaddingSeconds
    {
        get;
        set;
    }

    public int? PostPaddingSeconds
    {
        get;
        set;
    }

    public string? RecordingPostProcessor
    {
        get;
        set;
    }

    public string? RecordingPostProcessorArguments
    {
        get;
        set;
    }
}
