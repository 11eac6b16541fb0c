/*
 * Passes every write through to the inner stream and then reports how many bytes went through, so
 * a caller can follow progress while output is produced. It is write-only and has no position or
 * length of its own.
 */
namespace Zip;

/// <summary>Telt hoeveel bytes eroverheen gaan en geeft de teller door.</summary>
internal sealed class TelSchrijver : Stream
{
    private readonly Stream _binnen;
    private readonly Action<int> _geschreven;
    public TelSchrijver(Stream binnen, Action<int> geschreven) { _binnen = binnen; _geschreven = geschreven; }
    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => _binnen.Flush();
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    /// <summary>
    /// Routes the array overload into the span overload, so each write is counted exactly once
    /// whichever overload the caller uses.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
    /// <summary>
    /// The callback runs only after the inner write returns, so a write that throws is not counted.
    /// </summary>
    public void Write(ReadOnlySpan<byte> buffer) { _binnen.Write(buffer); _geschreven(buffer.Length); }
}
