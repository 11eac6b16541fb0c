/*
 * Makes a new zip or tar.gz from files and folders, adds files to an existing zip and deletes
 * entries from one. A new or changed archive is always written under a temporary name next to
 * it and moved into place only when it is finished, so a failure or a cancel leaves the old file
 * (or nothing) behind. Existing zip entries are copied raw, without unpacking or decrypting.
 */
using System.IO.Compression;
using SharpCompress.Common;
using SharpCompress.Writers.Tar;

namespace Zip;

/// <summary>In de volgorde van de keuzelijst in InpakDialoog.</summary>
public enum Formaat { Zip, TarGz }

/// <summary>In de volgorde van de keuzelijst in InpakDialoog.</summary>
public enum Niveau { Snel, Normaal, Klein, Opslaan }

/// <summary>In de volgorde van de keuzelijst in InpakDialoog.</summary>
public enum Versleuteling { Aes256, ZipCrypto }

public static class Inpakken
{
    /// <summary>Eén bestand of map om in te pakken, met zijn naam in het archief.</summary>
    private sealed record Onderdeel(string Bron, string Naam, bool IsMap);

    public static string Extensie(Formaat f) => f == Formaat.TarGz ? ".tar.gz" : ".zip";

    /// <summary>Null als het wachtwoord goed is, anders waarom niet.</summary>
    public static string? WachtwoordProbleem(string wachtwoord) =>
        wachtwoord.Any(c => c < ' ' || c > '~')
            ? "Gebruik in een wachtwoord alleen letters zonder accenten, cijfers, spaties en gewone leestekens: andere tekens zet elk zip-programma anders om, en dan gaat het archief nergens meer open."
            : null;

    /// <summary>Een pad in map dat nog niet bestaat: "x.zip", "x (2).zip", …</summary>
    public static string VrijeNaam(string map, string naam, string ext)
    {
        var pad = Path.Combine(map, naam + ext);
        for (var i = 2; File.Exists(pad) || Directory.Exists(pad); i++)
            pad = Path.Combine(map, $"{naam} ({i}){ext}");
        return pad;
    }

    /// <summary>De naam van het ene pad zonder extensie, of van de map waar ze samen in staan.</summary>
    public static string VoorgesteldeNaam(IReadOnlyCollection<string> paden)
    {
        var eerste = Path.GetFullPath(paden.First()).TrimEnd('\\', '/');
        var naam = paden.Count > 1 ? Path.GetFileName(Path.GetDirectoryName(eerste))
            : Directory.Exists(eerste) ? Path.GetFileName(eerste) : Path.GetFileNameWithoutExtension(eerste);
        return string.IsNullOrEmpty(naam) ? "Archief" : naam;
    }

    public static Uitkomst Maak(IReadOnlyCollection<string> paden, string doel, Formaat formaat, Niveau niveau,
        IProgress<Voortgang>? voortgang, CancellationToken ct, string? wachtwoord = null,
        Versleuteling versleuteling = Versleuteling.Aes256)
    {
        var delen = Verzamel(paden, "");
        var fouten = new List<string>();
        return Schrijf(doel, fouten, uit =>
        {
            if (formaat == Formaat.Zip)
            {
                var zip = new ZipSchrijver(uit, wachtwoord, versleuteling);
                var klaar = SchrijfZip(zip, delen, niveau, voortgang, ct, fouten);
                zip.Sluit();
                return klaar;
            }
            using var gz = new GZipStream(uit, Stand(niveau), leaveOpen: true);
            using var tar = new TarWriter(gz, new TarWriterOptions(CompressionType.None, true) { LeaveStreamOpen = true });
            long gedaan = 0, totaal = Totaal(delen);
            var n = 0;
            foreach (var d in delen)
            {
                ct.ThrowIfCancellationRequested();
                var tijd = d.IsMap ? Directory.GetLastWriteTime(d.Bron) : File.GetLastWriteTime(d.Bron);
                if (d.IsMap) { tar.WriteDirectory(d.Naam, tijd); continue; }
                FileStream bron;
                try { bron = File.OpenRead(d.Bron); }
                catch (Exception e) { fouten.Add(d.Bron + ": " + e.Message); continue; }
                gedaan += bron.Length;
                using (bron) tar.Write(d.Naam, bron, tijd);
                n++;
                voortgang?.Report(new Voortgang(d.Naam, gedaan, totaal, n));
            }
            return n;
        });
    }

