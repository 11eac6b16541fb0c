/*
 * Tests the write side of the program. Archives are made through the built program (Hulp.Zip) or
 * directly through Inpakken and ZipSchrijver, then checked by the external 7z tool with t to test
 * and x to extract, or read back with Archief. Password cases expect the right password to pass
 * and a wrong one to fail. Editing cases first copy a sample archive into a fresh folder, so the
 * shared example set stays unchanged.
 */
namespace Zip.Tests;

/// <summary>Inpakken, toevoegen en verwijderen; 7z (p7zip) controleert wat Zip schrijft.</summary>
public class InpakkenTests
{
    /// <summary>
    /// Only the exit code is kept; 0 means 7z succeeded.
    /// </summary>
    static int Zeven(params string[] args) => Hulp.Draai("7z", args).Code;

    [Test]
    public void Zipmaken_met_aes_opent_in_7z_alleen_met_het_wachtwoord()
    {
        var zip = Path.Combine(Hulp.NieuweMap(), "uit.zip");
        Assert.That(Hulp.Zip(["--zipmaken", zip, "--wachtwoord", "geheim", Hulp.Bron]).Code, Is.Zero);
        Assert.That(Zeven("t", "-pgeheim", zip), Is.Zero);
        // A non-zero exit with the wrong password shows the contents really are encrypted.
        Assert.That(Zeven("t", "-pfout", zip), Is.Not.Zero);
        var terug = Hulp.NieuweMap();
        Zeven("x", "-y", "-pgeheim", "-o" + terug, zip);
        Assert.That(Hulp.Inhoud(Path.Combine(terug, "Vakantie é")), Is.EquivalentTo(Hulp.Inhoud(Hulp.Bron)));
        Assert.That(Directory.Exists(Path.Combine(terug, "Vakantie é", "leeg")));
    }

    [Test]
    public void Zipcrypto_en_opslaan_openen_in_7z()
    {
        var zip = Path.Combine(Hulp.NieuweMap(), "uit.zip");
        var uk = Inpakken.Maak([Hulp.Bron], zip, Formaat.Zip, Niveau.Opslaan, null, default, "geheim", Versleuteling.ZipCrypto);
        // The expected 4 is the number of files in the example source; its folders are not
        // counted.
        Assert.That(uk.Bestanden, Is.EqualTo(4));
        Assert.That(Zeven("t", "-pgeheim", zip), Is.Zero);
        Assert.That(Zeven("t", "-pfout", zip), Is.Not.Zero);
    }

    [Test]
    public void Een_wachtwoord_met_een_accent_wordt_geweigerd()
    {
        var zip = Path.Combine(Hulp.NieuweMap(), "uit.zip");
        var (code, uit) = Hulp.Zip(["--zipmaken", zip, "--wachtwoord", "geheim é", Hulp.Bron]);
        // Exit code 2, a message naming the password and no output file show the password is
        // refused before anything is written.
        Assert.That(code, Is.EqualTo(2));
        Assert.That(uit, Does.Contain("wachtwoord"));
        Assert.That(File.Exists(zip), Is.False);
        // WachtwoordProbleem returns null for an acceptable password. Spaces and ASCII punctuation
        // pass, so in the first case only the accent causes the refusal.
        Assert.That(Inpakken.WachtwoordProbleem("Een lang wachtwoord, met spaties & tekens: #2026!"), Is.Null);
    }

    [Test]
    public void Tar_gz_komt_gelijk_terug()
    {
        var map = Hulp.NieuweMap();
        // Extensie supplies the suffix for the format, so the name ends the way a TarGz archive
        // should.
        var arc = Path.Combine(map, "uit" + Inpakken.Extensie(Formaat.TarGz));
        Assert.That(Inpakken.Maak([Hulp.Bron], arc, Formaat.TarGz, Niveau.Snel, null, default).Bestanden, Is.EqualTo(4));
        var terug = Hulp.NieuweMap();
        Archief.Open(arc).Uitpakken(terug, null, "", _ => Keuze.Overschrijven);
        Assert.That(Hulp.Inhoud(Path.Combine(terug, "Vakantie é")), Is.EquivalentTo(Hulp.Inhoud(Hulp.Bron)));
        Assert.That(Directory.Exists(Path.Combine(terug, "Vakantie é", "leeg")));
    }

    [Test]
    public void Stoppen_laat_geen_half_archief_achter()
    {
        var zip = Path.Combine(Hulp.NieuweMap(), "uit.zip");
        // The token is already cancelled, so Maak is expected to report Gestopt and leave the
        // folder with no partial zip.
        var uk = Inpakken.Maak([Hulp.Bron], zip, Formaat.Zip, Niveau.Normaal, null, new CancellationToken(true));
        Assert.That(uk.Gestopt);
        Assert.That(Directory.GetFiles(Path.GetDirectoryName(zip)!), Is.Empty);
    }

