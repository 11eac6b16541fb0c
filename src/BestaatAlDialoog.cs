/*
 * Asks whether to replace, skip or stop when a target already exists, and returns the answer as a
 * Keuze. With the checkbox ticked, the answer comes back as its "for all" variant.
 */
namespace Zip;

/// <summary>Wat te doen als het doel al bestaat. Met een vinkje onder aan geldt het antwoord voor alle volgende bestanden in die ene handeling.</summary>
internal sealed class BestaatAlDialoog : Dialoog
{
    private readonly CheckBox _alles;
    /// <summary>
    /// Stays Stoppen unless Vervangen or Overslaan is clicked, so the Stoppen button, Escape and
    /// the close box all yield Stoppen.
    /// </summary>
    private Keuze _keuze = Keuze.Stoppen;

    internal BestaatAlDialoog(string naam, string waar) : base("Bestand bestaat al")
    {
        Tekst($"{naam} bestaat al {waar}.");
        Tekst("Wil je het vervangen?", sub: true);
        _alles = new CheckBox { Text = "Voor alle volgende bestanden hetzelfde doen", AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        Inhoud.Controls.Add(_alles);
        var stop = Knop("Stoppen", DialogResult.Cancel);
        var skip = Knop("Overslaan", DialogResult.No);
        var ja = Knop("Vervangen", DialogResult.Yes, accent: true);
        AcceptButton = ja;
        CancelButton = stop;
        ja.Click += (_, _) => _keuze = _alles.Checked ? Keuze.AllesOverschrijven : Keuze.Overschrijven;
        skip.Click += (_, _) => _keuze = _alles.Checked ? Keuze.AllesOverslaan : Keuze.Overslaan;
    }

    public static Keuze Vraag(IWin32Window? eigenaar, string naam, string waar)
    {
        using var dlg = new BestaatAlDialoog(naam, waar);
        dlg.ShowDialog(eigenaar);
        // The result of ShowDialog is ignored because the button handlers have already put the
        // answer in _keuze.
        return dlg._keuze;
    }
}