    public static Uitkomst Toevoegen(string zip, IReadOnlyCollection<string> paden, string map, Niveau niveau,
        Func<string, Keuze> bestaatAl, IProgress<Voortgang>? voortgang, CancellationToken ct, string? wachtwoord)
    {
        using var bron = File.OpenRead(zip);
        var inhoud = ZipInhoud.Lees(bron);
        var soort = inhoud.Versleuteling;
        if (soort == null) wachtwoord = null;
        else if (inhoud.Regels.FirstOrDefault(r => r.Versleuteld && !r.IsMap) is { } proef)
        {
            if (wachtwoord == null) throw new WachtwoordNodigException(false);
            if (!inhoud.WachtwoordKlopt(bron, proef, wachtwoord)) throw new WachtwoordNodigException(true);
        }

        // Bestaande namen vragen; een overschreven regel wordt niet overgenomen.
        var bestaand = inhoud.Regels.ToDictionary(Naam, r => r);
        var nieuw = new List<Onderdeel>();
        var weg = new HashSet<ZipRegel>();
        int overgeslagen = 0;
        Keuze? voorAlles = null;
        foreach (var d in Verzamel(paden, map))
        {
            if (!bestaand.TryGetValue(d.Naam, out var oud)) { nieuw.Add(d); continue; }
            if (d.IsMap) continue;
            var k = voorAlles ?? bestaatAl(d.Naam);
            if (k == Keuze.AllesOverschrijven) voorAlles = Keuze.Overschrijven;
            if (k == Keuze.AllesOverslaan) voorAlles = Keuze.AllesOverslaan;
            if (k == Keuze.Stoppen) return new Uitkomst(0, overgeslagen, [], true);
            if (k is Keuze.Overslaan or Keuze.AllesOverslaan) { overgeslagen++; continue; }
            weg.Add(oud);
            nieuw.Add(d);
        }

        var fouten = new List<string>();
        var uitkomst = Schrijf(zip, fouten, uit =>
        {
            var schrijver = new ZipSchrijver(uit, wachtwoord, soort ?? Versleuteling.Aes256);
            foreach (var r in inhoud.Regels.Where(r => !weg.Contains(r)))
                schrijver.KopieerRuw(r, bron, inhoud, ct);
            var klaar = SchrijfZip(schrijver, nieuw, niveau, voortgang, ct, fouten);
            schrijver.Sluit();
            return klaar;
        }, () => bron.Dispose());
        return uitkomst with { Overgeslagen = overgeslagen };
    }

    /// <summary>Haalt de regels en alles onder de gekozen mappen weg; geeft het aantal weggehaalde regels.</summary>
    public static int Verwijderen(string zip, IReadOnlyCollection<string> paden)
    {
        using var bron = File.OpenRead(zip);
        var inhoud = ZipInhoud.Lees(bron);
        var blijft = inhoud.Regels.Where(r => !paden.Any(p => Naam(r) == p || Naam(r).StartsWith(p + "/", StringComparison.Ordinal))).ToList();
        Schrijf(zip, [], uit =>
        {
            var schrijver = new ZipSchrijver(uit, null, Versleuteling.Aes256);
            foreach (var r in blijft) schrijver.KopieerRuw(r, bron, inhoud, CancellationToken.None);
            schrijver.Sluit();
            return 0;
        }, () => bron.Dispose());
        return inhoud.Regels.Count - blijft.Count;
    }

