/*
 * Runs opening, extracting and creating archives for the dialogs and the Explorer menu. Each job
 * runs through VoortgangForm.Doe. A WachtwoordNodigException leads to a password question and a
 * new attempt. Any other exception becomes a warning box with text from Uitleg, and the method
 * returns null. Uitpakken uses Openen to reopen an archive with a new password and passes the new
 * archive back through ref. Hier and SnelInpakken have no owner window and ask for no choices
 * first.
 */
using System.IO;
using System.Windows.Forms;

namespace Zip;

/// <summary>
/// Voert het openen, uitpakken en inpakken uit, met één afspraak voor
/// wachtwoorden en foutmeldingen.
/// </summary>
static class Werk
{
    /// <summary>
    /// Opent een archief. Als het een wachtwoord nodig heeft, wordt om
    /// het wachtwoord gevraagd.
    /// </summary>
    public static Archief Openen(IWin32Window eigenaar, string pad, string wachtwoord = null)
    {
        bool fout = false;
        // Repeats the open with each new password until it works, the password dialog returns
        // null, or another error occurs.
        while (true)
        {
            try
            {
                return VoortgangForm.Doe(eigenaar, "Openen", Path.GetFileName(pad),
                    (_, __, ct) => Archief.Open(pad, wachtwoord, ct));
            }
            catch (WachtwoordNodigException e)
            {
                // WasFout is passed on to the dialog, which is told whether the last attempt had a
                // password that did not fit.
                fout = e.WasFout;
                wachtwoord = WachtwoordDialoog.Vraag(eigenaar, pad, fout);
                if (wachtwoord == null) return null;
            }
            catch (Exception ex)
            {
                Melding(eigenaar, Path.GetFileName(pad) + " kan niet geopend worden.\n\n"
                    + Uitleg(ex));
                return null;
            }
        }
    }

    /// <summary>
    /// Pakt een archief uit. Geeft null terug als het niet werd gedaan.
    /// Als er om een wachtwoord is gevraagd, wijst a daarna naar het
    /// opnieuw geopende archief.
    /// </summary>
    public static Uitkomst Uitpakken(IWin32Window eigenaar, ref Archief a, string doel,
        IReadOnlyCollection<string> keuze, string weglaten)
    {
        // A ref parameter cannot be used inside a lambda, so the work uses a local copy that is
        // written back to a only after success.
        var archief = a;
        while (true)
        {
            try
            {
                string titel = Path.GetFileName(archief.Bestand) + " uitpakken naar " + doel;
                var uitkomst = VoortgangForm.Doe(eigenaar, "Uitpakken", titel,
                    (f, p, ct) => archief.Uitpakken(doel, keuze, weglaten, naam =>
                        f.Vraag(w => BestaatAlDialoog.Vraag(w, naam, "in de doelmap")), p, ct));
                a = archief;

                // At most 12 errors are listed; with 15 the text ends with "... en nog 3".
                if (uitkomst.Fouten.Count > 0)
                    Melding(eigenaar, Maat.Aantal(uitkomst.Bestanden, "bestand", "bestanden")
                        + " uitgepakt, maar niet alles lukte:\n\n"
                        + string.Join("\n", uitkomst.Fouten.Take(12))
                        + (uitkomst.Fouten.Count > 12 ? $"\n... en nog {uitkomst.Fouten.Count - 12}" : ""));
                return uitkomst;
            }
            catch (WachtwoordNodigException e)
            {
                string pw = WachtwoordDialoog.Vraag(eigenaar, archief.Bestand, e.WasFout);
                if (pw == null) return null;
                // Openen can itself ask again if this password is also wrong. The reopened archive
                // replaces archief, and the loop extracts again.
                var opnieuw = Openen(eigenaar, archief.Bestand, pw);
                if (opnieuw == null) return null;
                archief = opnieuw;
            }
            catch (Exception e)
            {
                Melding(eigenaar, "Uitpakken is niet gelukt.\n\n" + Uitleg(e));
                return null;
            }
        }
    }

    /// <summary>
    /// Pakt een archief uit in de map ernaast, zonder dat er iets
    /// gevraagd wordt. Voor het Verkenner-menu.
    /// </summary>
    public static void Hier(string pad)
    {
        var a = Openen(null, pad);
        // A null keuze and an empty weglaten extract the whole archive into the archive's own
        // folder; the result is not used.
        if (a != null) Uitpakken(null, ref a, Path.GetDirectoryName(a.Bestand), null, "");
    }

