namespace Headend.LiveTv;

/// <summary>Un flux sursa deschis, plus octetii deja cititi din el.</summary>
public sealed class OpenedStream : IDisposable
{
    public OpenedStream(Stream body, byte[] prebuffer, int prebufferLength, IDisposable? owner) => throw new NotImplementedException("issue 6");

    public Stream Body => throw new NotImplementedException("issue 6");

    public Stream Stream => throw new NotImplementedException("issue 6");

    public byte[] Prebuffer => throw new NotImplementedException("issue 6");

    public int PrebufferLength => throw new NotImplementedException("issue 6");

    public void ReplacePrebuffer(byte[] buffer, int length) => throw new NotImplementedException("issue 6");

    public void Dispose() => throw new NotImplementedException("issue 6");
}
