/*
 * The streams around ZipCrypto: one that writes the 12-byte encrypted header and then encrypts
 * everything written after it, one that decrypts what is read, and a read-only view of the next
 * n bytes of another stream, so a reader cannot run past one entry's data.
 */
using System.Security.Cryptography;

namespace Zip;

/// <summary>Versleutelt wat erdoor geschreven wordt met ZipCrypto.</summary>
sealed class ZipCryptoSchrijver(Stream uit, ZipCrypto sleutels) : Stream
{
  /// <summary>De versleutelde kop van twaalf bytes: elf willekeurige en als laatste de controlebyte.</summary>
  public void Kop(byte controle)
  {
    var kop = RandomNumberGenerator.GetBytes(12);
    kop[11] = controle;
    Write(kop, 0, kop.Length);
  }
  public override void Write(byte[] buffer, int offset, int count)
  {
    var code = new byte[count];
    for (int i = 0; i < count; i++)
      code[i] = sleutels.Versleutel(buffer[offset + i]);
    uit.Write(code, 0, count);
  }
  protected override void Dispose(bool disposing) { if (disposing) uit.Dispose(); base.Dispose(disposing); }
  public override bool CanRead => false;
  public override bool CanSeek => false;
  public override bool CanWrite => true;
  public override long Length => throw new NotSupportedException();
  public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
  public override void Flush() => uit.Flush();
  public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
  public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
  public override void SetLength(long value) => throw new NotSupportedException();
}

/// <summary>Ontsleutelt wat erdoorheen gelezen wordt met ZipCrypto.</summary>
sealed class ZipCryptoLezer(Stream bron, ZipCrypto sleutels) : Stream
{
  public override int Read(byte[] buffer, int offset, int count)
  {
    int n = bron.Read(buffer, offset, count);
    for (int i = 0; i < n; i++)
      buffer[offset + i] = sleutels.Ontsleutel(buffer[offset + i]);
    return n;
  }
  public override bool CanRead => true;
  public override bool CanSeek => false;
  public override bool CanWrite => false;
  public override long Length => throw new NotSupportedException();
  public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
  public override void Flush() { }
  public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
  public override void SetLength(long value) => throw new NotSupportedException();
  public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}

/// <summary>Alleen de volgende <c>lengte</c> bytes van een stroom, om te lezen; sluit de stroom zelf niet.</summary>
sealed class BeperkteStroom(Stream bron, long lengte) : Stream
{
  long _nog = lengte;
  public override int Read(byte[] buffer, int offset, int count)
  {
    int n = bron.Read(buffer, offset, (int)Math.Min(count, _nog));
    _nog -= n;
    return n;
  }
  public override bool CanRead => true;
  public override bool CanSeek => false;
  public override bool CanWrite => false;
  public override long Length => lengte;
  public override long Position { get => lengte - _nog; set => throw new NotSupportedException(); }
  public override void Flush() { }
  public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
  public override void SetLength(long value) => throw new NotSupportedException();
  public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
