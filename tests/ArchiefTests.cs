/*
 * Tests the read side of the program. Each case opens a sample archive from the generated example
 * set through Hulp.Archief, then either browses its item list or unpacks it into a fresh temporary
 * folder and compares the result with the source folder using Hulp.Inhoud. Uitpakken takes a
 * target folder, a selection, a leading folder to strip and a callback that answers each conflict
 * with a Keuze. The asserts check the summary it returns: Fouten, Bestanden, Overgeslagen and
 * Gestopt. The last cases run the built program through Hulp.Zip and test the size formatter
 * directly.
 */
namespace Zip.Tests;

/// <summary>Openen, bladeren en uitpakken (Archief, Werk en de Verkenner-standen).</summary>
public class ArchiefTests
{
    [Test]
    public void Bladeren_toont_de_mappen_met_hun_inhoud()
    {
        var a = Archief.Open(Hulp.Archief("tar.tar.xz"));
        Assert.That(a.EnigeBovenmap(), Is.EqualTo("Vakantie é"));
        Assert.That(a.In("Vakantie é").Select(i => i.Naam), Is.EquivalentTo(new[] { "klein é.txt", "willekeurig.bin", "leeg", "sub" }));
        // The only item under sub/diep is expected to carry the whole slash-separated folder path
        // as its Ouder, not just the last folder name.
        Assert.That(a.In("Vakantie é/sub/diep").Single().Ouder, Is.EqualTo("Vakantie é/sub/diep"));
    }

    // Elk een andere weg door Archief: SharpCompress, 7z in volgorde, TarReader en een los gz-bestand.
    [TestCase("zip.zip")]
    [TestCase("7z.7z")]
    [TestCase("tar.tar.zst")]
    public void Uitpakken_geeft_de_bron_terug(string naam)
    {
        var doel = Hulp.NieuweMap();
        // A null selection takes everything, an empty string strips no leading folder, and the
        // callback overwrites on every conflict.
        var uk = Archief.Open(Hulp.Archief(naam)).Uitpakken(doel, null, "", _ => Keuze.Overschrijven);
        Assert.That(uk.Fouten, Is.Empty);
        // Inhoud maps relative paths to base64 contents, so both the names with é and the bytes
        // must match the source.
        Assert.That(Hulp.Inhoud(Path.Combine(doel, "Vakantie é")), Is.EquivalentTo(Hulp.Inhoud(Hulp.Bron)));
        // Inhoud only lists files, so the empty folder needs its own check.
        Assert.That(Directory.Exists(Path.Combine(doel, "Vakantie é", "leeg")));
    }

    [Test]
    public void Namen_in_codepagina_437_komen_overeen_met_wat_Verwijderen_ziet()
    {
        // Zo schrijft Windows' eigen zip-schrijver zulke namen: in codepagina 437, zonder UTF-8-vlag.
        var zip = Path.Combine(Hulp.NieuweMap(), "cp437.zip");
        // The subclass makes zipfile store each name as cp437 bytes and keep its flag bits
        // unchanged.
        var (code, uit) = Hulp.Draai("python3", ["-c", "import sys, zipfile\n"
            + "class I(zipfile.ZipInfo):\n    def _encodeFilenameFlags(self): return self.filename.encode('cp437'), self.flag_bits\n"
            + "with zipfile.ZipFile(sys.argv[1], 'w') as z:\n    for n in ['Reis é/a.txt', 'Reis é/c é.txt']: z.writestr(I(n), n)", zip]);
        // The script's output is passed as the message, so a failing Python call shows why.
        Assert.That(code, Is.Zero, uit);
        var c = Archief.Open(zip).Items.Single(i => i.Naam == "c é.txt");
        Assert.That(c.Pad, Is.EqualTo("Reis é/c é.txt"));
        // Verwijderen returns how many entries it removed. It finds 1 only if it decodes the name
        // the same way Archief did when it produced c.Pad.
        Assert.That(Inpakken.Verwijderen(zip, [c.Pad]), Is.EqualTo(1));
        Assert.That(Archief.Open(zip).Items.Where(i => !i.IsMap).Select(i => i.Pad), Is.EqualTo(new[] { "Reis é/a.txt" }));
    }

    [Test]
    public void Een_los_gz_bestand_wordt_het_bestand_zelf()
    {
        var doel = Hulp.NieuweMap();
        // For a single gz file the output is named after the archive without its .gz.
        Archief.Open(Hulp.Archief("los.txt.gz")).Uitpakken(doel, null, "", _ => Keuze.Overschrijven);
        Assert.That(File.ReadAllText(Path.Combine(doel, "los.txt")), Is.EqualTo(File.ReadAllText(Path.Combine(Hulp.Bron, "klein é.txt"))));
    }

