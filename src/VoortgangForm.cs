/*
 * Runs a job on a background thread behind a modal progress window. Doe creates the form, starts
 * the job once the window is shown, and after the window closes either rethrows the job's
 * exception or returns its result. Progress reports reach Meld on the UI thread, the window stays
 * invisible for the first 250 ms, and Vraag lets the job ask the user something along the way.
 * Stopping and the close box only request cancellation through the token; the window closes when
 * the job returns.
 */
namespace Zip;

/// <summary>Voortgangsvenster dat het werk in een achtergrondthread draait. Stoppen vraagt het werk om te stoppen; sluiten met het kruisje doet hetzelfde.</summary>
internal sealed class VoortgangForm : Form
{
    // Mono kent DeviceDpi en LogicalToDeviceUnits niet.
    new int DeviceDpi => Omgeving.Dpi;
    new int LogicalToDeviceUnits(int waarde) => waarde * DeviceDpi / 96;
    private readonly Label _bestand, _tal;
    private readonly ProgressBar _balk;
    private readonly Button _stop;
    private readonly CancellationTokenSource _cts = new();
    private readonly System.Windows.Forms.Timer _toon = new() { Interval = 250 };
    private readonly DateTime _start = DateTime.Now;
    private Exception? _fout;
    private object? _uitkomst;
    /// <summary>
    /// Set by Close, so that OnFormClosing can tell the closing at the end of the job apart from
    /// the user's close box.
    /// </summary>
    private bool _klaar;

    private VoortgangForm(string titel, string kop)
    {
        Text = titel;
        Icon = Program.Pictogram;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(LogicalToDeviceUnits(460), LogicalToDeviceUnits(150));
        // Eerst onzichtbaar: is het werk binnen een kwart seconde klaar, dan verschijnt het venster niet.
        Opacity = 0;
        var koplabel = new Label { Text = kop, AutoEllipsis = true, Location = new System.Drawing.Point(LogicalToDeviceUnits(16), LogicalToDeviceUnits(14)), Size = new System.Drawing.Size(LogicalToDeviceUnits(428), LogicalToDeviceUnits(20)) };
        _bestand = new Label { Tag = "sub", AutoEllipsis = true, Location = new System.Drawing.Point(LogicalToDeviceUnits(16), LogicalToDeviceUnits(38)), Size = new System.Drawing.Size(LogicalToDeviceUnits(428), LogicalToDeviceUnits(20)) };
        _balk = new ProgressBar { Location = new System.Drawing.Point(LogicalToDeviceUnits(16), LogicalToDeviceUnits(64)), Size = new System.Drawing.Size(LogicalToDeviceUnits(428), LogicalToDeviceUnits(10)), Maximum = 1000 };
        _tal = new Label { Tag = "sub", Location = new System.Drawing.Point(LogicalToDeviceUnits(16), LogicalToDeviceUnits(82)), Size = new System.Drawing.Size(LogicalToDeviceUnits(300), LogicalToDeviceUnits(20)) };
        _stop = new Button { Text = "Stoppen", AutoSize = true, Padding = new Padding(10, 2, 10, 2) };
        _stop.Location = new System.Drawing.Point(ClientSize.Width - LogicalToDeviceUnits(16) - LogicalToDeviceUnits(96), LogicalToDeviceUnits(106));
        _stop.Click += (_, _) => { _stop.Enabled = false; _stop.Text = "Stoppen..."; _cts.Cancel(); };
        Controls.AddRange([koplabel, _bestand, _balk, _tal, _stop]);
        CancelButton = _stop;
        // The timer fires once: it stops itself and makes the window visible.
        _toon.Tick += (_, _) => { _toon.Stop(); Opacity = 1; };
    }

    private void Meld(Voortgang v)
    {
        // Scales to the bar's 0 to 1000 range in long arithmetic, so 250 MB of 1000 MB gives 250.
        // A total of 0 leaves the bar unchanged.
        if (v.Totaal > 0) _balk.Value = (int)Math.Clamp(v.Klaar * 1000L / v.Totaal, 0L, 1000L);
        _bestand.Text = v.Bestand;
        // Resterende tijd uit de gemiddelde snelheid tot nu toe, pas na 2 seconden.
        var sec = (DateTime.Now - _start).TotalSeconds;
        // Divides the remaining bytes by the average bytes per second so far. For example, 100 MB
        // done after 4 s is 25 MB/s, so 400 MB left gives 16 s, while 150 s would show as 3 min.
        // Zero means no estimate and no text.
        var rest = sec > 2 && v.Klaar > 0 && v.Totaal > v.Klaar ? (v.Totaal - v.Klaar) / (v.Klaar / sec) : 0.0;
        var restTekst = rest > 0 ? rest < 60 ? $", nog {Math.Ceiling(rest)} s" : $", nog {Math.Ceiling(rest / 60)} min" : "";
        _tal.Text = $"{Maat.Bytes(v.Klaar)} van {Maat.Bytes(v.Totaal)}{restTekst}";
    }

    /// <summary>Voert <paramref name="werk"/> uit in een achtergrondthread en toont intussen een voortgangsvenster. Geeft het resultaat van het werk terug.</summary>
    public static T Doe<T>(IWin32Window? eigenaar, string titel, string kop, Func<VoortgangForm, IProgress<Voortgang>, CancellationToken, T> werk)
    {
        using var f = new VoortgangForm(titel, kop);
        if (eigenaar != null) f.StartPosition = FormStartPosition.CenterParent;
        // Created on the UI thread, so reports made from the background thread are delivered to
        // Meld on the UI thread.
        var p = new Progress<Voortgang>(f.Meld);
        // Pas bij Shown beginnen: dan bestaat het venster al.
        f.Shown += async (_, _) =>
        {
            f._toon.Start();
            // The job gets the form itself so it can call Vraag, along with the progress sink and
            // the cancellation token.
            try { f._uitkomst = await Task.Run(() => werk(f, p, f._cts.Token)); }
            catch (Exception ex) { f._fout = ex; }
            f._toon.Stop();
            // This calls the Close declared below, which sets _klaar so that the closing is not
            // blocked.
            f.Close();
        };
        // Thema ook op dit venster toepassen.
        f.Load += (_, _) => Theme.ApplyWindow(f);
        f.ShowDialog(eigenaar);
        // Rethrows the job's exception with its original stack trace once the dialog has closed.
        if (f._fout != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(f._fout).Throw();
        return (T)f._uitkomst!;
    }

    /// <summary>Stelt vanuit de achtergrondthread een vraag boven dit venster, dat daarvoor meteen zichtbaar wordt.</summary>
    public T Vraag<T>(Func<IWin32Window?, T> vraag) => (T)Invoke(new Func<T>(() => { _toon.Stop(); Opacity = 1; return vraag(this); }));
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close while the job is running is refused and turned into a cancellation request,
        // the same as the Stoppen button.
        if (e.CloseReason == CloseReason.UserClosing && !_klaar) { e.Cancel = true; _cts.Cancel(); _stop.Enabled = false; _stop.Text = "Stoppen..."; }
        base.OnFormClosing(e);
    }
    /// <summary>
    /// This hides Form.Close rather than overriding it, so only calls made through a VoortgangForm
    /// reference set _klaar.
    /// </summary>
    public void Close() { _klaar = true; base.Close(); }
}
