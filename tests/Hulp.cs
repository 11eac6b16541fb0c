/*
 * Shared helpers for the tests. Paths are derived from the NUnit test directory, and each call of
 * NieuweMap gives a fresh temporary folder. The example set is built lazily by the project's shell
 * script and reused for the rest of the process. A process runner captures both output streams,
 * and Inhoud takes a snapshot of a folder's files so two trees can be compared as dictionaries.
 */
using System.Diagnostics;

namespace Zip.Tests;

/// <summary>Zip als proces starten, de voorbeeldmap maken en tijdelijke mappen.</summary>
static class Hulp
{
    public static string Bin => TestContext.CurrentContext.TestDirectory;
    public static string ZipExe => Path.Combine(Bin, "Zip.exe");
    /// <summary>
    /// The project root is two levels above the test directory.
    /// </summary>
    public static string Project => Path.GetFullPath(Path.Combine(Bin, "..", ".."));

    public static string NieuweMap()
    {
        // Eight hex characters of a new GUID make a folder name that is unlikely to clash with
        // earlier runs.
        var map = Path.Combine(Path.GetTempPath(), "zip-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(map);
        return map;
    }

    /// <summary>De voorbeeldmap van het proefscript, één keer per testrun gemaakt.</summary>
    public static string Voorbeelden => _voorbeelden ??= MaakVoorbeelden();
    static string? _voorbeelden;
    static string MaakVoorbeelden()
    {
        var map = Path.Combine(NieuweMap(), "proef");
        var (code, uit) = Draai("sh", [Path.Combine(Project, "proef", "maak-voorbeelden.sh"), map]);
        Assert.That(code, Is.Zero, uit);
        return map;
    }
    public static string Archief(string naam) => Path.Combine(Voorbeelden, "archieven", naam);
    public static string Bron => Path.Combine(Voorbeelden, "bron", "Vakantie é");

    /// <summary>Start Zip.exe met mono; env zet omgevingsvariabelen voor dat ene proces.</summary>
    public static (int Code, string Uit) Zip(string[] args, params (string, string)[] env) => Draai("mono", [ZipExe, .. args], env);

    public static (int Code, string Uit) Draai(string exe, string[] args, params (string Naam, string Waarde)[] env)
    {
        // Each argument is wrapped in double quotes with inner quotes backslash-escaped, so paths
        // with spaces or é arrive as single arguments.
        var info = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (naam, waarde) in env) info.EnvironmentVariables[naam] = waarde;
        using var p = Process.Start(info)!;
        // Standard error is read asynchronously while standard output is read to its end, so
        // neither pipe can fill and stall the child.
        var fout = p.StandardError.ReadToEndAsync();
        var uit = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // The returned text is standard output followed by standard error.
        return (p.ExitCode, uit + fout.Result);
    }

    /// <summary>Bestanden onder map, relatief en met hun inhoud.</summary>
    public static Dictionary<string, string> Inhoud(string map) =>
        Directory.GetFiles(map, "*", SearchOption.AllDirectories)
            .ToDictionary(f => f[(map.Length + 1)..], f => Convert.ToBase64String(File.ReadAllBytes(f)));
}
