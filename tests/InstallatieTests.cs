/*
 * Tests installation, removal, signature checking and the updater. The built program runs under
 * mono with HOME pointed at a fresh folder, so installed files, the Mono registry under .mono and
 * the test certificates stay inside that folder. Setup copies bin with Zip.exe renamed to a
 * versioned setup name. Ondertekend makes signed copies under a test root that is created once per
 * HOME. The updater test serves a feed from a local Python HTTP server and checks the hash check
 * first, then the signature check.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace Zip.Tests;

/// <summary>Installeren en verwijderen in een eigen thuismap, de handtekening en de updater.</summary>
[NonParallelizable]
public class InstallatieTests
{
    /// <summary>bin/ in een eigen map, met alleen Zip.exe hernoemd tot Zip-Setup-1.0.0.exe, zoals de README zegt.</summary>
    static string Setup()
    {
        var map = Hulp.NieuweMap();
        // The whole bin folder is copied so the files Zip.exe needs come along. Only Zip.exe is
        // renamed, and the version in the new name is what the install log is expected to report.
        foreach (var f in Directory.GetFiles(Path.Combine(Hulp.Project, "bin")))
            File.Copy(f, Path.Combine(map, Path.GetFileName(f) == "Zip.exe" ? "Zip-Setup-1.0.0.exe" : Path.GetFileName(f)));
        return Path.Combine(map, "Zip-Setup-1.0.0.exe");
    }

    [Test]
    public void Setup_installeert_en_verwijderen_haalt_alles_weg()
    {
        var thuis = Hulp.NieuweMap();
        var log = Path.Combine(thuis, "log.txt");
        Assert.That(Hulp.Draai("mono", [Setup(), "/S", "/log=" + log], ("HOME", thuis)).Code, Is.Zero);
        Assert.That(File.ReadAllText(log), Does.StartWith("0 Zip 1.0.0 is geïnstalleerd"));
        // The install location lies under HOME in .local/share/Programs/Zip.
        var exe = Path.Combine(thuis, ".local", "share", "Programs", "Zip", "Zip.exe");
        Assert.That(new[] { "Zip.exe", "Zip.exe.config", "libwindows.so" }.All(f => File.Exists(Path.Combine(Path.GetDirectoryName(exe)!, f))));
        var register = Path.Combine(thuis, ".mono", "registry", "CurrentUser", "software");
        // Mono keeps registry keys as folders with a values.xml. This one is the context-menu
        // command for any file type.
        Assert.That(File.ReadAllText(Path.Combine(register, "classes", "*", "shell", "zip", "shell", "1hier", "command", "values.xml")), Does.Contain("--hier"));
        Assert.That(File.ReadAllText(Path.Combine(register, "microsoft", "windows", "currentversion", "uninstall", "zip", "values.xml")), Does.Contain("1.0.0"));

        // Een draaiende geïnstalleerde Zip wordt eerst gesloten.
        var info = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false };
        info.EnvironmentVariables["HOME"] = thuis;
        using (var zip = Process.Start(info)!)
        {
            Thread.Sleep(3000);
            Assert.That(Hulp.Draai("mono", [Setup(), "/S"], ("HOME", thuis)).Code, Is.Zero);
            Assert.That(zip.WaitForExit(1000));
        }

        // timeout bounds the removal to 60 seconds, so a hang fails the test instead of stalling
        // the run.
        Assert.That(Hulp.Draai("timeout", ["60", "mono", exe, "--verwijderen", "/S"], ("HOME", thuis)).Code, Is.Zero);
        Assert.That(File.Exists(exe), Is.False);
        // No .url file and no registry key under shell/zip may remain anywhere in HOME.
        Assert.That(Directory.GetFiles(thuis, "*", SearchOption.AllDirectories).Where(f => f.EndsWith(".url") || f.Contains(Path.Combine("shell", "zip"))), Is.Empty);
    }

    /// <summary>Een kopie van Zip.exe, ondertekend met Mono's makecert en signcode onder een proefwortel die de gebruiker vertrouwt.</summary>
    static string Ondertekend(string thuis, string naam)
    {
        var map = Hulp.NieuweMap();
        string P(string f) => Path.Combine(map, f);
        (string, string) env = ("HOME", thuis);
        // The test root is made and trusted only once per HOME. Later calls issue their
        // certificates from the existing root.
        if (!File.Exists(Path.Combine(thuis, "wortel.cer")))
        {
            Hulp.Draai("makecert", ["-r", "-n", "CN=Proefwortel", "-sv", Path.Combine(thuis, "wortel.pvk"), Path.Combine(thuis, "wortel.cer")], env);
            Hulp.Draai("certmgr", ["-add", "-c", "Trust", Path.Combine(thuis, "wortel.cer")], env);
        }
        // A leaf certificate with the given subject name is issued by the test root.
        Hulp.Draai("makecert", ["-iv", Path.Combine(thuis, "wortel.pvk"), "-ic", Path.Combine(thuis, "wortel.cer"), "-n", "CN=" + naam, "-eku", "1.3.6.1.5.5.7.3.3", "-sv", P("c.pvk"), P("c.cer")], env);
        // cert2spc converts the certificate into the SPC file that signcode takes.
        Hulp.Draai("cert2spc", [P("c.cer"), P("c.spc")], env);
        File.Copy(Path.Combine(Hulp.Project, "bin", "Zip.exe"), P("Zip-Setup-2.0.0.exe"));
        // Only the signing step's exit code is asserted; the earlier tool calls are not checked.
        Assert.That(Hulp.Draai("signcode", ["-spc", P("c.spc"), "-v", P("c.pvk"), P("Zip-Setup-2.0.0.exe")], env).Code, Is.Zero);
        return P("Zip-Setup-2.0.0.exe");
    }

    [Test]
    public void Handtekening_alleen_van_voorbeeld_software()
    {
        var thuis = Hulp.NieuweMap();
        // An unsigned file gives exit code 1 with that exact line.
        Assert.That(Hulp.Draai("mono", [Hulp.ZipExe, "--handtekening", Hulp.ZipExe], ("HOME", thuis)), Is.EqualTo((1, "Het bestand is niet ondertekend.\n")));
        var goed = Ondertekend(thuis, "Voorbeeld Software");
        Assert.That(Hulp.Draai("mono", [Hulp.ZipExe, "--handtekening", goed], ("HOME", thuis)), Is.EqualTo((0, "Ondertekend door Voorbeeld Software\n")));
        // Eén byte veranderd na het ondertekenen.
        var bytes = File.ReadAllBytes(goed);
        // Flipping one bit after signing must make the signature fail to match the contents.
        bytes[5000] ^= 1;
        File.WriteAllBytes(goed, bytes);
        Assert.That(Hulp.Draai("mono", [Hulp.ZipExe, "--handtekening", goed], ("HOME", thuis)), Is.EqualTo((1, "De handtekening klopt niet met de inhoud van het bestand.\n")));
        // A valid signature under the trusted root but with a different signer name is still
        // refused with exit code 1.
        Assert.That(Hulp.Draai("mono", [Hulp.ZipExe, "--handtekening", Ondertekend(thuis, "Iemand Anders")], ("HOME", thuis)).Code, Is.EqualTo(1));
    }

    [Test]
    public void Updater_leest_de_feed_en_weigert_een_fout_controlegetal()
    {
        // Updater leest ZIP_UPDATES één keer, bij het eerste gebruik.
        var poort = new Random().Next(20000, 40000);
        Environment.SetEnvironmentVariable("ZIP_UPDATES", $"http://localhost:{poort}/");
        var rel = Updater.Parse("version: 2.0.0\nfiles:\n  - url: Zip-Setup-2.0.0.exe\n    size: 3\npath: Zip-Setup-2.0.0.exe\nsha512: abc\n");
        // path, sha512 and the size from the files list end up in the Release: ("2.0.0",
        // "Zip-Setup-2.0.0.exe", "abc", 3).
        Assert.That(rel, Is.EqualTo(new Updater.Release("2.0.0", "Zip-Setup-2.0.0.exe", "abc", 3)));
        // IsNewer is strict: an equal version is not newer.
        Assert.That((Updater.IsNewer("2.0.0", "1.0.0"), Updater.IsNewer("1.0.0", "1.0.0")), Is.EqualTo((true, false)));
        // A path that climbs out with ../ is rejected as invalid data.
        Assert.Throws<InvalidDataException>(() => Updater.Parse("version: 2.0.0\npath: ../x.exe\nsha512: abc\n"));

        // Een feed op deze machine (python3 -m http.server): eerst een installer waarvan het controlegetal niet klopt,
        // dan een die klopt maar niet ondertekend is.
        var feed = Hulp.NieuweMap();
        File.WriteAllBytes(Path.Combine(feed, "Zip-Setup-2.0.0.exe"), [1, 2, 3]);
        // Feed writes the base64 SHA-512 of the given bytes. The first feed hashes {9} while the
        // served file holds {1, 2, 3}, so the check must fail.
        string Feed(byte[] inhoud) => $"version: 2.0.0\npath: Zip-Setup-2.0.0.exe\nsha512: {Convert.ToBase64String(SHA512.Create().ComputeHash(inhoud))}\n";
        File.WriteAllText(Path.Combine(feed, "latest.yml"), Feed([9]));
        using var server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {poort} --directory {feed}") { UseShellExecute = false, RedirectStandardError = true })!;
        try
        {
            Updater.Release? nieuw = null;
            // The check is retried every 100 ms while the server starts. From the 50th attempt the
            // filter no longer matches, so that attempt's exception fails the test.
            for (int i = 0; nieuw == null; i++)
                try { nieuw = Task.Run(() => Updater.CheckAsync()).Result; }
                catch (AggregateException) when (i < 50) { Thread.Sleep(100); }
            Assert.That(nieuw.Version, Is.EqualTo("2.0.0"));
            // Fout runs the download on a worker, expects it to throw and returns the inner
            // exception's message.
            string Fout() => Assert.Throws<AggregateException>(() => Task.Run(() => Updater.DownloadAndStartAsync(nieuw, new Progress<int>())).Wait())!.InnerException!.Message;
            Assert.That(Fout(), Does.Contain("controlegetal"));
            // A download with a wrong checksum must not be left behind in the temporary update
            // folder.
            Assert.That(File.Exists(Path.Combine(Path.GetTempPath(), "Zip-update", "Zip-Setup-2.0.0.exe")), Is.False);
            // The checksum now matches, so the refusal comes from the missing signature.
            nieuw = Updater.Parse(Feed([1, 2, 3]));
            Assert.That(Fout(), Is.EqualTo("Het bestand is niet ondertekend. Niets geïnstalleerd."));
        }
        finally { server.Kill(); }
    }
}
