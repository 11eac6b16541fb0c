/*
 * Installs the running executable for the current user, either silently with /S or /bijwerken or
 * through a window. Both paths share the exit codes from Run: 0 success, 1 error, 2 Zip still
 * running; the window adds 3 for Cancel. Run first waits for running copies to close, then calls
 * Installatie.Install with the current version. The update path is guarded by a named mutex, asks
 * to retry while Zip runs, can log the outcome and restarts the installed exe on success. The
 * window reuses the existing desktop-shortcut choice and can kill running instances before one
 * retry.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Zip;

/// <summary>Installeren en bijwerken van Zip: interactief via <see cref="SetupForm"/>, of stil met <c>/S</c> of <c>/bijwerken</c>.</summary>
static class Setup
{
    /// <summary>Waar als de exe als installatieprogramma draait, of met '/S', '/bijwerken' of '--installeren' is gestart.</summary>
    public static bool IsSetup(string[] args) =>
        Path.GetFileName(Environment.ProcessPath ?? "").StartsWith("Zip-Setup", StringComparison.OrdinalIgnoreCase)
        || args.Any(a => a.Equals("/S", StringComparison.OrdinalIgnoreCase) || a.Equals("/bijwerken", StringComparison.OrdinalIgnoreCase) || a == "--installeren");

    public static int Start(string[] args)
    {
        // Switches are matched case-insensitively.
        bool stil = args.Any(a => a.Equals("/S", StringComparison.OrdinalIgnoreCase));
        bool bijwerken = args.Any(a => a.Equals("/bijwerken", StringComparison.OrdinalIgnoreCase));
        // Takes the text after "/log=", so "/log=uit.txt" gives "uit.txt".
        var logpad = args.FirstOrDefault(a => a.StartsWith("/log=", StringComparison.OrdinalIgnoreCase))?.Substring(5);
        if (stil || bijwerken)
        {
            // When an update finds the named mutex already held by another process (nieuw false),
            // it exits with 0 and does nothing. A plain /S install ignores the mutex.
            using var mutex = new Mutex(true, "Zip-bijwerken", out bool nieuw);
            if (bijwerken && !nieuw)
                return 0;
            // Keeps the current desktop-shortcut state. An update waits up to 30 seconds for Zip
            // to close, a silent install 5 seconds.
            int code = Run(Installatie.HasDesktopLink, bijwerken ? 30 : 5, out var melding);
            // While an update still finds Zip running, Retry tries again with a 15-second wait.
            // Cancel leaves code 2 and the current version in place.
            while (bijwerken && code == 2 && MessageBox.Show("Zip kan pas bijgewerkt worden naar " + Updater.CurrentVersion + " als alle vensters van Zip gesloten zijn.\n\nSluit Zip en klik op "
                + "Opnieuw. Met Annuleren blijft de huidige versie staan.", "Zip bijwerken", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Retry)
                code = Run(Installatie.HasDesktopLink, 15, out melding);
            // Only an update reports a failure, so a silent install stays quiet.
            if (bijwerken && code == 1)
                MessageBox.Show("Bijwerken naar Zip " + Updater.CurrentVersion + " lukte niet.\n\n" + melding, "Zip bijwerken", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The log holds the code and the message, e.g. "2 Zip draait nog…".
            if (logpad != null)
                File.WriteAllText(logpad, $"{code} {melding}{Environment.NewLine}");
            if (code == 0 && bijwerken)
                Process.Start(new ProcessStartInfo(Installatie.Exe) { UseShellExecute = true });
            return code;
        }
        // Interactive install. With "/plaatje=file" the window is rendered off screen and saved.
        // The window's ExitCode becomes the process result.
        using var venster = new SetupForm(Updater.CurrentVersion);
        if (args.FirstOrDefault(a => a.StartsWith("/plaatje=", StringComparison.OrdinalIgnoreCase))?.Substring(9) is { } png)
            Program.BuitenBeeld(venster, png);
        Application.Run(venster);
        return venster.ExitCode;
    }

    /// <summary>Installeert deze exe en geeft de uitkomst: 0 bij succes, 1 bij een fout, 2 als Zip nog draait.</summary>
    public static int Run(bool desktopLink, int waitForClose, out string message)
    {
        // Installation is tried only after running copies have closed within the wait. Any
        // exception from closing or installing becomes code 1 with its message.
        try
        {
            if (!Installatie.CloseRunning(TimeSpan.FromSeconds(waitForClose)))
            {
                message = "Zip draait nog. Sluit het af en probeer het opnieuw.";
                return 2;
            }
            Installatie.Install(Environment.ProcessPath!, Updater.CurrentVersion, desktopLink);
            message = "Zip " + Updater.CurrentVersion + " is geïnstalleerd in " + Installatie.Dir;
            return 0;
        }
        catch (Exception e) { message = e.Message; return 1; }
    }
}

/// <summary>
/// Installatievenster: installeren of bijwerken, met een keuze voor een bureaubladsnelkoppeling en het starten van Zip na afloop.
/// </summary>
sealed class SetupForm : Form
{
    // Mono kent DeviceDpi en LogicalToDeviceUnits niet.
    new int DeviceDpi => Omgeving.Dpi;
    new int LogicalToDeviceUnits(int waarde) => waarde * DeviceDpi / 96;
    /// <summary>
    /// Stays 1 if the window is closed without an install. Cancel sets 3, and otherwise it holds
    /// the last Run result.
    /// </summary>
    public int ExitCode { get; private set; } = 1;
    public SetupForm(string version)
    {
        // An existing installation switches the texts and button to update mode and keeps its
        // desktop-shortcut state. "Start afterwards" is ticked only for a fresh install.
        bool bijwerken = Installatie.IsInstalled;
        var huidige = Installatie.IsInstalled ? Installatie.InstalledVersion : null;
        Text = "Zip installeren";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(18);
        Icon = Program.Pictogram;

        var kop = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = false };
        // LogicalToDeviceUnits scales the 48-pixel icon box to the screen DPI.
        var icoon = new PictureBox { Size = new Size(LogicalToDeviceUnits(48), LogicalToDeviceUnits(48)), SizeMode = PictureBoxSizeMode.Zoom };
        // If the icon conversion fails, the picture box stays empty.
        try { icoon.Image = new Icon(Program.Pictogram, 48, 48).ToBitmap(); } catch { }
        var naam = new Label { AutoSize = true, Font = new Font(Font.FontFamily, 14, FontStyle.Bold), Text = "Zip " + version, Margin = new Padding(10, 10, 0, 0) };
        kop.Controls.Add(icoon); kop.Controls.Add(naam);
        var tekst = new Label
        {
            AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(470), 0),
            Margin = new Padding(0, 14, 0, 6),
            Text = (bijwerken ? $"Zip {huidige ?? ""} staat al op deze pc en wordt bijgewerkt naar {version}."
                  : "Archieven openen en uitpakken (zip, rar, 7z, tar, gz) en zelf zip-bestanden maken. Met de rechtermuisknop "
                  + "in Verkenner: Zip > Hier uitpakken, Uitpakken naar eigen map of Toevoegen aan zip.")
                + "\n\nMap: " + Installatie.Dir + "\nAlleen voor jouw Windows-account; beheerdersrechten zijn niet nodig.",
        };
        var associatie = new Label
        {
            AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(470), 0),
            Margin = new Padding(0, 0, 0, 8), Tag = "sub",
            Text = "Wil je dat archieven met een dubbelklik in Zip opengaan? Klik dan na het installeren met de rechtermuisknop op een archief, kies Openen met > Een andere app kiezen > Zip, en zet \"Altijd\" aan.",
        };
        var desktop = new CheckBox { Text = "Snelkoppeling op het bureaublad", AutoSize = true, Checked = bijwerken && Installatie.HasDesktopLink };
        var start = new CheckBox { Text = "Zip starten na het installeren", AutoSize = true, Checked = !bijwerken };
        var midden = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
        midden.Controls.AddRange(new Control[] { kop, tekst, associatie, desktop, start });

        var ok = new Button { Text = bijwerken ? "Bijwerken" : "Installeren", AutoSize = true, Padding = new Padding(10, 2, 10, 2), Tag = "accent" };
        var cancel = new Button { Text = "Annuleren", AutoSize = true, DialogResult = DialogResult.Cancel, Padding = new Padding(10, 2, 10, 2) };
        var knoppen = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true,
            Padding = new Padding(0, 16, 0, 0),
        };
        // In a right-to-left flow the first control added ends up rightmost, so Cancel sits to the
        // right of the main button.
        knoppen.Controls.Add(cancel); knoppen.Controls.Add(ok);
        AcceptButton = ok; CancelButton = cancel;
        Controls.Add(midden);
        Controls.Add(knoppen);
        Theme.ApplyWindow(this);
        cancel.Click += (_, _) => { ExitCode = 3; Close(); };
        ok.Click += (_, _) =>
        {
            // Run works synchronously on the UI thread, so the buttons are disabled and a wait
            // cursor is shown while it runs.
            ok.Enabled = cancel.Enabled = false;
            UseWaitCursor = true;
            var code = Setup.Run(desktop.Checked, 5, out var meld);
            UseWaitCursor = false;
            ExitCode = code;
            // If Zip is still running and instances are found, the user may close them. Each one
            // is killed and given up to 5 seconds, errors are ignored, and Run is tried once more
            // with a 1-second wait.
            if (code == 2 && Installatie.RunningInstances().Count > 0
                && MessageBox.Show(this, "Zip is nog open. Afsluiten en doorgaan?", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                foreach (var proces in Installatie.RunningInstances())
                    try { proces.Kill(); proces.WaitForExit(5000); } catch { }
                code = ExitCode = Setup.Run(desktop.Checked, 1, out meld);
            }
            // On failure the warning is shown and the buttons are enabled again, so the window
            // stays open for another try.
            if (code != 0)
            {
                MessageBox.Show(this, meld, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ok.Enabled = cancel.Enabled = true;
                return;
            }
            // On success the installed exe is started, or a message points to the Start menu and
            // Explorer. The window then closes with ExitCode 0.
            if (start.Checked)
                Process.Start(new ProcessStartInfo(Installatie.Exe) { UseShellExecute = true });
            else
                MessageBox.Show(this, meld + ".\n\nJe vindt Zip in het Startmenu en onder de rechtermuisknop in Verkenner.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        };
    }
}