    [Test]
    public void Toevoegen_aan_een_zip_met_wachtwoord_houdt_hem_versleuteld()
    {
        var zip = Path.Combine(Hulp.NieuweMap(), "w.zip");
        File.Copy(Hulp.Archief("versleuteld-zipcrypto.zip"), zip);
        var extra = Path.Combine(Hulp.NieuweMap(), "klein é.txt");
        File.WriteAllText(extra, "nieuw");
        // With no password the exception has WasFout false, meaning one is needed. With a wrong
        // one it is true.
        Assert.That(Assert.Throws<WachtwoordNodigException>(() => Inpakken.Toevoegen(zip, [extra], "Vakantie é", Niveau.Normaal, _ => Keuze.Overschrijven, null, default, null))!.WasFout, Is.False);
        Assert.That(Assert.Throws<WachtwoordNodigException>(() => Inpakken.Toevoegen(zip, [extra], "Vakantie é", Niveau.Normaal, _ => Keuze.Overschrijven, null, default, "fout"))!.WasFout, Is.True);

        var gevraagd = new List<string>();
        var uk = Inpakken.Toevoegen(zip, [extra], "Vakantie é", Niveau.Normaal, n => { gevraagd.Add(n); return Keuze.Overschrijven; }, null, default, "geheim");
        // The conflict callback gets the full path inside the archive, with the given folder in
        // front of the file name, and it is asked exactly once.
        Assert.That((uk.Bestanden, gevraagd.Single()), Is.EqualTo((1, "Vakantie é/klein é.txt")));
        var a = Archief.Open(zip, "geheim");
        // Every file entry, the replaced one included, must still be encrypted.
        Assert.That(a.Items.Where(i => !i.IsMap).All(i => i.Versleuteld));
        // The existing entry is replaced, not duplicated.
        Assert.That(a.Items.Count(i => i.Pad == "Vakantie é/klein é.txt"), Is.EqualTo(1));
        Assert.That(Zeven("t", "-pgeheim", zip), Is.Zero);
    }

    [Test]
    public void Verwijderen_haalt_een_map_met_alles_eronder_weg()
    {
        var zip = Path.Combine(Hulp.NieuweMap(), "w.zip");
        File.Copy(Hulp.Archief("versleuteld-7z-aes.zip"), zip);
        // Removing a folder counts the folder entry and every entry beneath it, 4 here.
        Assert.That(Inpakken.Verwijderen(zip, ["Vakantie é/sub"]), Is.EqualTo(4));
        Assert.That(Archief.Open(zip, "geheim").Items.Any(i => i.Pad.StartsWith("Vakantie é/sub")), Is.False);
        Assert.That(Zeven("t", "-pgeheim", zip), Is.Zero);

        // Een zip64 (65535 regels) met een zelfstarter ervoor.
        var geheugen = new MemoryStream();
        var schrijver = new ZipSchrijver(geheugen, null, Versleuteling.Aes256);
        // 0xFFFF is the largest value the classic end record's 16-bit entry count can hold, so the
        // writer has to add zip64 records.
        for (var i = 0; i < 0xFFFF; i++) schrijver.Map("m" + i, DateTime.Now);
        schrijver.Sluit();
        // The 1000 zero bytes in front stand where a self-extractor stub would be, so Verwijderen
        // must find the records at an offset.
        File.WriteAllBytes(zip, [.. new byte[1000], .. geheugen.ToArray()]);
        Assert.That(Inpakken.Verwijderen(zip, ["m7"]), Is.EqualTo(1));
        Assert.That(Zeven("t", zip), Is.Zero);
    }

    [Test]
    public void Inpakken_vanuit_de_verkenner_kiest_een_vrije_naam()
    {
        var map = Hulp.NieuweMap();
        File.WriteAllText(Path.Combine(map, "a.txt"), "a");
        File.WriteAllText(Path.Combine(map, "b.txt"), "b");
        // The default name, the folder name plus .zip, is already taken, so the program must
        // choose "(2)".
        File.WriteAllText(Path.Combine(map, Path.GetFileName(map) + ".zip"), "bezet");
        Assert.That(Hulp.Zip(["--inpakken", Path.Combine(map, "a.txt"), Path.Combine(map, "b.txt")]).Code, Is.Zero);
        var nieuw = Path.Combine(map, Path.GetFileName(map) + " (2).zip");
        Assert.That(Archief.Open(nieuw).Items.Select(i => i.Pad), Is.EquivalentTo(new[] { "a.txt", "b.txt" }));
        // For a single file the suggested name is the file name without its extension.
        Assert.That(Inpakken.VoorgesteldeNaam([Path.Combine(map, "a.txt")]), Is.EqualTo("a"));
    }
}
