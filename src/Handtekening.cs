/*
 * Checks the Authenticode signature of a file (the installer that the updater downloads, or any
 * file given to --handtekening): it must be signed, with a signature that covers the file as it is,
 * by Voorbeeld Software, with a certificate that chains to a trusted root.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Zip;

static class Handtekening
{
    const string Uitgever = "Voorbeeld Software";

    /// <summary>Null als het bestand goed ondertekend is door Voorbeeld Software, anders wat er mis is.</summary>
    public static string? Probleem(string pad)
    {
        X509Certificate2 certificaat;
        try { certificaat = new X509Certificate2(X509Certificate.CreateFromSignedFile(pad)); }
        catch { return "Het bestand is niet ondertekend."; }
        if (!Klopt())
            return "De handtekening klopt niet met de inhoud van het bestand.";
        var naam = certificaat.GetNameInfo(X509NameType.SimpleName, false);
        if (naam != Uitgever)
            return $"Het bestand is ondertekend door {naam}, niet door {Uitgever}.";
        using var keten = new X509Chain();
        keten.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (!keten.Build(certificaat))
            return "De handtekening van " + Uitgever + " is niet te vertrouwen: "
                + string.Join(" ", keten.ChainStatus.Select(s => s.StatusInformation.Trim())) + ".";
        return null;

        // The PKCS #7 blob in the PE certificate table must be sound, and the digest at the end of
        // its signed content must be the file's Authenticode hash: the file without the optional
        // header's CheckSum, the certificate-table entry and the certificate table itself.
        bool Klopt()
        {
            try
            {
                var bytes = File.ReadAllBytes(pad);
                int optioneel = BitConverter.ToInt32(bytes, 0x3C) + 24, som = optioneel + 64;
                int ingang = optioneel + (BitConverter.ToUInt16(bytes, optioneel) == 0x20B ? 144 : 128);
                int tabel = BitConverter.ToInt32(bytes, ingang), lengte = BitConverter.ToInt32(bytes, ingang + 4);
                var cms = new SignedCms();
                cms.Decode(bytes.AsSpan(tabel + 8, BitConverter.ToInt32(bytes, tabel) - 8).ToArray());
                cms.CheckSignature(true);
                using var hash = HashAlgorithm.Create(cms.SignerInfos[0].DigestAlgorithm.FriendlyName)!;
                hash.TransformBlock(bytes, 0, som, null, 0);
                hash.TransformBlock(bytes, som + 4, ingang - som - 4, null, 0);
                hash.TransformBlock(bytes, ingang + 8, tabel - ingang - 8, null, 0);
                hash.TransformFinalBlock(bytes, tabel + lengte, bytes.Length - tabel - lengte);
                var inhoud = cms.ContentInfo.Content;
                return inhoud.AsSpan(inhoud.Length - hash.Hash!.Length).SequenceEqual(hash.Hash);
            }
            catch { return false; }
        }
    }
}