    /// <summary>De naam van een regel zoals Archief hem toont: met "/" en zonder "/" aan het eind.</summary>
    private static string Naam(ZipRegel r) => r.Tekst.Replace('\\', '/').TrimEnd('/');

    /// <summary>De bytes van alle bestanden samen, voor de voortgang; een onleesbaar bestand telt als 0.</summary>
    private static long Totaal(List<Onderdeel> delen) =>
        delen.Where(d => !d.IsMap).Sum(d => { try { return new FileInfo(d.Bron).Length; } catch { return 0L; } });

    private static CompressionLevel Stand(Niveau niveau) => niveau == Niveau.Snel ? CompressionLevel.Fastest : CompressionLevel.Optimal;

    /// <summary>Alle bestanden en mappen, mappen eerst en recursief; namen vanaf de map boven elk pad, onder map.</summary>
    private static List<Onderdeel> Verzamel(IEnumerable<string> paden, string map)
    {
        var delen = new List<Onderdeel>();
        foreach (var pad in paden.Select(p => Path.GetFullPath(p).TrimEnd('\\', '/')))
        {
            var basis = Path.GetDirectoryName(pad) ?? pad;
            string Naam(string p) => (map == "" ? "" : map + "/") + p[basis.Length..].TrimStart('\\', '/').Replace('\\', '/');
            if (!Directory.Exists(pad)) { delen.Add(new Onderdeel(pad, Naam(pad), false)); continue; }
            delen.Add(new Onderdeel(pad, Naam(pad), true));
            foreach (var d in Directory.EnumerateDirectories(pad, "*", SearchOption.AllDirectories))
                delen.Add(new Onderdeel(d, Naam(d), true));
            foreach (var f in Directory.EnumerateFiles(pad, "*", SearchOption.AllDirectories))
                delen.Add(new Onderdeel(f, Naam(f), false));
        }
        return delen;
    }

    private static int SchrijfZip(ZipSchrijver zip, List<Onderdeel> delen, Niveau niveau,
        IProgress<Voortgang>? voortgang, CancellationToken ct, List<string> fouten)
    {
        long gedaan = 0, totaal = Totaal(delen);
        var n = 0;
        foreach (var d in delen)
        {
            ct.ThrowIfCancellationRequested();
            if (d.IsMap) { zip.Map(d.Naam, Directory.GetLastWriteTime(d.Bron)); continue; }
            try
            {
                using var bron = File.OpenRead(d.Bron);
                zip.Bestand(d.Naam, File.GetLastWriteTime(d.Bron), bron, niveau != Niveau.Opslaan, Stand(niveau), gelezen =>
                {
                    gedaan += gelezen;
                    voortgang?.Report(new Voortgang(d.Naam, gedaan, totaal, n));
                }, ct);
                n++;
            }
            catch (Exception e) when (e is not OperationCanceledException) { fouten.Add(d.Bron + ": " + e.Message); }
        }
        return n;
    }

    /// <summary>
    /// Schrijft het archief onder een tijdelijke naam en zet het pas op zijn plaats als het af is.
    /// Bij stoppen blijft er niets half achter.
    /// </summary>
    private static Uitkomst Schrijf(string doel, List<string> fouten, Func<Stream, int> werk, Action? voorVervangen = null)
    {
        var deel = doel + ".zipdeel";
        try
        {
            int klaar;
            using (var uit = new FileStream(deel, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536))
                klaar = werk(uit);
            voorVervangen?.Invoke();
            File.Move(deel, doel, overwrite: true);
            return new Uitkomst(klaar, 0, fouten, false);
        }
        catch (OperationCanceledException)
        {
            File.Delete(deel);
            return new Uitkomst(0, 0, fouten, true);
        }
        catch
        {
            File.Delete(deel);
            throw;
        }
    }
}
