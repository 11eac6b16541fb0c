/*
 * Runs an end-to-end check of the archive code and returns 0 when every check passes, 1 otherwise.
 * Run first unpacks each sample archive and compares the result with the source folder by relative
 * path and content hash. It then tests a missing multi-volume part, builds its own zip and tar.gz,
 * builds encrypted zips with both encryption kinds, and adds and deletes entries in copies of
 * several zips. A 4 GB Zip64 test runs only when an environment variable asks for it. Every result
 * line is collected in memory and written to the log file at the end, so a crash before then
 * leaves no log.
 */
using System.Diagnostics;

namespace Zip;

/// <summary>Automatische controle: pakt de voorbeeldarchieven uit, maakt zelf archieven en vergelijkt alles met de bron</summary>
internal static class Proef
{
    /// <summary>
    /// Password of the encrypted samples and of the archives made here; the 7-Zip calls further
    /// down pass the same text literally as "-pgeheim".
    /// </summary>
    const string Wachtwoord = "geheim";

    /// <summary>
    /// Expects under map a "bron" folder with the source tree and an "archieven" folder with the
    /// samples; uitvoer is the log file path.
    /// </summary>
    public static int Run(string map, string uitvoer)
    {
        var log = new List<string>();
        int fout = 0;
        void L(string regel) => log.Add(regel);
        // Every failure goes through Fout, so the counter decides the final verdict and the exit
        // code.
        void Fout(string wat) { log.Add("FOUT " + wat); fout++; }

        // De bron, bovenmap met een niet-ASCII letter en spaties
        string bron = Path.Combine(map, "bron", "Vakantie é");
        string uit = Path.Combine(map, "uit");
        // Wiping the output folder first keeps files from an earlier run, such as an escaped
        // ontsnapt.txt or an earlier extraction, from deciding the File.Exists checks.
        if (Directory.Exists(uit)) Directory.Delete(uit, true);
        var verwacht = Inhoud(bron);
        L($"bron: {verwacht.Count} bestanden");

        // Sorting by name gives the same order, and so the same log, on every run.
        foreach (string pad in Directory.GetFiles(Path.Combine(map, "archieven")).OrderBy(f => f))
        {
            string naam = Path.GetFileName(pad);
            // Only the first volume of a multi-volume set is opened: "x.part2.rar" is skipped,
            // "x.part1.rar" is kept, and "x.part10.rar" is skipped because ".part10." does not
            // contain ".part1.".
            if (naam.Contains(".part") && !naam.Contains(".part1.")) continue;
            var st = Stopwatch.StartNew();
            try
            {
                Archief a;
                bool versleuteld = false;
                // Opening without a password throws WachtwoordNodigException for an encrypted
                // archive; only then is the wrong-password check run and the archive reopened with
                // the real password.
                try { a = Archief.Open(pad); }
                catch (WachtwoordNodigException)
                {
                    versleuteld = true;
                    // Een fout wachtwoord moet herkend worden, bij het openen of bij het uitpakken
                    try
                    {
                        var foutArchief = Archief.Open(pad, "fout");
                        // A wrong password counts as detected either by an exception with WasFout
                        // at open or extract, or by extraction reporting at least one error; it is
                        // extracted into its own "-fout" folder.
                        var foutUitkomst = foutArchief.Uitpakken(Path.Combine(uit, naam + "-fout"), null, "", _ => Keuze.Overschrijven);
                        if (foutUitkomst.Fouten.Count == 0) Fout(naam + ": fout wachtwoord niet opgemerkt");
                        else L($"{naam}: fout wachtwoord gaf {foutUitkomst.Fouten.Count} fouten (goed)");
                    }
                    catch (WachtwoordNodigException wfout) when (wfout.WasFout) { L(naam + ": fout wachtwoord herkend"); }
                    catch (Exception wx) { L($"{naam}: fout wachtwoord gaf {wx.GetType().Name}: {wx.Message}"); }
                    a = Archief.Open(pad, Wachtwoord);
                }

                // Each archive gets its own folder named after the archive file, with the
                // overwrite answer given for every conflict.
                string doelmap = Path.Combine(uit, naam);
                var uk = a.Uitpakken(doelmap, null, "", _ => Keuze.Overschrijven);
                string beschrijving = $"{a.Soort}{(a.Solide ? " solide" : "")}{(versleuteld ? " wachtwoord" : "")}, {a.Items.Count(i => !i.IsMap)} bestanden, {uk.Bestanden} uitgepakt, {st.ElapsedMilliseconds} ms";

                // Een bestand dat uit de map probeert te ontsnappen wordt geweigerd
                if (naam == "gevaarlijk.zip")
                {
                    // The escaping entry would land in the output root, one level above the
                    // archive's folder; the test passes only if it is absent, the harmless entry
                    // exists and exactly one error was reported.
                    bool ontsnapt = File.Exists(Path.Combine(uit, "ontsnapt.txt"));
                    bool netjes = File.Exists(Path.Combine(doelmap, "netjes.txt"));
                    if (ontsnapt || !netjes || uk.Fouten.Count != 1) Fout($"{naam}: ontsnapt={ontsnapt} netjes={netjes} fouten={uk.Fouten.Count}");
                    else L($"{naam}: pad naar buiten geweigerd, de rest uitgepakt (goed)");
                    continue;
                }
                if (naam == "los.txt.gz")
                {
                    // A single gzipped file has no folder tree, so it is compared byte for byte
                    // with one source file instead of the whole tree.
                    string f1 = Path.Combine(doelmap, "los.txt");
                    if (!File.Exists(f1) || !File.ReadAllBytes(f1).SequenceEqual(File.ReadAllBytes(Path.Combine(bron, "klein é.txt")))) Fout(naam + ": " + string.Join(", ", Directory.GetFiles(doelmap)));
                    else L(naam + ": " + beschrijving);
                    continue;
                }

                // The archive's contents must sit under one "Vakantie é" folder; if that folder is
                // missing, Inhoud returns empty and every source file shows up as missing.
                string verschil = Vergelijk(verwacht, Inhoud(Path.Combine(doelmap, "Vakantie é")));
                if (verschil != "" || uk.Fouten.Count > 0) Fout($"{naam}: {beschrijving}; {verschil} {string.Join(" | ", uk.Fouten)}");
                else L(naam + ": " + beschrijving + ", gelijk aan de bron");

                // De lege map
                if (!Directory.Exists(Path.Combine(doelmap, "Vakantie é", "leeg")) && naam.EndsWith(".zip")) Fout(naam + ": lege map ontbreekt");

                // Geen extra bovenmap
                if (a.EnigeBovenmap() != "Vakantie é") Fout(naam + ": bovenmap " + a.EnigeBovenmap());

                // Alleen een deel uitpakken, en bij een bestaand bestand overslaan
                if (naam == "normaal.rar" || naam == "kop-versleuteld.rar")
                {
                    string deel = Path.Combine(uit, "deel-" + naam);
                    // Only entries under "Vakantie é/sub" are extracted and that leading folder is
                    // stripped, so the one file must appear at sub/diep/notitie.txt and exactly
                    // one file must be counted.
                    var dk = a.Uitpakken(deel, ["Vakantie é/sub"], "Vakantie é", _ => Keuze.Overschrijven);
                    if (!File.Exists(Path.Combine(deel, "sub", "diep", "notitie.txt")) || dk.Bestanden != 1) Fout("deel uitpakken: " + string.Join(", ", Directory.GetFiles(deel, "*", SearchOption.AllDirectories)));
                    else L("deel uitpakken uit " + naam + ": alleen sub/, zonder bovenmap (goed)");
                    // Repeats the same partial extraction into the same folder, so it depends on
                    // the call above having written the file; with the skip-all answer it must
                    // count one skipped and zero extracted.
                    var overslaan = a.Uitpakken(deel, ["Vakantie é/sub"], "Vakantie é", _ => Keuze.AllesOverslaan);
                    if (overslaan.Overgeslagen != 1 || overslaan.Bestanden != 0) Fout($"overslaan: {overslaan.Overgeslagen}/{overslaan.Bestanden}");
                    else L("bestaand bestand overgeslagen (goed)");
                }
            }
            catch (Exception x) { Fout($"{naam}: {x.GetType().Name}: {x.Message}"); }
        }

        // Een rar met versleutelde namen waarvan een deel ontbreekt
        try
        {
            string delen = Path.Combine(uit, "mist-deel");
            Directory.CreateDirectory(delen);
            // Only parts 1 to 3 are copied into a fresh folder, so any later volume of the set is
            // absent there.
            foreach (int nr in new[] { 1, 2, 3 }) File.Copy(Path.Combine(map, "archieven", $"kop-delen.part{nr}.rar"), Path.Combine(delen, $"kop-delen.part{nr}.rar"), true);
            var zonder = Archief.Open(Path.Combine(delen, "kop-delen.part1.rar"), Wachtwoord);
            zonder.Uitpakken(Path.Combine(delen, "uit"), null, "", _ => Keuze.Overschrijven);
            // Reaching this line means opening and extracting raised nothing, which counts as a
            // failure; the expected outcome is a NietOndersteundException whose message contains
            // "ontbreekt".
            Fout("deel ontbreekt: geen melding");
        }
        catch (NietOndersteundException e) when (e.Message.Contains("ontbreekt")) { L("rar met versleutelde namen, deel ontbreekt: nette melding (goed)"); }
        catch (Exception x) { Fout("deel ontbreekt: " + x.GetType().Name + ": " + x.Message); }

        // Zelf inpakken, daarna dezelfde bron terug
        foreach (Formaat formaat in new[] { Formaat.Zip, Formaat.TarGz })
        {
            try
            {
                string arc = Path.Combine(uit, "zelf" + Inpakken.Extensie(formaat));
                var sw = Stopwatch.StartNew();
                // No password is given, and the archive is reopened without one below, so a result
                // that asked for a password would throw and be logged as a failure.
                var mk = Inpakken.Maak([bron], arc, formaat, Niveau.Normaal, null, CancellationToken.None, null, Versleuteling.Aes256);
                var arc1 = Archief.Open(arc);
                string terug = Path.Combine(uit, "zelf-terug-" + formaat);
                arc1.Uitpakken(terug, null, "", _ => Keuze.Overschrijven);
                string verschil = Vergelijk(verwacht, Inhoud(Path.Combine(terug, "Vakantie é")));
                // The empty "leeg" folder must survive the round trip, since Inhoud only sees
                // files.
                bool lege = Directory.Exists(Path.Combine(terug, "Vakantie é", "leeg"));
                if (verschil != "" || !lege) Fout($"zelf {formaat}: {verschil} leeg={lege}");
                else L($"zelf {formaat} gemaakt ({new FileInfo(arc).Length} bytes, {mk.Bestanden} bestanden, {sw.ElapsedMilliseconds} ms) en terug gelijk");
            }
            catch (Exception x) { Fout($"zelf {formaat}: {x}"); }
        }

        // 7-Zip controleert de zip met AES
        string? z7 = Environment.GetEnvironmentVariable("ZIP_PROEF_7Z");
        // A path that points to no file is treated as if the variable were unset.
        if (z7 is not null && !File.Exists(z7)) z7 = null;
        if (z7 is null) L("let op: ZIP_PROEF_7Z niet gezet, controle met 7-Zip overgeslagen");

        // Beide versleutelsoorten, met twee wachtwoorden; een fout wachtwoord moet herkend worden
        string[] wws = { Wachtwoord, "Een lang wachtwoord, met spaties & tekens: #2026!" };
        // WachtwoordProbleem returns null for an acceptable password: the one with é must be
        // refused and the long one with spaces and punctuation accepted.
        if (Inpakken.WachtwoordProbleem("geheim é") is null || Inpakken.WachtwoordProbleem(wws[1]) is not null) Fout("wachtwoordregels: é moet geweigerd worden, spaties en leestekens niet");
        // Two encryption kinds times two passwords give four archives, zelf-Aes256-0.zip through
        // zelf-ZipCrypto-1.zip; zelf-Aes256-0.zip is reused by the add-and-delete tests below.
        foreach (Versleuteling vs in new[] { Versleuteling.Aes256, Versleuteling.ZipCrypto })
        for (int wi = 0; wi < wws.Length; wi++)
        {
            string ww = wws[wi];
            string naam = $"zelf-{vs}-{wi}.zip";
            try
            {
                string zip = Path.Combine(uit, naam);
                Inpakken.Maak([bron], zip, Formaat.Zip, Niveau.Normaal, null, CancellationToken.None, ww, vs);
                // Opening must fail with WasFout false; any other exception escapes to the outer
                // catch and is logged as a failure for this archive.
                try { Archief.Open(zip); Fout(naam + ": opent zonder wachtwoord"); }
                catch (WachtwoordNodigException e) when (!e.WasFout) { }
                try
                {
                    var foutArchief = Archief.Open(zip, "fout");
                    // As with the samples, a wrong password passes either by throwing with WasFout
                    // at open or by causing extraction errors.
                    if (foutArchief.Uitpakken(Path.Combine(uit, naam + "-fout"), null, "", _ => Keuze.Overschrijven).Fouten.Count == 0) Fout(naam + ": fout wachtwoord niet opgemerkt");
                }
                catch (WachtwoordNodigException e) when (e.WasFout) { }
                var goed = Archief.Open(zip, ww);
                string terug = Path.Combine(uit, naam + "-terug");
                var uk = goed.Uitpakken(terug, null, "", _ => Keuze.Overschrijven);
                string verschil = Vergelijk(verwacht, Inhoud(Path.Combine(terug, "Vakantie é")));
                if (verschil != "" || uk.Fouten.Count > 0 || !Directory.Exists(Path.Combine(terug, "Vakantie é", "leeg"))) Fout($"{naam}: terug niet gelijk: {verschil} {string.Join(" | ", uk.Fouten)}");
                using (var fs = File.OpenRead(zip))
                {
                    // Reads the zip's own entry list from the stream; every file entry must be
                    // marked encrypted, accept the real password and reject "fout", with folders
                    // left out.
                    var zi = ZipInhoud.Lees(fs);
                    var bestanden = zi.Regels.Where(r => !r.IsMap).ToList();
                    if (!bestanden.All(r => r.Versleuteld) || !bestanden.All(r => zi.WachtwoordKlopt(fs, r, ww)) || bestanden.Any(r => zi.WachtwoordKlopt(fs, r, "fout"))) Fout(naam + ": wachtwoordcontrole klopt niet");
                }
                string teken = "";
                if (z7 is not null)
                {
                    string dz7 = Path.Combine(uit, naam + "-7z");
                    // 7-Zip's "t" command tests the archive: exit code 0 is required with the
                    // right password and a nonzero code with the wrong one; Draai returns -1 on
                    // timeout.
                    int z7t = Draai(z7, "t", "-p" + ww, zip);
                    int z7f = Draai(z7, "t", "-pfout", zip);
                    Draai(z7, "x", "-y", "-p" + ww, "-o" + dz7, zip);
                    string z7v = Vergelijk(verwacht, Inhoud(Path.Combine(dz7, "Vakantie é")));
                    if (z7t != 0 || z7f == 0 || z7v != "") Fout($"{naam}: 7-Zip test={z7t} fout={z7f} {z7v}");
                    else teken += ", 7-Zip opent hem";
                }
                string dtar = Path.Combine(uit, naam + "-tar");
                Directory.CreateDirectory(dtar);
                // The result from the tar.exe in the Windows system folder is only noted in the
                // log line and never counted as a failure.
                int tarExit = Draai(Path.Combine(Environment.SystemDirectory, "tar.exe"), "-xf", zip, "--passphrase", ww, "-C", dtar);
                string tarv = Vergelijk(verwacht, Inhoud(Path.Combine(dtar, "Vakantie é")));
                teken += tarExit == 0 && tarv == "" ? ", Windows (tar) opent hem" : $", Windows (tar) kan hem niet uitpakken ({tarExit})";
                L($"{naam}: gemaakt ({new FileInfo(zip).Length} bytes), fout wachtwoord herkend, terug gelijk{teken}");
            }
            catch (Exception x) { Fout($"{naam}: {x}"); }
        }

        // Een bestand erbij, en een map eruit, zonder het bestand stuk te maken
        foreach ((string doel, string naam) in new[] {
            (Path.Combine(uit, "zelf-Aes256-0.zip"), "toevoegen-zelf.zip"),
            (Path.Combine(map, "archieven", "versleuteld-aes.zip"), "toevoegen-winrar.zip"),
            (Path.Combine(map, "archieven", "versleuteld-7z-aes.zip"), "toevoegen-7z-aes.zip"),
            (Path.Combine(map, "archieven", "versleuteld-zipcrypto.zip"), "toevoegen-zipcrypto.zip")})
        {
            // A missing starting archive, for example when the earlier build of zelf-Aes256-0.zip
            // failed, is logged and skipped rather than counted.
            if (!File.Exists(doel)) { L(naam + ": " + Path.GetFileName(doel) + " ontbreekt, overgeslagen"); continue; }
            try
            {
                string werk = Path.Combine(uit, naam);
                // Work happens on a copy, so the sample archives stay unchanged and each run
                // starts from the same file.
                File.Copy(doel, werk, true);
                string extra = Path.Combine(uit, "extra é.txt");
                File.WriteAllText(extra, "erbij met wachtwoord");
                // Toevoegen met een fout wachtwoord of zonder wachtwoord wordt geweigerd
                try { Inpakken.Toevoegen(werk, [extra], "Vakantie é/sub", Niveau.Normaal, _ => Keuze.Overschrijven, null, CancellationToken.None, "fout"); Fout(naam + ": toevoegen met fout wachtwoord ging door"); }
                catch (WachtwoordNodigException e) when (e.WasFout) { }
                // Adding with no password must throw with WasFout false, just as adding with a
                // wrong one must throw with WasFout true; reaching the Fout call means the change
                // was accepted.
                try { Inpakken.Toevoegen(werk, [extra], "Vakantie é/sub", Niveau.Normaal, _ => Keuze.Overschrijven, null, CancellationToken.None, null); Fout(naam + ": toevoegen zonder wachtwoord ging door"); }
                catch (WachtwoordNodigException e) when (!e.WasFout) { }
                // Twee bestanden tegelijk
                string extra2 = Path.Combine(uit, "klein é.txt");
                // The second file has the same name and content as a source file already in the
                // archive, so after overwriting it the expected tree gains only "extra é.txt".
                File.Copy(Path.Combine(bron, "klein é.txt"), extra2, true);
                var tw = Inpakken.Toevoegen(werk, [extra, extra2], "Vakantie é", Niveau.Normaal, _ => Keuze.Overschrijven, null, CancellationToken.None, Wachtwoord);
                // Het nieuwe bestand staat erin, de andere bestanden zijn gelijk gebleven
                var nw = Archief.Open(werk, Wachtwoord);
                string terugT = Path.Combine(uit, naam + "-terug");
                var ukw = nw.Uitpakken(terugT, null, "", _ => Keuze.Overschrijven);
                // Expected contents are a copy of the source hashes plus the new file at the top
                // of "Vakantie é", where it was added.
                var vw = Vergelijk(new Dictionary<string, string>(verwacht) { ["extra é.txt"] = Hash(extra) }, Inhoud(Path.Combine(terugT, "Vakantie é")));
                // Files added with the password must come out encrypted like the existing ones.
                bool nieuwVersleuteld = nw.Items.Where(i => !i.IsMap).All(i => i.Versleuteld);
                if (vw != "" || ukw.Fouten.Count > 0 || tw.Bestanden != 2 || !nieuwVersleuteld) Fout($"{naam}: na toevoegen {vw} {string.Join(" | ", ukw.Fouten)} bestanden={tw.Bestanden} versleuteld={nieuwVersleuteld}");

                // Returns the number of removed entries, which only goes into the log; removal is
                // checked by no item path starting with "Vakantie é/sub" afterwards.
                int weg = Inpakken.Verwijderen(werk, ["Vakantie é/sub"]);
                var na = Archief.Open(werk, Wachtwoord);
                bool subWeg = !na.Items.Any(i => i.Pad.StartsWith("Vakantie é/sub"));
                string zeg = "";
                // 7-Zip leest het aangepaste bestand nog
                if (z7 is not null) zeg = Draai(z7, "t", "-pgeheim", werk) == 0 ? ", 7-Zip test goed" : "";
                // When 7-Zip is available, a failed test of the changed archive counts as a
                // failure, not just a missing note.
                if (z7 is not null && zeg == "") Fout($"{naam}: 7-Zip test faalt na toevoegen en verwijderen");
                if (!subWeg) Fout(naam + ": verwijderen werkte niet");
                else L($"{naam}: fout of geen wachtwoord geweigerd, toevoegen met wachtwoord en verwijderen goed ({weg} weg){zeg}");
            }
            catch (Exception x) { Fout($"{naam}: {x}"); }
        }

        // Een zip boven de 4 GB, Zip64 en AES samen
        const string zip64 = "ZIP_PROEF_GROOT";
        // This test only runs when the variable is exactly "1", since it writes about 4.4 GB of
        // source data plus the zip.
        if (Environment.GetEnvironmentVariable(zip64) == "1")
        {
            string map64 = Path.Combine(uit, "groot");
            try
            {
                Directory.CreateDirectory(map64);
                string groot = Path.Combine(map64, "vier-gb.bin");
                //   een onsamendrukbaar bestand, zodat de zip boven de 4 GB komt
                using (var w = File.Create(groot))
                {
                    var blok = new byte[1024 * 1024];
                    new Random(7).NextBytes(blok);
                    // 4200 blocks of 1 MiB give 4200 MiB, above the 4096 MiB limit; the fixed seed
                    // keeps the data the same each run and changing the first byte makes each
                    // block differ from the previous one.
                    for (int nr = 0; nr < 4200; nr++) { blok[0] = (byte)nr; w.Write(blok); }
                }
                string z64 = Path.Combine(uit, "groot.zip");
                var sw = Stopwatch.StartNew();
                Inpakken.Maak([groot], z64, Formaat.Zip, Niveau.Snel, null, CancellationToken.None, Wachtwoord, Versleuteling.Aes256);
                long tijd = sw.ElapsedMilliseconds;
                // Without 7-Zip this part of the check counts as passed.
                bool z7Goed = z7 is null || Draai(z7, "t", "-pgeheim", z64) == 0;
                // Single requires exactly one entry and throws otherwise, which the catch logs;
                // the stored size must equal the source length.
                bool zelf = Archief.Open(z64, Wachtwoord).Items.Single().Grootte == new FileInfo(groot).Length;
                if (!z7Goed || !zelf) Fout($"groot: 7-Zip={z7Goed} grootte={zelf}");
                else L($"groot (Zip64, AES, {new FileInfo(z64).Length / 1048576} MB) in {tijd} ms, 7-Zip test goed");
            }
            catch (Exception x) { Fout("groot: " + x); }
            finally { try { Directory.Delete(map64, true); File.Delete(Path.Combine(uit, "groot.zip")); } catch { } }
        }

        // Toevoegen in een zip, ook zonder wachtwoord, en verwijderen
        try
        {
            // Reuses the zip built in the own-archive loop; if that step failed, this block throws
            // and logs one failure.
            string zelfzip = Path.Combine(uit, "zelf.zip");
            string extra = Path.Combine(uit, "extra.txt");
            File.WriteAllText(extra, "erbij");
            Inpakken.Toevoegen(zelfzip, [extra], "Vakantie é/sub", Niveau.Normaal, _ => Keuze.Overschrijven, null, CancellationToken.None, null);
            if (!Archief.Open(zelfzip).Items.Any(i => i.Pad == "Vakantie é/sub/extra.txt")) Fout("toevoegen: niet in de zip");
            int weg = Inpakken.Verwijderen(zelfzip, ["Vakantie é/sub"]);
            if (Archief.Open(zelfzip).Items.Any(i => i.Pad.StartsWith("Vakantie é/sub"))) Fout("verwijderen: sub staat er nog");
            else L($"toevoegen en verwijderen in zip: goed ({weg} weg)");
        }
        catch (Exception x) { Fout("toevoegen/verwijderen: " + x); }

        L(fout == 0 ? "ALLES GOED" : fout + " FOUTEN");
        File.WriteAllLines(uitvoer, log);
        return fout == 0 ? 0 : 1;
    }

