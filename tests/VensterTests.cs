/*
 * Tests the window layer without interaction. --plaatje renders a window to a PNG and, for the
 * main window, a .txt beside it. Settings are saved and loaded through a config folder redirected
 * with XDG_CONFIG_HOME. The theme switch and the name sort are checked directly in the test
 * process.
 */
namespace Zip.Tests;

/// <summary>Het hoofdvenster, de dialogen, de instellingen en het thema; draait onder Xvfb.</summary>
public class VensterTests
{
    [Test]
    public void Plaatje_van_het_hoofdvenster_toont_de_statusregel()
    {
        var png = Path.Combine(Hulp.NieuweMap(), "hoofd.png");
        Assert.That(Hulp.Zip(["--plaatje", png, Hulp.Archief("zip.zip"), "Vakantie é"]).Code, Is.Zero);
        Assert.That(new FileInfo(png).Length, Is.GreaterThan(1000));
        // The status text starts with the file and folder counts for the shown folder.
        Assert.That(File.ReadAllText(png + ".txt"), Does.StartWith("'4 bestanden, 4 mappen"));
    }

    [Test]
    public void Plaatje_van_elk_venster()
    {
        foreach (var soort in new[] { "--wachtwoord", "--inpakken", "--inpakken-aes", "--inpakken-zipcrypto", "--bestaat", "--setup", "-" })
        {
            var png = Path.Combine(Hulp.NieuweMap(), "v.png");
            var (code, uit) = Hulp.Zip(["--plaatje", png, soort], ("ZIP_THEMA", "donker"));
            Assert.That(code, Is.Zero, soort + ": " + uit);
            using var beeld = new Bitmap(png);
            // With the dark theme, a pixel near the bottom centre must have a brightness below
            // 0.3.
            Assert.That(beeld.GetPixel(beeld.Width / 2, beeld.Height - 5).GetBrightness(), Is.LessThan(0.3f), soort);
        }
    }

    [Test]
    public void Instellingen_komen_terug_en_onzin_geeft_de_standaard()
    {
        var oud = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Saving goes into a fresh folder, and the old value is restored in finally so other tests
        // see the usual location.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Hulp.NieuweMap());
        try
        {
            new Instellingen { Thema = "donker", Formaat = Formaat.TarGz, Niveau = Niveau.Klein, Versleuteling = Versleuteling.ZipCrypto, Breedte = 1000, Hoogte = 700 }.Bewaar();
            var terug = Instellingen.Laad();
            Assert.That((terug.Thema, terug.Formaat, terug.Niveau, terug.Versleuteling, terug.Breedte, terug.Hoogte),
                Is.EqualTo(("donker", Formaat.TarGz, Niveau.Klein, Versleuteling.ZipCrypto, 1000, 700)));

            // The test expects the single settings file to be the only json file under
            // ApplicationData.
            var bestand = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "*.json", SearchOption.AllDirectories).Single();
            File.WriteAllText(bestand, "{ onzin");
            // An unreadable file falls back to the default settings rather than throwing.
            Assert.That(Instellingen.Laad().Thema, Is.EqualTo(new Instellingen().Thema));
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oud); }
    }

    [Test]
    public void Thema_volgt_de_keuze()
    {
        Theme.Set("donker");
        Assert.That(Theme.P.Dark);
        Theme.Set("licht");
        Assert.That(Theme.P.Dark, Is.False);
        // Zonder de waarde van Windows in het register is "systeem" licht.
        Theme.Set("systeem");
        Assert.That((Theme.Mode, Theme.P.Dark), Is.EqualTo(("systeem", false)));
    }

    [Test]
    public void Sorteren_op_naam_telt_cijfers_als_getal()
    {
        // Volgorde is a non-public nested comparer, so it is reached through reflection.
        var soort = typeof(MainForm).GetNestedType("Volgorde", System.Reflection.BindingFlags.NonPublic)!;
        var volgorde = (IComparer<Item>)Activator.CreateInstance(soort, 0, true)!;
        var lijst = new[] { "b10.txt", "b2.txt", "B1.txt" }.Select(n => new Item(n, false, 0, 0, null, false)).ToList();
        lijst.Sort(volgorde);
        // Case is ignored and digit runs compare as numbers, so 1 < 2 < 10. A plain ordinal sort
        // would put b10 before b2.
        Assert.That(lijst.Select(i => i.Naam), Is.EqualTo(new[] { "B1.txt", "b2.txt", "b10.txt" }));
    }

    [Test]
    public void Menuproef_schrijft_zijn_log_zonder_verkenner()
    {
        var log = Path.Combine(Hulp.NieuweMap(), "log.txt");
        Assert.That(Hulp.Zip(["--menuproef", log, "."]).Code, Is.Zero);
        // The log is expected to start with FOUT.
        Assert.That(File.ReadAllText(log), Does.StartWith("FOUT"));
    }
}
