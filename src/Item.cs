/*
 * The small values that pass between Archief, Werk, Inpakken and the windows: one entry of an
 * archive, a progress report, the outcome of extracting or packing, the answer to an existing
 * file, and the two errors that the windows answer with a dialog.
 */
namespace Zip;

/// <summary>Eén regel van een archief; Pad met "/" en zonder "/" aan het eind.</summary>
public sealed record Item(string Pad, bool IsMap, long Grootte, long Ingepakt, DateTime? Gewijzigd, bool Versleuteld)
{
    public string Naam => Pad[(Pad.LastIndexOf('/') + 1)..];
    /// <summary>De map waarin het staat; "" bovenin.</summary>
    public string Ouder => Pad.Contains('/') ? Pad[..Pad.LastIndexOf('/')] : "";
}

/// <summary>Hoe ver het werk is: Klaar en Totaal in bytes, Bestanden het aantal afgemaakte.</summary>
public sealed record Voortgang(string? Bestand, long Klaar, long Totaal, int Bestanden);

/// <summary>Wat uitpakken of inpakken opleverde.</summary>
public sealed record Uitkomst(int Bestanden, int Overgeslagen, List<string> Fouten, bool Gestopt);

/// <summary>Het antwoord op een bestand dat er al is.</summary>
public enum Keuze { Overschrijven, AllesOverschrijven, Overslaan, AllesOverslaan, Stoppen }

/// <summary>Er is een wachtwoord nodig; WasFout als het gegeven wachtwoord niet klopte.</summary>
public sealed class WachtwoordNodigException(bool wasFout)
    : Exception(wasFout ? "Het wachtwoord klopt niet." : "Er is een wachtwoord nodig.")
{
    public bool WasFout { get; } = wasFout;
}

/// <summary>Zip kan dit archief niet openen.</summary>
public sealed class NietOndersteundException(string message) : Exception(message);

/// <summary>Groottes en aantallen zoals een mens ze leest.</summary>
public static class Maat
{
    static readonly System.Globalization.CultureInfo Nl = new("nl-NL");

    public static string Bytes(long n)
    {
        if (n < 1024) return n == 1 ? "1 byte" : $"{n} bytes";
        string[] eenheden = ["kB", "MB", "GB", "TB"];
        double w = n;
        var i = -1;
        do { w /= 1024; i++; } while (w >= 1024 && i < eenheden.Length - 1);
        return w.ToString(w < 100 ? "0.#" : "0", Nl) + " " + eenheden[i];
    }

    public static string Aantal(long n, string enkel, string meervoud) => $"{n} {(n == 1 ? enkel : meervoud)}";
}