    /// <summary>Start een programma en wacht tot het klaar is. Geeft de afsluitcode terug</summary>
    static int Draai(string exe, params string[] args)
    {
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        // Reading both redirected streams to the end keeps the pipes drained, so a tool with much
        // output cannot block on a full pipe and hit the timeout.
        p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEndAsync();
        // Waits at most 600000 ms, ten minutes, then kills the process and reports -1.
        if (!p.WaitForExit(600000)) { p.Kill(); return -1; }
        return p.ExitCode;
    }

    /// <summary>De bestanden in een map, met een korte hash van hun inhoud</summary>
    static Dictionary<string, string> Inhoud(string map)
    {
        var uit = new Dictionary<string, string>();
        // A missing folder gives an empty result, which Vergelijk then reports as every expected
        // file missing.
        if (!Directory.Exists(map)) return uit;
        foreach (string f in Directory.GetFiles(map, "*", SearchOption.AllDirectories))
            uit[Path.GetRelativePath(map, f)] = Hash(f);
        return uit;
    }

    /// <summary>
    /// Keeps the first 16 hex characters, 8 bytes, of the SHA-256 of the whole file, which is read
    /// fully into memory.
    /// </summary>
    static string Hash(string f) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(f))).Substring(0, 16);

    static string Vergelijk(Dictionary<string, string> a, Dictionary<string, string> b)
    {
        // Lists keys of a whose hash differs or which are absent from b; for a = {x: 1, y: 2} and
        // b = {x: 1, y: 3, z: 4}, anders is [y] and extra is [z], and an empty string means the
        // trees match.
        var anders = a.Keys.Where(k => !b.TryGetValue(k, out var wb) || wb != a[k]).ToList();
        var extra = b.Keys.Where(k => !a.ContainsKey(k)).ToList();
        return anders.Count + extra.Count == 0 ? "" : "anders/ontbreekt: " + string.Join(", ", anders) + "; extra: " + string.Join(", ", extra);
    }
}