    /// <summary>
    /// Pakt uit in een map die heet als het archief zelf. Heeft het archief
    /// één bovenmap, dan komt er geen tweede map omheen.
    /// </summary>
    public static string NaarEigenMap(IWin32Window eigenaar, Archief a, IReadOnlyCollection<string> keuze = null)
    {
        string map = Path.GetDirectoryName(a.Bestand);
        string doel = Archief.EigenMapNaam(a.Bestand);
        // Zodra iemand alleen een deel van het archief had aangevinkt, klopt
        // het nooit meer om de enige bovenmap uit het archief te pakken.
        string enige = keuze == null ? a.EnigeBovenmap() : null;
        string bestemming = Path.Combine(map, doel);

        Uitkomst uit;
        if (enige != null && enige.Equals(doel, StringComparison.OrdinalIgnoreCase))
            uit = Uitpakken(eigenaar, ref a, map, null, "");
        else if (enige != null)
            uit = Uitpakken(eigenaar, ref a, bestemming, null, enige);
        else
            uit = Uitpakken(eigenaar, ref a, bestemming, keuze, "");

        // The first branch also returns bestemming, because that is where the top folder ends up.
        // The result is null when Uitpakken gave null or reports Gestopt.
        return (uit != null && !uit.Gestopt) ? bestemming : null;
    }

    /// <summary>
    /// Maakt een archief. Geeft null terug als het niet werd gedaan.
    /// </summary>
    public static string Maak(IWin32Window eigenaar, IReadOnlyCollection<string> paden, string doel,
        Formaat f, Niveau n, string wachtwoord = null,
        Versleuteling versleuteling = Versleuteling.Aes256)
    {
        try
        {
            var uit = VoortgangForm.Doe(eigenaar, "Inpakken", "Inpakken in " + Path.GetFileName(doel),
                (_, p, ct) => Inpakken.Maak(paden, doel, f, n, p, ct, wachtwoord, versleuteling));
            if (uit.Gestopt) return null;

            // Unlike Uitpakken, the list of unreadable files is cut at 12 without saying how many
            // are left out.
            if (uit.Fouten.Count > 0)
                Melding(eigenaar, Path.GetFileName(doel)
                    + " is gemaakt, maar deze bestanden konden niet gelezen worden:\n\n"
                    + string.Join("\n", uit.Fouten.Take(12)));
            return doel;
        }
        catch (Exception e)
        {
            Melding(eigenaar, "Inpakken is niet gelukt.\n\n" + Uitleg(e));
            return null;
        }
    }

    /// <summary>
    /// Het rechts-klik-menu: meteen, zonder dat er iets gevraagd wordt.
    /// </summary>
    public static void SnelInpakken(IReadOnlyList<string> paden)
    {
        // Trimming the trailing backslash makes a selected folder like "C:\Data\" give its parent
        // "C:\" instead of "C:\Data". Needs at least one path, because of paden[0].
        string doel = Inpakken.VrijeNaam(
            Path.GetDirectoryName(Path.GetFullPath(paden[0]).TrimEnd('\\')),
            Inpakken.VoorgesteldeNaam(paden), ".zip");
        Maak(null, paden, doel, Formaat.Zip, Program.Instellingen.Niveau);
    }

    /// <summary>
    /// Het rechts-klik-menu: eerst de keuzes vragen, dan pas inpakken.
    /// </summary>
    public static void InpakkenMetVragen(IReadOnlyList<string> paden)
    {
        // With no owner window, the dialog is centered on the screen and gets its own taskbar
        // button.
        using var d = new InpakDialoog(paden, Program.Instellingen) { StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = true };
        if (d.ShowDialog() != DialogResult.OK) return;
        // The settings are saved as soon as OK is pressed, before packing, so the choices are kept
        // even if Maak fails.
        Program.Instellingen.Bewaar();
        Maak(null, paden, d.Doel, d.Formaat, d.Niveau, d.Wachtwoord, d.Versleuteling);
    }

    /// <summary>
    /// Verklaart een fout in gewone taal.
    /// </summary>
    public static string Uitleg(Exception e) => e switch
    {
        UnauthorizedAccessException => "Geen toegang: " + e.Message,
        System.IO.IOException when e.HResult == unchecked((int)0x80070070) => "De schijf is vol.",
        FileNotFoundException => "Het bestand bestaat niet meer.",
        SharpCompress.Common.InvalidFormatException or InvalidDataException
            => "Dit is geen archief dat Zip kent, of het is beschadigd.",
        SharpCompress.Common.IncompleteArchiveException => "Het archief is niet compleet. Ontbreekt er een deel?",
        SharpCompress.Common.MultiVolumeExtractionException => "Een deel van het archief ontbreekt. Zet alle delen in dezelfde map.",
        _ => e.Message,
    };

    public static void Melding(IWin32Window eigenaar, string tekst)
        => MessageBox.Show(eigenaar, tekst, "Zip", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>Toont het bestand of de map in Verkenner.</summary>
    public static void ToonInVerkenner(string pad)
    {
        try
        {
            // With /select, Explorer opens the parent folder with the file selected. A folder is
            // opened itself, a path that does not exist does nothing, and start errors are
            // ignored.
            if (File.Exists(pad)) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + pad + "\"");
            else if (Directory.Exists(pad)) System.Diagnostics.Process.Start("explorer.exe", "\"" + pad + "\"");
        }
        catch { }
    }
}
