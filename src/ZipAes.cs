/*
 * Derives the WinZip-AES key set from a password and salt with PBKDF2. One output of 2n+2 bytes is
 * split into an n-byte AES key, an n-byte HMAC key and a 2-byte check value, which WachtwoordKlopt
 * compares first.
 */
using System.Security.Cryptography;
using System.Text;

namespace Zip;

static class ZipAes
{
  /// <summary>De sleutels die uit een wachtwoord afkomen: de AES-sleutel, de
  /// echtheidssleutel, en de controlewaarde die direct bij de sleutels
  /// hoort.</summary>
  public static Set Sleutels(string wachtwoord, byte[] salt, int sleutelLengte)
  {
    // PBKDF2 met SHA-1 en duizend herhalingen, zoals WinZip-AES voorschrijft.
    byte[] alles = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(wachtwoord), salt, 1000, HashAlgorithmName.SHA1).GetBytes(sleutelLengte * 2 + 2);
    byte[] sleutel = alles.AsSpan(0, sleutelLengte).ToArray();
    byte[] echtheid = alles.AsSpan(sleutelLengte, sleutelLengte).ToArray();
    // For a 32-byte key the 66 bytes split as 0–31, 32–63 and 64–65.
    byte[] controle = alles.AsSpan(sleutelLengte * 2).ToArray();
    return new(sleutel, echtheid, controle);
  }

  public sealed record Set(byte[] Sleutel, byte[] Echtheid, byte[] Controle);
}
