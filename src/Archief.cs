/*
 * Reads an archive in one of four ways, chosen once in Open: RAR with encrypted headers through
 * RarLezer, a tarball (optionally under one compression stream) through TarReader, a single
 * compressed file, or anything else through SharpCompress. The matching Lees method fills Items,
 * then VulMappenAan adds implied folders, drops duplicate paths and sorts. Uitpakken reads the
 * archive again the same way, turns each entry into an Onderdeel and passes it to a local Verwerk.
 * Verwerk filters by selection, strips a top folder, keeps the path inside the target, asks about
 * existing files and writes through a temporary file. Password-related failures in both phases
 * become WachtwoordNodigException, and folder times are set last.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.LZMA;
using SharpCompress.Compressors.Xz;
using SharpCompress.Compressors.ZStandard;
using SharpCompress.Readers;

namespace Zip;

/// <summary>Een archief openen, de inhoud tonen en uitpakken.</summary>
public sealed class Archief
{
    /// <summary>De archiefextensies die meer dan één extensie lezen.</summary>
    private static readonly string[] Samengesteld =
        [".tar.gz", ".tar.bz2", ".tar.xz", ".tar.zst", ".tar.lz"];

    /// <summary>
    /// Alle extensies die we als archief herkennen.
    /// </summary>
    public static readonly string[] Extensies =
        [".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".tbz", ".tbz2",
         ".xz", ".txz", ".zst", ".tzst", ".lz", ".zipx", ".jar", ".cbz", ".cbr", ".cb7"];

    /// <summary>Hoe het archief gelezen wordt.
    /// <para>Archief: via SharpCompress.</para>
    /// <para>Tar: een tarball, ook ingepakt (tar.gz, tar.xz en zo).</para>
    /// <para>Enkel: een los bestand dat op zichzelf ingepakt is.</para>
    /// <para>UnRar: zelf, voor RAR met versleutelde koppen – zie RarLezer.</para></summary>
    private enum Wijze { Archief, Tar, Enkel, UnRar }

    /// <summary>
    /// Set once in Open; it decides both how Items are filled and which branch Uitpakken takes, so
    /// listing and extracting read the archive the same way.
    /// </summary>
    private Wijze wijze;

    public string Bestand { get; }

    /// <summary>
    /// True for a SharpCompress solid archive, a RAR that RarLezer reports as solid, or any
    /// compressed tarball; a single compressed file leaves it false.
    /// </summary>
    public bool Solide { get; private set; }

    /// <summary>Ergens in het archief zit versleuteld spul.</summary>
    public bool HeeftWachtwoord { get; private set; }

    /// <summary>
    /// A non-null value changes how failures are read: in Open (SharpCompress mode) and in
    /// Uitpakken (every mode except UnRar), any exception then counts as a wrong password.
    /// </summary>
    public string Wachtwoord { get; private set; } = null;

    /// <summary>
    /// Values such as "ZIP", "7Z", "RAR", "TAR", "TAR.XZ" or, for a single file, "GZ"; Aanpasbaar
    /// compares against the exact text "ZIP".
    /// </summary>
    public string Soort { get; private set; } = "";

    /// <summary>
    /// Sums only files, so folder entries with size 0 and implied folders never count.
    /// </summary>
    public long TotaalGrootte => Items.Where(i => !i.IsMap).Sum(i => i.Grootte);

    /// <summary>
    /// For tarballs these are the proportional shares computed in LeesTar, not real per-file
    /// values.
    /// </summary>
    public long TotaalIngepakt => Items.Where(i => !i.IsMap).Sum(i => i.Ingepakt);

    public bool Aanpasbaar => Soort == "ZIP";

    /// <summary>
    /// After Open this holds each path once, every parent folder of every path, and is sorted
    /// case-insensitively by path.
    /// </summary>
    public List<Item> Items { get; } = [];

    /// <summary>
    /// Taken from the last extension only, so "x.tar.gz" gives "gz"; null means the file is read
    /// without a decompressor.
    /// </summary>
    private string inpak; // de losse inpakking van Tar.Gz: "gz", "bz2", "xz", "zst" of "lz"

    /// <summary>
    /// Stored as an absolute path, so later FileInfo, ArchiveFactory and RarLezer calls all see the
    /// same file.
    /// </summary>
    private Archief(string bestand) { Bestand = Path.GetFullPath(bestand); }

    /// <summary>Heeft het bestand een archiefnaam?
    /// <para>Ook losse delen als .r00 en .001 tellen mee.</para></summary>
    public static bool IsArchief(string pad)
    {
        // Compared in lowercase so ".ZIP" and ".zip" match alike.
        var n = Path.GetFileName(pad).ToLowerInvariant();
        // The pattern accepts split parts ending in "r" plus two digits or in exactly three
        // digits, e.g. "film.r00" or "film.7z.001".
        return Extensies.Any(n.EndsWith) || Regex.IsMatch(n, @"\.(r\d\d|\d{3})$");
    }

    /// <param name="wachtwoord">Alleen voor wie het wachtwoord weet en het archief
    /// zonder paswoord niet lezen kan.</param>
    public static Archief Open(string bestand, string wachtwoord = null, CancellationToken ct = default)
    {
        // The password goes in first because Opties and RarLezer.Open read it from the property.
        var a = new Archief(bestand) { Wachtwoord = wachtwoord };
        a.inpak = Inpakking(bestand);

        try
        {
            // Order of checks: encrypted RAR headers win, then a known stream compression (tar or
            // single file depending on content), then plain ".tar" by extension, and SharpCompress
            // for everything else.
            if (RarLezer.HeeftVersleuteldeKoppen(bestand))
                a.wijze = Wijze.UnRar;
            else if (a.inpak != null)
                a.wijze = a.IsTar() ? Wijze.Tar : Wijze.Enkel;
            else if (Path.GetExtension(bestand).Equals(".tar", StringComparison.OrdinalIgnoreCase))
                a.wijze = Wijze.Tar;
            else
                a.wijze = Wijze.Archief;

            // Each reader fills Items and sets Soort, Solide and HeeftWachtwoord for its kind of
            // archive.
            switch (a.wijze)
            {
                case Wijze.UnRar: a.LeesUnRar(ct); break;
                case Wijze.Tar: a.LeesTar(ct); break;
                case Wijze.Enkel: a.LeesEnkel(); break;
                default: a.LeesAlsArchief(); break;
            }
        }
        catch (Exception e) when (IsWachtwoordFout(e) ||
                                  (wachtwoord != null && a.wijze == Wijze.Archief))
        {
            // Een wachtwoordfout, of een fout bij een archief met opgegeven wachtwoord:
            // dan vragen we (opnieuw) om het wachtwoord.
            throw new WachtwoordNodigException(wachtwoord != null);
        }

        // Een archief maakt de mappen niet altijd zelf aan – dan zou de boom leeg lijken
        a.VulMappenAan();

        // Het archief bevat versleuteld spul maar er is geen wachtwoord opgegeven.
        if (a.HeeftWachtwoord && wachtwoord == null)
            throw new WachtwoordNodigException(false);

        return a;
    }

    /// <param name="ct">Annuleer het lezen.</param>
    private void LeesUnRar(CancellationToken ct)
    {
        // Encrypted headers mean the whole archive needs the password, so HeeftWachtwoord is set
        // whatever the entries say.
        Soort = "RAR";
        HeeftWachtwoord = true;

        // Zonder wachtwoord zijn de koppen niet te lezen.
        if (Wachtwoord == null) throw new WachtwoordNodigException(false);

        using var r = RarLezer.Open(Bestand, Wachtwoord);
        Solide = r.Solide;

        // Each header is read and its data skipped with Overslaan, so listing never decompresses
        // content; the last argument marks every entry as encrypted.
        while (r.Volgende() is { } k)
        {
            ct.ThrowIfCancellationRequested();
            var pad = Normaal(k.Pad);
            // Entries whose path normalizes to nothing, such as "./", are dropped.
            if (pad != "")
                Items.Add(new Item(pad, k.IsMap, k.Grootte, k.Ingepakt, k.Tijd, true));
            r.Overslaan();
        }
    }

    /// <summary>De losse inpakking die bij de extensie hoort, of null.</summary>
    private static string Inpakking(string bestand) =>
        Path.GetExtension(bestand).ToLowerInvariant() switch
        {
            ".gz" or ".tgz" => "gz",
            ".bz2" or ".tbz" or ".tbz2" => "bz2",
            ".xz" or ".txz" => "xz",
            ".zst" or ".tzst" => "zst",
            ".lz" => "lz",
            _ => null
        };

    /// <summary>Opent het bestand, zo nodig met de bijbehorende decompressie erom.</summary>
    private Stream OpenStroom()
    {
        // 64 KiB buffer; FileShare.Read lets other readers open the archive at the same time.
        Stream s = new FileStream(Bestand, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        // Callers always get uncompressed bytes: the raw file stream when inpak is null, otherwise
        // a decompressor wrapped around it.
        return inpak switch
        {
            "gz" => new GZipStream(s, CompressionMode.Decompress),
            "bz2" => BZip2Stream.Create(s, SharpCompress.Compressors.CompressionMode.Decompress, true),
            "xz" => new XZStream(s),
            "zst" => new DecompressionStream(s, 0, true, false),
            "lz" => LZipStream.Create(s, SharpCompress.Compressors.CompressionMode.Decompress),
            _ => s,
        };
    }

    /// <summary>Is het bestand echt een tarball?
    /// <para>Een .gz kan een enkel bestand zijn; een tar heeft "ustar" op plek 257.</para></summary>
    private bool IsTar()
    {
        var naam = Path.GetFileName(Bestand).ToLowerInvariant();
        // Compound and "t"-prefixed names are trusted by name alone, without reading the file.
        if (Samengesteld.Any(naam.EndsWith) ||
            naam.EndsWith(".tgz") || naam.EndsWith(".tbz") || naam.EndsWith(".tbz2") ||
            naam.EndsWith(".txz") || naam.EndsWith(".tzst"))
            return true;

        try
        {
            using var s = OpenStroom();
            var kop = new byte[512];
            var n = 0;
            // Read may return fewer bytes than asked, so this loops until one 512-byte tar header
            // block is full or the stream ends.
            while (n < 512 && s.Read(kop, n, 512 - n) is var m && m > 0)
                n += m;
            // The "ustar" magic sits at offset 257 of the first block; anything shorter than 512
            // bytes, without that magic, or failing to decompress counts as a single compressed
            // file.
            return n == 512 && Encoding.ASCII.GetString(kop, 257, 5) == "ustar";
        }
        catch { return false; }
    }

    /// <summary>
    /// LookForHeader lets SharpCompress search past leading data for the archive header. Names
    /// without the UTF-8 flag are code page 437, as ZipInhoud reads them.
    /// </summary>
    private ReaderOptions Opties() =>
        new ReaderOptions { Password = Wachtwoord, LookForHeader = true, ArchiveEncoding = new ArchiveEncoding { Default = Encoding.GetEncoding(437) } };

    /// <summary>Opent het archief met SharpCompress, bij meerdere delen alle delen samen.</summary>
    private IArchive OpenSharp()
    {
        // GetFileParts collects the volumes belonging to this file; with more than one, all are
        // opened together so a multi-volume archive reads as one.
        var delen = ArchiveFactory.GetFileParts(new FileInfo(Bestand)).ToList();
        if (delen.Count <= 1)
            return ArchiveFactory.OpenArchive(new FileInfo(Bestand), Opties());
        return ArchiveFactory.OpenArchive(delen, Opties());
    }

    private void LeesAlsArchief()
    {
        using var a = OpenSharp();
        // SevenZip becomes "7Z"; other types use their enum name in capitals, e.g. Zip gives
        // "ZIP".
        Soort = a.Type == ArchiveType.SevenZip ? "7Z" : a.Type.ToString().ToUpperInvariant();
        Solide = a.IsSolid;

        foreach (var e in a.Entries)
        {
            var pad = Normaal(e.Key ?? "");
            if (pad == "") continue;
            // One encrypted entry is enough; Open then demands a password if none was given.
            if (e.IsEncrypted) HeeftWachtwoord = true;
            // Folders get 0 for both sizes whatever the archive stores.
            Items.Add(new Item(pad, e.IsDirectory, e.IsDirectory ? 0 : e.Size,
                e.IsDirectory ? 0 : e.CompressedSize, e.LastModifiedTime, e.IsEncrypted));
        }
    }

    private void LeesTar(CancellationToken ct)
    {
        // E.g. inpak "xz" gives "TAR.XZ".
        Soort = inpak is null ? "TAR" : "TAR." + inpak.ToUpperInvariant();
        Solide = inpak is not null; // de hele tar onder één compressiestroom

        using var s = OpenStroom();
        using var tar = new TarReader(s);
        // With copyData false the entry's data stays in the underlying stream and is skipped on
        // the next call; listing never touches it.
        while (tar.GetNextEntry(false) is { } e)
        {
            ct.ThrowIfCancellationRequested();
            // Stuk gives null for empty paths and for entry types other than folders, regular
            // files and links.
            if (Stuk(e, null) is not { } o) continue;
            Items.Add(new Item(o.Pad, o.IsMap, o.Grootte, 0, o.Tijd, false));
        }

        // Tar weet de hoeveelheid ingepakt niet per bestand – we verdelen die naar
        // verhouding van de grootte
        var uitgepakt = Items.Sum(i => i.Grootte);
        // The size on disk of the whole archive, headers and compression included.
        var ingepakt = new FileInfo(Bestand).Length;
        if (uitgepakt > 0)
            for (var i = 0; i < Items.Count; i++)
                Items[i] = Items[i] with { Ingepakt = (long)(Items[i].Grootte * (decimal)Math.Min(ingepakt, uitgepakt) / uitgepakt) };
    }

    private void LeesEnkel()
    {
        // E.g. "bz2" becomes "BZ2".
        Soort = inpak.ToUpperInvariant();

        // De lengte is niet zomaar op te vragen – dus tellen we hem zelf door de stroom te lezen
        long n = 0;
        // The whole file is decompressed just to count its bytes, so listing takes as long as a
        // full read.
        using (var s = OpenStroom())
        {
            var buffer = new byte[65536];
            int m;
            while ((m = s.Read(buffer, 0, buffer.Length)) > 0) n += m;
        }

        // The single item is named after the archive without its extension, e.g. "notes.txt.gz"
        // becomes "notes.txt"; Ingepakt is the archive length and the date is the archive's own.
        Items.Add(new Item(EigenMapNaam(Bestand), false, n, new FileInfo(Bestand).Length,
            File.GetLastWriteTime(Bestand), false));
    }

    /// <param name="open">Een manier om de inhoud te openen; zonder wordt de
    /// datastroom van de tar-ingang gebruikt.</param>
    private static Onderdeel Stuk(TarEntry e, Func<Stream> open)
    {
        // Empty names after normalizing are skipped by returning null.
        var pad = Normaal(e.Name);
        if (pad == "") return null;

        // Modification times convert to local time; any entry type not listed yields null, which
        // Verwerk skips.
        return e.EntryType switch
        {
            TarEntryType.Directory => new Onderdeel(pad, true, 0,
                e.ModificationTime.LocalDateTime, null, () => null),
            TarEntryType.V7RegularFile or TarEntryType.RegularFile or TarEntryType.ContiguousFile
                => new Onderdeel(pad, false, e.Length, e.ModificationTime.LocalDateTime, null,
                    open ?? (() => e.DataStream is { } s ? new NietSluiten(s) : null)),
            // Koppelingen komen mee, zodat ze bij het uitpakken gemeld worden
            TarEntryType.HardLink or TarEntryType.SymbolicLink
                => new Onderdeel(pad, false, 0, e.ModificationTime.LocalDateTime, e.LinkName, () => null),
            _ => null
        };
    }

    /// <summary>
    /// The SharpCompress counterpart of the tar overload, building the same Onderdeel from an
    /// archive entry and an opener.
    /// </summary>
    private static Onderdeel Stuk(IEntry e, Func<Stream> open, string reserveNaam = null)
    {
        // Geen naam: dan de reservenaam
        var pad = Normaal(!string.IsNullOrEmpty(e.Key) ? e.Key : reserveNaam ?? "");
        if (pad == "") return null;

        string koppeling = null;
        // A failure reading LinkTarget is ignored and the entry is treated as an ordinary one.
        try { koppeling = e.LinkTarget; } catch { }

        // Empty link targets become null, so Verwerk only reports real links.
        return new Onderdeel(pad, e.IsDirectory,
            e.IsDirectory ? 0 : e.Size, e.LastModifiedTime,
            string.IsNullOrEmpty(koppeling) ? null : koppeling, open);
    }

    /// <summary>Voegt de mappen toe die het archief niet zelf noemt en haalt dubbele paden weg.</summary>
    private void VulMappenAan()
    {
        // Ordinal, so "A" and "a" count as different folders here.
        var bestaat = new HashSet<string>(Items.Select(i => i.Pad), StringComparer.Ordinal);
        // A copy is iterated because implied folders are appended to Items inside the loop.
        foreach (var i in Items.ToList())
        {
            // Walks up the parent path one slash segment at a time: for parent "a/b" it adds "a/b"
            // then "a", stopping at the first folder already known.
            for (var m = i.Ouder; m != "" && bestaat.Add(m); m = m.Contains('/') ? m[..m.LastIndexOf('/')] : "")
                Items.Add(new Item(m, true, 0, 0, null, false));
        }

        // Bij dubbele paden telt de laatste
        var uniek = Items.GroupBy(i => i.Pad, StringComparer.Ordinal).Select(g => g.Last()).ToList();
        Items.Clear();
        // Sorted case-insensitively, so "B.txt" lands between "a.txt" and "c.txt".
        Items.AddRange(uniek.OrderBy(i => i.Pad, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Maakt een pad eenvormig: schuine strepen, geen lege delen en geen ".".</summary>
    public static string Normaal(string key) =>
        string.Join('/', key.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
                            .Where(d => d != "."));

    /// <summary>
    /// Gives the direct children of a folder path; "" gives the top level.
    /// </summary>
    public IEnumerable<Item> In(string map) => Items.Where(i => i.Ouder == map);

    /// <summary>De enige bovenmap, of null als die er niet is.</summary>
    public string EnigeBovenmap()
    {
        var top = Items.Where(i => i.Ouder == "").ToList();
        // Null when the top level holds several items or a single file.
        return top.Count == 1 && top[0].IsMap ? top[0].Pad : null;
    }

    public Uitkomst Uitpakken(string doel, IReadOnlyCollection<string> keuze, string weglaten,
                              Func<string, Keuze> bestaatAl, IProgress<Voortgang> voortgang = null,
                              CancellationToken ct = default)
    {
        // Made absolute first because VeiligPad compares full paths against it.
        doel = Path.GetFullPath(doel);
        Directory.CreateDirectory(doel);

        var fouten = new List<string>();
        var tijden = new List<(string Pad, DateTime Tijd)>(); // maptijden pas aan het eind zetten –
        int klaar = 0, overgeslagen = 0; // een map verandert van tijd zodra
        Keuze? voorAlles = null; // je er iets in maakt

        // A null selection means everything; choosing "docs" selects "docs" and "docs/x" but not
        // "docs2".
        bool Gekozen(string pad) => keuze == null || keuze.Any(k => pad == k || pad.StartsWith(k + "/", StringComparison.Ordinal));
        // tel alles wat te doen is voordat iets wordt gedaan, voor de voortgang
        var totaal = Items.Where(i => !i.IsMap && Gekozen(i.Pad)).Sum(i => i.Grootte);
        long gedaan = 0;

        // true: door met de volgende / false: stoppen
        bool Verwerk(Onderdeel e)
        {
            // Returning true lets the caller go on with the next entry.
            if (e == null || !Gekozen(e.Pad)) return true;
            var pad = e.Pad;

            // De weg te laten bovenmap valt van het pad af
            var rel = weglaten == "" ? pad
                : pad.StartsWith(weglaten + "/", StringComparison.Ordinal) ? pad[(weglaten.Length + 1)..]
                : pad == weglaten ? "" : pad;
            // With weglaten "top": "top/a.txt" becomes "a.txt", "top" itself becomes "" and is
            // skipped, "other/x" stays unchanged.
            if (rel == "") return true;

            // Null means the path would land outside doel; the entry is reported and skipped.
            string p = VeiligPad(doel, rel);
            if (p == null)
            {
                fouten.Add(pad + ": overgeslagen, het pad wijst buiten de doelmap");
                return true;
            }

            if (e.IsMap)
            {
                Directory.CreateDirectory(p);
                // Folder times are only collected here and set at the very end.
                if (e.Tijd is { } t) tijden.Add((p, t));
                return true;
            }

            if (e.Koppeling is not null)
            {
                // Links are reported in fouten and never created on disk.
                fouten.Add(pad + ": koppeling naar " + e.Koppeling + " niet aangemaakt");
                return true;
            }

            if (File.Exists(p))
            {
                // voorAlles holds a sticky answer, so after an "all" choice bestaatAl is no longer
                // asked.
                var k = voorAlles ?? bestaatAl(rel);
                // "Overwrite all" is stored as a plain overwrite, which falls through to writing
                // for each later existing file.
                if (k == Keuze.AllesOverschrijven) voorAlles = Keuze.Overschrijven;
                if (k == Keuze.AllesOverslaan) voorAlles = Keuze.AllesOverslaan;
                // Stoppen ends the whole extraction through the false result.
                if (k == Keuze.Stoppen) return false;
                if (k is Keuze.Overslaan or Keuze.AllesOverslaan)
                {
                    overgeslagen++;
                    // Skipped bytes still count, so progress can reach the total.
                    gedaan += e.Grootte;
                    return true;
                }
            }

            // Parent folders are created here as well, since implied folders never appear as
            // archive entries during extraction.
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            // Eerst onder een tijdelijke naam: pas als het gelukt is krijgt hij de echte
            var deel = p + ".zipdeel";
            try
            {
                // FileMode.Create empties any temporary file left from an earlier attempt.
                using (var uit = new FileStream(deel, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    long sinds0 = 0;
                    // Schrijf takes precedence over Open; the callback cancels and adds to gedaan
                    // on every chunk it is given.
                    if (e.Schrijf != null)
                        e.Schrijf(new TelSchrijver(uit, n =>
                        {
                            ct.ThrowIfCancellationRequested();
                            gedaan += n;
                            // A report goes out only once more than 1 MiB has passed since the
                            // last one, then the counter resets.
                            if ((sinds0 += n) <= 1048576) return;
                            voortgang?.Report(new Voortgang(rel, gedaan, totaal, klaar));
                            sinds0 = 0;
                        }));
                    else
                    {
                        // A null stream still yields an empty file.
                        using var van = e.Open();
                        if (van != null)
                        {
                            var buffer = new byte[65536];
                            int n;
                            long sinds = 0;
                            while ((n = van.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Checked per 64 KiB block, so cancelling stops within one block.
                                ct.ThrowIfCancellationRequested();
                                uit.Write(buffer, 0, n);
                                gedaan += n;
                                if ((sinds += n) <= 1048576) continue;
                                voortgang?.Report(new Voortgang(rel, gedaan, totaal, klaar));
                                sinds = 0;
                            }
                        }
                    }
                }

                // The finished file replaces any existing one only now, so a failed write never
                // damages it.
                File.Move(deel, p, overwrite: true);
                // Times in 1980 or earlier are not applied; the new file keeps the current time.
                if (e.Tijd is { } t) { if (t.Year > 1980) File.SetLastWriteTime(p, t); }
                klaar++;
                // One report per finished file, whatever its size.
                voortgang?.Report(new Voortgang(rel, gedaan, totaal, klaar));
            }
            catch (OperationCanceledException) { TryDelete(deel); throw; }
            catch (Exception x) when (IsWachtwoordFout(x) || (Wachtwoord != null && wijze != Wijze.UnRar))
            {
                // With a password given, outside UnRar mode, any failure is taken as a wrong
                // password and ends the whole extraction.
                TryDelete(deel);
                throw new WachtwoordNodigException(Wachtwoord != null);
            }
            catch (Exception x)
            {
                // Een half uitgepakt bestand blijft niet achter
                TryDelete(deel);
                // Other failures are recorded per file and extraction carries on.
                fouten.Add(rel + ": " + x.Message);
            }
            return true;
        }

        // Set when extraction ended early, by a Stoppen answer or by cancelling, and passed on in
        // the Uitkomst.
        bool gestopt = false;

        try
        {
            switch (wijze)
            {
                case Wijze.Tar:
                    // The tar is read again from the start; each entry's DataStream is only valid
                    // until the next GetNextEntry, which holds because Verwerk finishes first.
                    using (var s = OpenStroom())
                    using (var tar = new TarReader(s))
                        while (tar.GetNextEntry(false) is { } e)
                        {
                            if (!Verwerk(Stuk(e, null))) { gestopt = true; break; }
                        }
                    break;

                case Wijze.UnRar:
                    // Opened for extracting this time, not just listing headers.
                    using (var rar = RarLezer.Open(Bestand, Wachtwoord, uitpakken: true))
                        while (rar.Volgende() is { } k)
                        {
                            // geschreven records whether Verwerk wrote the data; if it did not
                            // (not chosen, folder, skipped, link), the data is skipped so the next
                            // header lines up.
                            var geschreven = false;
                            var verder = Verwerk(Normaal(k.Pad) == "" ? null : new Onderdeel(
                                Normaal(k.Pad), k.IsMap, k.Grootte, k.Tijd,
                                k.Koppeling ? "(koppeling)" : null, () => null)
                            {
                                Schrijf = s => { geschreven = true; rar.Uitpakken(s); }
                            });
                            if (!geschreven) rar.Overslaan();
                            if (!verder) { gestopt = true; break; }
                        }
                    break;

                case Wijze.Enkel:
                    // Items holds exactly one entry in this mode; OpenStroom reopens and
                    // decompresses the file once more.
                    Verwerk(new Onderdeel(Items[0].Pad, false, Items[0].Grootte, Items[0].Gewijzigd,
                        null, OpenStroom));
                    break;

                default:
                    using (var a = OpenSharp())
                    {
                        // Solid and 7z archives are read in order through one reader; other
                        // archives open each entry on its own.
                        if (a.IsSolid || a.Type == ArchiveType.SevenZip) // solide of 7Z: in volgorde lezen
                        {
                            using var reader = a.ExtractAllEntries();
                            while (reader.MoveToNextEntry())
                                if (!Verwerk(Stuk(reader.Entry, reader.OpenEntryStream)))
                                    { gestopt = true; break; }
                        }
                        else
                            foreach (var e in a.Entries)
                                if (!Verwerk(Stuk(e, e.OpenEntryStream)))
                                    { gestopt = true; break; }
                    }
                    break;
            }
        }
        catch (OperationCanceledException) { gestopt = true; }
        catch (WachtwoordNodigException) { throw; }
        catch (Exception e) when (IsWachtwoordFout(e))
        {
            // Wrong-password errors from opening or reading the archive outside Verwerk end up
            // here.
            throw new WachtwoordNodigException(Wachtwoord != null);
        }

        // De maptijden als laatste, anders verandert het uitpakken ze weer
        foreach (var (Pad, Tijd) in tijden)
            try { if (Tijd.Year > 1980) Directory.SetLastWriteTime(Pad, Tijd); } catch { }

        // Folder times are set whether or not the extraction finished.
        return new Uitkomst(klaar, overgeslagen, fouten, gestopt);
    }

    /// <summary>Weigert een pad dat buiten doel uitkomt.</summary>
    public static string VeiligPad(string doel, string rel)
    {
        // Any ".." segment or colon (drive letter or Windows stream name) rejects the path
        // outright.
        var delen = rel.Split('/');
        if (delen.Any(d => d == ".." || d.Contains(':'))) return null;

        // Example: doel "C:\\out" with rel "a/b.txt" gives "C:\\out\\a\\b.txt".
        var p = Path.GetFullPath(Path.Combine(
            [doel, .. delen.Select(SchoneNaam)]));
        // A trailing separator is added before comparing, so "C:\\out2\\x" does not pass as inside
        // "C:\\out".
        return p.StartsWith(
            doel.EndsWith(Path.DirectorySeparatorChar) ? doel : doel + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase) ? p : null;
    }

    /// <summary>Tekens die Windows niet toelaat worden vervangen door "_".</summary>
    private static string SchoneNaam(string naam)
    {
        var g = Path.GetInvalidFileNameChars();
        // Example: "a?b. " becomes "a_b"; "..." trims to "" and becomes "_".
        var n = new string(naam.Select(c => g.Contains(c) ? '_' : c).ToArray()).TrimEnd(' ', '.');
        return n == "" ? "_" : n;
    }

    private static void TryDelete(string p)
    {
        // Failures are ignored because this only runs while another result or error is already
        // being handled.
        try { if (File.Exists(p)) File.Delete(p); } catch { }
    }

    private static bool IsWachtwoordFout(Exception e)
    {
        // The whole chain of inner exceptions is checked, since readers often wrap the real cause.
        for (var x = e; x != null; x = x.InnerException)
        {
            if (x is SharpCompress.Common.CryptographicException ||
                x is WachtwoordNodigException ||
                x is System.Security.Cryptography.CryptographicException) return true;
            var bericht = x.Message.ToLowerInvariant();
            // A message mentioning "password" or "encrypted" also counts.
            if (bericht.Contains("password") || bericht.Contains("encrypted")) return true;
        }
        return false;
    }

    /// <summary>De losse-bestanden-map krijgt de archiefnaam.</summary>
    public static string EigenMapNaam(string bestand)
    {
        var naam = Path.GetFileName(bestand);
        // First volumes of multi-part RAR sets lose the whole part suffix: "film.part01.rar"
        // becomes "film".
        var v = Regex.Match(naam, @"^(.*)\.part0*1\.rar$", RegexOptions.IgnoreCase);
        if (v.Success) return v.Groups[1].Value;
        // Compound extensions are tried first, so "x.tar.gz" becomes "x" rather than "x.tar".
        foreach (var e in Samengesteld.Concat(Extensies))
            if (naam.EndsWith(e, StringComparison.OrdinalIgnoreCase) && naam.Length > e.Length)
                return naam[..^e.Length];
        // Fallback for names that match nothing, e.g. "data.7z.001" gives "data.7z".
        return Path.GetFileNameWithoutExtension(naam);
    }

    /// <summary>Eén onderdeel van het archief, klaar om uit te pakken.</summary>
    private sealed record Onderdeel(
        string Pad, bool IsMap, long Grootte, DateTime? Tijd, string Koppeling, Func<Stream> Open)
    {
        /// <summary>Schrijft de inhoud zelf weg, in plaats van via Open.</summary>
        public Action<Stream> Schrijf { get; init; }
    }
}
