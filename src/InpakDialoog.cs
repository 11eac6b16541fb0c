/*
 * Collects the settings for a new archive from the selected paths: a free name in the folder of
 * the first path, the format, the level and, for zip only, a password with a choice of encryption.
 * Changing the format, the password or the show checkbox re-runs ZetBedieningBij to enable the
 * right fields, and changing the format also swaps the name's extension. The Inpakken button
 * validates everything and writes the choices back to Instellingen before closing with OK, after
 * which callers read Doel, Formaat, Niveau, Wachtwoord and Versleuteling.
 */
using System.Windows.Forms;

namespace Zip;

/// <summary>Naam, formaat, inpakniveau en wachtwoord voor een nieuw archief.</summary>
internal sealed class InpakDialoog : Dialoog
{
    private readonly TextBox _naam, _ww, _ww2;
    private readonly ComboBox _formaat, _niveau, _versleuteling;
    private readonly CheckBox _toon;
    private readonly Label _uitleg;
    private readonly string _map;
    /// <summary>
    /// Set by MetWachtwoord, which must be called before the form is shown, because Shown copies it
    /// into the fields.
    /// </summary>
    private (string, Versleuteling)? _voorPlaatje;

    /// <summary>
    /// Built from the trimmed name, so "  doos.zip " becomes doos.zip inside _map.
    /// </summary>
    public string Doel => Path.Combine(_map, _naam.Text.Trim());
    /// <summary>
    /// These casts rely on each list's item order matching the enum: the first item of each list is
    /// value 0.
    /// </summary>
    public Formaat Formaat => (Formaat)_formaat.SelectedIndex;
    public Niveau Niveau => (Niveau)_niveau.SelectedIndex;
    /// <summary><c>null</c> betekent geen wachtwoord.</summary>
    public string? Wachtwoord => Formaat == Formaat.Zip && _ww.Text != "" ? _ww.Text : null;
    public Versleuteling Versleuteling => (Versleuteling)_versleuteling.SelectedIndex;

    /// <summary>Vult het wachtwoord en de versleuteling vooraf in; ze worden gezet zodra het venster getoond wordt.</summary>
    internal InpakDialoog MetWachtwoord(string ww, Versleuteling v) { _voorPlaatje = (ww, v); return this; }

