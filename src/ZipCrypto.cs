/*
 * Implements the traditional zip cipher. Three 32-bit keys start at fixed values and are mixed
 * with each password byte through Bij. Each data byte is then XORed with a byte derived from _k2,
 * and afterwards the keys are updated with the plaintext byte. Bytes must therefore pass strictly
 * in order, and one instance serves one stream in one direction.
 */
namespace Zip;

// De oude, zwakke zipversleuteling met drie sleutels van 32 bits.
sealed class ZipCrypto
{
  // De CRC-32-tabel waarmee de sleutels worden bijgewerkt.
  static uint[] MaakTabel()
  {
    uint[] t = new uint[256];
    for (uint i = 0; i < 256; i++)
    {
      uint c = i;
      for (int j = 0; j < 8; j++)
        c = (c & 1) is not 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
      t[i] = c;
    }
    return t;
  }
  static readonly uint[] Tabel = MaakTabel();
  /// <summary>
  /// One byte of a CRC-32 update, done with a single table lookup.
  /// </summary>
  static uint Crc(uint crc, byte b) => Tabel[(int)(crc ^ b) & 0xff] ^ (crc >> 8);

  public static ZipCrypto Sleutels(string wachtwoord)
  {
    // Het wachtwoord gaat in de OEM-codetabel, zoals de oude zipprogramma's
    // het deden; lukt dat niet, dan in Latin-1.
    System.Text.Encoding codering;
    // The result depends on the current culture. If looking up that code page throws, Latin-1 is
    // used instead.
    try { codering = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
    catch { codering = System.Text.Encoding.Latin1; }
    ZipCrypto z = new();
    foreach (byte b in codering.GetBytes(wachtwoord))
      z.Bij(b);
    return z;
  }
  void Bij(byte b)
  {
    _k0 = Crc(_k0, b);
    // Only the low byte of _k0 is added, and uint arithmetic wraps modulo 2^32.
    _k1 = (_k1 + (byte)_k0) * 134775813 + 1;
    _k2 = Crc(_k2, (byte)(_k1 >> 24));
  }
  byte Sleutelbyte()
  {
    // Only the low 16 bits of _k2 are used, with bit 1 forced on before the multiply.
    ushort t = (ushort)(_k2 | 2u);
    return (byte)(t * (t ^ 1) >> 8);
  }
  uint _k0 = 305419896, _k1 = 591751049, _k2 = 878082192;
  // Versleutelen en ontsleutelen werken de sleutels bij met de
  // onversleutelde byte.
  public byte Versleutel(byte p)
  {
    byte c = (byte)(p ^ Sleutelbyte());
    // Both directions update with the plaintext, which keeps an encrypting and a decrypting
    // instance in step.
    Bij(p);
    return c;
  }
  public byte Ontsleutel(byte c)
  {
    byte p = (byte)(c ^ Sleutelbyte());
    Bij(p);
    return p;
  }
}
