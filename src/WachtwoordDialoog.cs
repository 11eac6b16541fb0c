/*
 * Modal password prompt for an archive. The wording changes when a previous attempt was wrong, and
 * Vraag returns the typed text or null.
 */
namespace Zip;

/// <summary>Vraagt om het wachtwoord van een beveiligd archief. Tonen kan met het vinkje.</summary>
internal sealed class WachtwoordDialoog : Dialoog
{
    private readonly TextBox _veld;

    public string Wachtwoord => _veld.Text;

    internal WachtwoordDialoog(string archief, bool fout) : base("Wachtwoord")
    {
        Tekst(fout ? $"Het wachtwoord klopt niet. Probeer het opnieuw voor {Path.GetFileName(archief)}." : $"{Path.GetFileName(archief)} is beveiligd met een wachtwoord.");
        _veld = new TextBox { UseSystemPasswordChar = true, Width = LogicalToDeviceUnits(320), Margin = new Padding(0, 4, 0, 4) };
        Inhoud.Controls.Add(_veld);
        var toon = new CheckBox { Text = "Wachtwoord tonen", AutoSize = true };
        toon.CheckedChanged += (_, _) => _veld.UseSystemPasswordChar = !toon.Checked;
        Inhoud.Controls.Add(toon);
        Knop("Annuleren", DialogResult.Cancel);
        AcceptButton = Knop("OK", DialogResult.OK, accent: true);
        // Annuleren was added first, so it is Controls[0], and the right-to-left row places it
        // rightmost.
        CancelButton = Knoppen.Controls[0] as Button;
        Shown += (_, _) => _veld.Focus();
    }

    public static string? Vraag(IWin32Window? eigenaar, string archief, bool fout)
    {
        using var dlg = new WachtwoordDialoog(archief, fout);
        // Without an owner, CenterParent has nothing to center on, so the dialog is centered on
        // the screen instead.
        if (eigenaar is null) dlg.StartPosition = FormStartPosition.CenterScreen;
        // Cancelling and confirming an empty field both yield null, so a caller cannot tell the
        // two apart.
        return dlg.ShowDialog(eigenaar) == DialogResult.OK && dlg.Wachtwoord != "" ? dlg.Wachtwoord : null;
    }
}
