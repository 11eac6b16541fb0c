/*
 * The user's settings, kept as one small JSON file in the user's application-data folder. A
 * missing or unreadable file gives the defaults; saving never throws.
 */
using System.Text.Json;

namespace Zip;

public sealed class Instellingen
{
    /// <summary>"donker", "licht" of "systeem".</summary>
    public string Thema { get; set; } = "systeem";
    public Formaat Formaat { get; set; } = Formaat.Zip;
    public Niveau Niveau { get; set; } = Niveau.Normaal;
    public Versleuteling Versleuteling { get; set; } = Versleuteling.Aes256;
    /// <summary>De venstermaat in eenheden van 96 dpi.</summary>
    public int Breedte { get; set; } = 900;
    public int Hoogte { get; set; } = 560;
    public DateTime LaatsteUpdateCheck { get; set; }

    static string Bestand => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zip", "instellingen.json");

    public static Instellingen Laad()
    {
        try { return JsonSerializer.Deserialize<Instellingen>(File.ReadAllText(Bestand)) ?? new(); }
        catch { return new(); }
    }

    public void Bewaar()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Bestand)!);
            File.WriteAllText(Bestand, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}
