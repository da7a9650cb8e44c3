/*
 * Wraps an opened source so that the bytes already read from it, the prebuffer, are replayed
 * before the rest. Stream serves the prebuffer and then Body. Dispose acts once and closes Body
 * and then the owner.
 */
namespace Headend.LiveTv;

/// <summary>Un flux sursa deschis, plus octetii deja cititi din el.</summary>
public sealed class OpenedStream : IDisposable
{
    private readonly IDisposable? _owner;
    private int _disposed;

    public OpenedStream(Stream body, byte[] prebuffer, int prebufferLength, IDisposable? owner)
    {
        Body = body;
        Prebuffer = prebuffer;
        PrebufferLength = prebufferLength;
        _owner = owner;
        // Disposing Stream does not dispose Body or the owner; only this class's Dispose does.
        Stream = new PrebufferedStream(this);
    }

    /// <summary>Restul sursei, dupa prebuffer.</summary>
    public Stream Body { get; }

    /// <summary>Prebuffer-ul, apoi <see cref="Body"/>.</summary>
    public Stream Stream { get; }

    public byte[] Prebuffer { get; private set; }

    public int PrebufferLength { get; private set; }

    /// <summary>
    /// PrebufferedStream keeps its own served count, which is not reset here. A replacement made
    /// after reading began therefore continues at that same count.
    /// </summary>
    public void ReplacePrebuffer(byte[] buffer, int length)
    {
        Prebuffer = buffer;
        PrebufferLength = length;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        Body.Dispose();
        _owner?.Dispose();
    }

    /// <summary>Citeste intai prebuffer-ul, apoi restul sursei.</summary>
    private sealed class PrebufferedStream(OpenedStream source) : Stream
    {
        private int _served;

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// Blocks on the async read.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
            => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // A read never mixes the two sources. With a 1000-byte prebuffer and a 4096-byte
            // buffer, the first read returns 1000 and later reads go to Body. With a 512-byte
            // buffer, reads return 512, then 488, then Body data.
            int left = source.PrebufferLength - _served;
            if (left <= 0)
            {
                return source.Body.ReadAsync(buffer, cancellationToken);
            }

            int take = Math.Min(left, buffer.Length);
            source.Prebuffer.AsMemory(_served, take).CopyTo(buffer);
            _served += take;
            return ValueTask.FromResult(take);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