    public InpakDialoog(IReadOnlyList<string> paden, Instellingen inst) : base("Inpakken")
    {
        Label L(string t) => new() { Text = t, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 12, 6) };
        // The trailing backslash is trimmed first, so a selected folder given as C:\Data\Foto\
        // yields C:\Data rather than the folder itself. When there is no parent folder, the
        // Desktop is used.
        _map = Path.GetDirectoryName(Path.GetFullPath(paden[0]).TrimEnd(['\\'])) ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var omschr = paden.Count == 1 ? Path.GetFileName(paden[0].TrimEnd(['\\'])) : $"{paden.Count} onderdelen";
        Tekst($"{omschr} inpakken in {_map}");
        // Naam en instellingen in een tabel.
        var tabel = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        tabel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tabel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _formaat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = LogicalToDeviceUnits(320) };
        _formaat.Items.AddRange(new object[] { "zip (werkt overal)", "tar.gz (voor Linux-servers)" });
        _formaat.SelectedIndex = (int)inst.Formaat;
        _niveau = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = LogicalToDeviceUnits(320) };
        _niveau.Items.AddRange(new object[] { "Snel", "Normaal", "Zo klein mogelijk (langzamer)", "Niet inpakken, alleen bundelen" });
        _niveau.SelectedIndex = (int)inst.Niveau;
        _naam = new TextBox { Width = LogicalToDeviceUnits(320) };
        // Starts from a name built from the paths, adds the extension of the remembered format and
        // makes the name unique within _map.
        _naam.Text = Path.GetFileName(Inpakken.VrijeNaam(_map, Inpakken.VoorgesteldeNaam(paden), Inpakken.Extensie(inst.Formaat)));
        tabel.Controls.Add(L("Naam"), 0, 0);
        tabel.Controls.Add(_naam, 1, 0);
        tabel.Controls.Add(L("Soort"), 0, 1);
        tabel.Controls.Add(_formaat, 1, 1);
        tabel.Controls.Add(L("Inpakken"), 0, 2);
        tabel.Controls.Add(_niveau, 1, 2);
        // Wachtwoord twee keer, want in puntjes is niet te zien wat er getikt is. Tonen is een vinkje.
        _ww = new TextBox { UseSystemPasswordChar = true, Width = LogicalToDeviceUnits(320) };
        _ww2 = new TextBox { UseSystemPasswordChar = true, Width = LogicalToDeviceUnits(320), Enabled = false };
        _toon = new CheckBox { Text = "Wachtwoord tonen", AutoSize = true, Margin = new Padding(0, 2, 0, 4) };
        _versleuteling = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = LogicalToDeviceUnits(320), Enabled = false };
        _versleuteling.Items.AddRange(new[] { "AES-256 (veilig, aanbevolen)", "ZipCrypto (oud en zwak)" });
        _versleuteling.SelectedIndex = (int)inst.Versleuteling;
        _uitleg = new Label { Tag = "sub", AutoSize = true, MaximumSize = new System.Drawing.Size(LogicalToDeviceUnits(320), 0), Margin = new Padding(3, 2, 3, 4) };
        tabel.Controls.Add(L("Wachtwoord"), 0, 3);
        tabel.Controls.Add(_ww, 1, 3);
        tabel.Controls.Add(L("Nog een keer"), 0, 4);
        tabel.Controls.Add(_ww2, 1, 4);
        tabel.Controls.Add(_toon, 1, 5);
        tabel.Controls.Add(L("Versleuteling"), 0, 6);
        tabel.Controls.Add(_versleuteling, 1, 6);
        tabel.Controls.Add(_uitleg, 1, 7);
        Inhoud.Controls.Add(tabel);
        _ww.TextChanged += (_, _) => ZetBedieningBij();
        _toon.CheckedChanged += (_, _) => ZetBedieningBij();
        _versleuteling.SelectedIndexChanged += (_, _) => ZetBedieningBij();
        _formaat.SelectedIndexChanged += (_, _) => ZetBedieningBij();
        // Called once so the enabled state and the explanation match the preselected format before
        // any event fires.
        ZetBedieningBij();
        // Bij een ander formaat de extensie van de naam aanpassen.
        _formaat.SelectedIndexChanged += (_, _) =>
        {
            var t = _naam.Text.Trim();
            foreach (var e in new[] { ".tar.gz", ".zip" })
                if (t.EndsWith(e, StringComparison.OrdinalIgnoreCase)) { t = t[..^e.Length]; break; }
            _naam.Text = t + Inpakken.Extensie(Formaat);
        };
        Knop("Annuleren", DialogResult.Cancel);
        // DialogResult.None keeps a click from closing the form, so the handler can refuse and
        // leave the dialog open.
        var ok = Knop("Inpakken", DialogResult.None, accent: true);
        AcceptButton = ok;
        CancelButton = Knoppen.Controls[0] as Button;
        ok.Click += (_, _) =>
        {
            var naam = _naam.Text.Trim();
            if (naam == "" || naam.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            { MessageBox.Show(this, "Die naam kan niet als bestandsnaam.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Het wachtwoord nakijken voordat er ingepakt wordt.
            var ww = Wachtwoord;
            if (ww != null)
            {
                var fout = Inpakken.WachtwoordProbleem(ww);
                // With the password shown, the second field is cleared and disabled, so the repeat
                // check applies only while the password is hidden.
                if (fout == null && !_toon.Checked && _ww2.Text != ww) fout = _ww2.Text == "" ? "Typ het wachtwoord nog een keer, ter controle." : "De twee wachtwoorden zijn niet hetzelfde.";
                if (fout != null)
                {
                    MessageBox.Show(this, fout, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    (_ww2.Enabled && _ww2.Text != ww && Inpakken.WachtwoordProbleem(ww) == null ? _ww2 : _ww).Focus();
                    return;
                }
            }
            // Adding the extension changes _naam, so Doel below already includes it.
            if (!naam.EndsWith(Inpakken.Extensie(Formaat), StringComparison.OrdinalIgnoreCase)) _naam.Text = naam + Inpakken.Extensie(Formaat);
            // The default button is No, so pressing Enter here keeps the existing file and leaves
            // the dialog open.
            if (File.Exists(Doel) && MessageBox.Show(this, $"{Path.GetFileName(Doel)} bestaat al. Vervangen?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            inst.Formaat = Formaat; inst.Niveau = Niveau;
            // The encryption choice is remembered only when a password is in use, since otherwise
            // its list was disabled and no choice was made.
            if (Wachtwoord != null) inst.Versleuteling = Versleuteling;
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        };
        Shown += (_, _) =>
        {
            // Filling _ww fires TextChanged, which enables the repeat field and the encryption
            // list. The saved encryption choice is then selected.
            if (_voorPlaatje is var (ww, v)) { _ww.Text = _ww2.Text = ww; _versleuteling.SelectedIndex = (int)v; }
            _naam.Focus();
            // Selects the name without its extension, so typing replaces only the base:
            // "archief.tar.gz" selects "archief". A name without a dot selects nothing, because -1
            // is raised to 0.
            var punt = _naam.Text.EndsWith(".tar.gz") ? _naam.Text.Length - 7 : _naam.Text.LastIndexOf('.');
            _naam.Select(0, Math.Max(0, punt));
        };
    }

    /// <summary>Een wachtwoord kan alleen bij zip; het tweede veld en de versleutelingskeuze alleen als er een wachtwoord is.</summary>
    private void ZetBedieningBij()
    {
        bool zip = Formaat == Formaat.Zip, ww = zip && _ww.Text != "";
        // The repeat field is enabled only when there is a password and it is hidden.
        _ww.Enabled = _toon.Enabled = zip; _ww2.Enabled = ww && !_toon.Checked; _versleuteling.Enabled = ww;
        _ww.UseSystemPasswordChar = _ww2.UseSystemPasswordChar = !_toon.Checked;
        // Clearing the repeat field means a shown password is never checked against an old repeat.
        if (_toon.Checked) _ww2.Text = "";
        // The explanation stays empty for a zip without a password.
        _uitleg.Text = !zip ? "Een wachtwoord kan alleen op een zip." : !ww ? "" : Versleuteling == Versleuteling.Aes256 ? "Open te maken met Zip, 7-Zip, WinRAR, WinZip en op een Mac. Windows zelf kan AES niet openen: wie geen van die programma's heeft, moet er een installeren." : "ZipCrypto opent elk zip-programma, ook Windows zelf, maar het is in korte tijd te kraken. Alleen voor als de ontvanger echt niets anders heeft; nooit voor gevoelige gegevens.";
    }
}
