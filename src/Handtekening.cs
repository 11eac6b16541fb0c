/*
 * Checks the Authenticode signature of a file (the installer that the updater downloads, or any
 * file given to --handtekening): it must be signed, by Voorbeeld Software, with a certificate that
 * chains to a trusted root.
 */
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
        var naam = certificaat.GetNameInfo(X509NameType.SimpleName, false);
        if (naam != Uitgever)
            return $"Het bestand is ondertekend door {naam}, niet door {Uitgever}.";
        using var keten = new X509Chain();
        keten.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (!keten.Build(certificaat))
            return "De handtekening van " + Uitgever + " is niet te vertrouwen: "
                + string.Join(" ", keten.ChainStatus.Select(s => s.StatusInformation.Trim())) + ".";
        return null;
    }
}
