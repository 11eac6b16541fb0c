/*
 * Wraps a stream and forwards reads, writes and flushes to it. Disposing the wrapper leaves the
 * inner stream open, because Stream's own Dispose knows nothing of it, so code that disposes what
 * it is handed cannot close a stream that another part still needs.
 */
namespace Zip;

/// <summary>Verbergt Dispose, voor als een ander deel van het programma de stroom bezit en zelf dicht wil maken.</summary>
internal sealed class NietSluiten(Stream binnen) : Stream
{
    public override bool CanRead => binnen.CanRead;
    /// <summary>
    /// Reports no seeking even when the inner stream can seek, and refuses Position, Seek and
    /// SetLength.
    /// </summary>
    public override bool CanSeek => false;
    public override bool CanWrite => binnen.CanWrite;
    public override long Length => binnen.Length;
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => binnen.Flush();
    public override int Read(byte[] buffer, int offset, int count) => binnen.Read(buffer, offset, count);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => binnen.Write(buffer, offset, count);
    public void Write(ReadOnlySpan<byte> buffer) => binnen.Write(buffer);
}
