/*
 * Runs the program's --proef self-check over the whole example set and reads its log. Exactly one
 * FOUT line is expected, for the missing first rar part. Every other archive, apart from
 * gevaarlijk.zip and los.txt.gz, must be reported equal to the source.
 */
namespace Zip.Tests;

public class ProefTests
{
    [Test]
    public void Proef_op_de_voorbeelden_is_goed_op_de_rar_delen_na()
    {
        var log = Path.Combine(Hulp.NieuweMap(), "log.txt");
        var (code, uit) = Hulp.Zip(["--proef", Hulp.Voorbeelden, log],
            ("ZIP_PROEF_7Z", "/usr/bin/7z"), ("PATH", Path.Combine(Hulp.Project, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH")));
        var regels = File.ReadAllLines(log);
        Assert.That(regels.Where(r => r.StartsWith("FOUT")), Is.EqualTo(new[] { $"FOUT deel ontbreekt: FileNotFoundException: Could not find file \"{Hulp.Voorbeelden}/archieven/kop-delen.part1.rar\"" }), uit);
        foreach (var naam in Directory.GetFiles(Path.Combine(Hulp.Voorbeelden, "archieven")).Select(Path.GetFileName).Where(n => n is not "gevaarlijk.zip" and not "los.txt.gz"))
            Assert.That(regels, Has.Some.StartsWith(naam + ": ").And.EndsWith("gelijk aan de bron"), naam);
        Assert.That(regels, Has.Some.Contains("Windows (tar) opent hem"));
        // The log ends with the error count, and exit code 1 follows from that single error.
        Assert.That(regels.Last(), Is.EqualTo("1 FOUTEN"));
        Assert.That(code, Is.EqualTo(1));
    }
}