    [Test]
    public void Een_pad_naar_buiten_wordt_geweigerd_en_de_rest_uitgepakt()
    {
        // The target is a subfolder of a fresh folder, so the ".." location the escaping entry
        // aims at also lies inside that fresh folder and can be checked.
        var doel = Path.Combine(Hulp.NieuweMap(), "in");
        var uk = Archief.Open(Hulp.Archief("gevaarlijk.zip")).Uitpakken(doel, null, "", _ => Keuze.Overschrijven);
        Assert.That(uk.Fouten, Has.Count.EqualTo(1));
        Assert.That(File.Exists(Path.Combine(doel, "netjes.txt")));
        Assert.That(File.Exists(Path.Combine(doel, "..", "ontsnapt.txt")), Is.False);
    }

    [Test]
    public void Een_wachtwoord_wordt_gevraagd_en_een_fout_wachtwoord_gemeld()
    {
        var pad = Hulp.Archief("versleuteld-aes.zip");
        Assert.That(Assert.Throws<WachtwoordNodigException>(() => Archief.Open(pad))!.WasFout, Is.False);
        // A wrong password may show up either as errors in the summary or as a
        // WachtwoordNodigException with WasFout set. The test accepts both.
        try
        {
            var uk = Archief.Open(pad, "fout").Uitpakken(Hulp.NieuweMap(), null, "", _ => Keuze.Overschrijven);
            Assert.That(uk.Fouten, Is.Not.Empty);
        }
        catch (WachtwoordNodigException e) { Assert.That(e.WasFout); }
        var goed = Archief.Open(pad, "geheim").Uitpakken(Hulp.NieuweMap(), null, "", _ => Keuze.Overschrijven);
        Assert.That(goed.Fouten, Is.Empty);
    }

    [Test]
    public void Bestaande_bestanden_overslaan_of_stoppen()
    {
        var a = Archief.Open(Hulp.Archief("zip.zip"));
        var doel = Hulp.NieuweMap();
        a.Uitpakken(doel, null, "", _ => Keuze.Overschrijven);
        var gevraagd = 0;
        // AllesOverslaan is asked for once and then applies to every remaining conflict: one
        // question, 4 files skipped and 0 written.
        var over = a.Uitpakken(doel, null, "", _ => { gevraagd++; return Keuze.AllesOverslaan; });
        Assert.That((gevraagd, over.Overgeslagen, over.Bestanden), Is.EqualTo((1, 4, 0)));
        Assert.That(a.Uitpakken(doel, null, "", _ => Keuze.Stoppen).Gestopt);
    }

    [Test]
    public void Een_deel_uitpakken_zonder_de_bovenmap()
    {
        var doel = Hulp.NieuweMap();
        // Only "Vakantie é/sub" is selected and "Vakantie é" is stripped, so "Vakantie
        // é/sub/diep/notitie.txt" lands at sub/diep/notitie.txt. The sub folder holds 2 files.
        var uk = Archief.Open(Hulp.Archief("7z.7z")).Uitpakken(doel, ["Vakantie é/sub"], "Vakantie é", _ => Keuze.Overschrijven);
        Assert.That(uk.Bestanden, Is.EqualTo(2));
        Assert.That(File.Exists(Path.Combine(doel, "sub", "diep", "notitie.txt")));
    }

    [Test]
    public void Hier_en_map_pakken_uit_naast_het_archief()
    {
        var map = Hulp.NieuweMap();
        File.Copy(Hulp.Archief("tar.tar.gz"), Path.Combine(map, "a.tar.gz"));
        File.Copy(Hulp.Archief("7z.7z"), Path.Combine(map, "b.7z"));
        // --hier unpacks beside the archive and keeps its top folder. --map unpacks into a folder
        // named after the archive.
        Assert.That(Hulp.Zip(["--hier", Path.Combine(map, "a.tar.gz")]).Code, Is.Zero);
        Assert.That(Hulp.Zip(["--map", Path.Combine(map, "b.7z")]).Code, Is.Zero);
        Assert.That(Hulp.Inhoud(Path.Combine(map, "Vakantie é")), Is.EquivalentTo(Hulp.Inhoud(Hulp.Bron)));
        // Geen dubbele bovenmap: b/ krijgt de inhoud van "Vakantie é" zelf.
        Assert.That(Hulp.Inhoud(Path.Combine(map, "b")), Is.EquivalentTo(Hulp.Inhoud(Hulp.Bron)));
    }

    [Test]
    public void Maat_in_Nederlandse_notatie()
    {
        // The units are 1024-based with a decimal comma. 1536 / 1024 = 1.5 gives "1,5 kB", and
        // 12,900,000 / 1024² ≈ 12.30 gives "12,3 MB", where powers of 1000 would give 12,9.
        Assert.That(new[] { Maat.Bytes(0), Maat.Bytes(1536), Maat.Bytes(12_900_000) }, Is.EqualTo(new[] { "0 bytes", "1,5 kB", "12,3 MB" }));
        // Aantal uses the singular form for 1 and the plural form for 3.
        Assert.That(Maat.Aantal(1, "bestand", "bestanden") + ", " + Maat.Aantal(3, "bestand", "bestanden"), Is.EqualTo("1 bestand, 3 bestanden"));
    }
}
