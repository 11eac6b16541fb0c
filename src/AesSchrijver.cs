/*
 * A write-only stream that encrypts with AES in counter mode and writes the ciphertext straight to
 * _uit, feeding the same bytes into an HMAC-SHA1. Keystream is made in batches by encrypting
 * consecutive counter blocks in one ECB call. The unused tail of the last block is kept in
 * _stroom, with _gebruikt marking how much of it is spent. Code returns ten bytes of the MAC and
 * resets it, so it belongs after the last Write. Disposing releases the AES and HMAC objects but
 * not _uit.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Zip;

sealed class AesSchrijver : Stream
{
  // Versleutelt met AES in tellermodus, zoals WinZip-AES het wil: de teller
  // telt little-endian op vanaf één, en de HMAC-SHA1 gaat over de versleutelde
  // bytes.

  void Volgende(Span<byte> blok)
  {
    // Little-endian ophogen: het eerste byte is het laagste; loopt een byte
    // over naar nul, dan telt het volgende er één bij.
    for (int i = 0; i < 16; i++)
      if (++_teller[i] is not 0)
        break;
    // The increment comes before the copy, so the initial all-zero counter is never used and the
    // first block gets counter 1.
    _teller.CopyTo(blok);
  }

  readonly Stream _uit;
  readonly System.Security.Cryptography.Aes _aes;
  readonly IncrementalHash _hmac;
  /// <summary>
  /// This holds the last counter value handed out.
  /// </summary>
  readonly byte[] _teller = new byte[16];
  byte[] _stroom = new byte[16];
  /// <summary>
  /// A value of 16 means no keystream is left over, so the first Write generates fresh blocks.
  /// </summary>
  int _gebruikt = 16;
  byte[] _werk = new byte[65536];
  /// <summary>
  /// These buffers for counter blocks and keystream are reused and only grow.
  /// </summary>
  byte[] _tellers = [];
  byte[] _sleutelstroom = [];

  public AesSchrijver(Stream uit, byte[] sleutel, byte[] echtheid) {
    _uit = uit;
    _aes = System.Security.Cryptography.Aes.Create();
    _aes.Key = sleutel;
    _aes.Mode = CipherMode.ECB;
    _aes.Padding = PaddingMode.None;
    _hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA1, echtheid);
  }
  public override void Write(byte[] buffer, int offset, int count) =>
    Write(buffer.AsSpan(offset, count));
  public void Write(ReadOnlySpan<byte> data)
  {
    // De stroom wordt per groep codeblokken tegelijk uitgerekend: per groep één
    // versleuteling, in plaats van per zestien bytes.
    while (data.Length > 0) {
      // The extra 16 bytes of room make sure the whole input fits, so the loop normally finishes
      // in one pass. Empty input writes and hashes nothing.
      if (_werk.Length < data.Length + 16)
        _werk = new byte[Math.Max(data.Length + 16, _werk.Length * 2)];
      int i = 0; int rest;
      // Eerst de rest van het vorige blok sleutelstroom opgebruiken.
      while (_gebruikt < 16 && i < data.Length) {
        _werk[i] = (byte)(data[i++] ^ _stroom[_gebruikt++]);}
      if ((rest = data.Length - i) > 0) {
        // The remaining bytes are rounded up to whole blocks; 40 bytes give 3 blocks, 48 bytes of
        // keystream.
        int blokken = (rest + 15) / 16; int lengte = blokken * 16;
        if (_tellers.Length < lengte)
          _tellers = new byte[lengte];
        if (_sleutelstroom.Length < lengte)
          _sleutelstroom = new byte[lengte];
        for (int j = 0; j < blokken; j++)
          Volgende(_tellers.AsSpan(j * 16, 16));
        // Encrypting the counter blocks with ECB produces the CTR keystream, with one call for all
        // blocks.
        using (var ecb = _aes.CreateEncryptor()) ecb.TransformBlock(_tellers, 0, lengte, _sleutelstroom, 0);
        Xor(data[i..(i + rest)], _sleutelstroom.AsSpan(0, rest), _werk.AsSpan(i, rest));
        // Het laatste blok sleutelstroom bewaren we voor de volgende aanroep.
        _sleutelstroom.AsSpan(lengte - 16, 16).CopyTo(_stroom);
        // With rest 40 and lengte 48, 8 keystream bytes stay unused, so _gebruikt becomes 8 and
        // the next Write starts at _stroom[8]. A multiple of 16 leaves 16, meaning nothing is left.
        _gebruikt = 16 - (lengte - rest);
        i += rest;
      }
      // The MAC takes the ciphertext in the same order it is written out.
      _hmac.AppendData(_werk, 0, i);
      _uit.Write(_werk, 0, i);
      data = data[i..];
    }
  }
  static void Xor(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, Span<byte> uit)
  {
    // The vector width depends on the machine; any tail shorter than one vector is handled byte by
    // byte.
    int i = 0, breedte = Vector<byte>.Count;
    for (; i + breedte <= a.Length; i += breedte)
    {
      var v = MemoryMarshal.Read<Vector<byte>>(a[i..]) ^ MemoryMarshal.Read<Vector<byte>>(b[i..]);
      MemoryMarshal.Write(uit[i..], ref v);
    }
    for (; i < a.Length; i++)
      uit[i] = (byte)(a[i] ^ b[i]);
  }
  /// <summary>
  /// Because the hash is reset, a second call would only cover later writes.
  /// </summary>
  public byte[] Code() => _hmac.GetHashAndReset().AsSpan(0, 10).ToArray();
  protected override void Dispose(bool disposing)
  {
    if (disposing)
    {
      _aes.Dispose();
      _hmac.Dispose();
    }
    base.Dispose(disposing);
  }

  public override bool CanRead => false;
  public override bool CanSeek => false;
  public override bool CanWrite => true;
  public override long Length => throw new NotSupportedException();
  public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
  /// <summary>
  /// Write passes every byte on immediately, so there is nothing of its own to flush.
  /// </summary>
  public override void Flush() => _uit.Flush();
  public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
  public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
  public override void SetLength(long value) => throw new NotSupportedException();
}
