namespace Headend.LiveTv;

/// <summary>Transformarea fluxului (upscale) a esuat.</summary>
public sealed class TransformFailedException : Exception
{
    public TransformFailedException(string message)
        : base(message)
    {
    }
}
