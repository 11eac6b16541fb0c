/*
 * Base form for the modal dialogs. Subclasses add labels and controls to the top-down Inhoud panel
 * and buttons to the Knoppen panel, and the form sizes itself to fit that content. The theme is
 * applied when the form loads, which is after the subclass constructor has added all its controls.
 */
using System.Windows.Forms;

namespace Zip;

/// <summary>Het gemeenschappelijke frame van een dialoog: titel, icoon en rechtsonder de knoppen. Verdere inhoud komt in het Inhoud-paneel.</summary>
internal class Dialoog : Form
{
    // Mono kent DeviceDpi en LogicalToDeviceUnits niet.
    protected new int DeviceDpi => Omgeving.Dpi;
    protected new int LogicalToDeviceUnits(int waarde) => waarde * DeviceDpi / 96;
    protected readonly FlowLayoutPanel Inhoud;
    protected readonly FlowLayoutPanel Knoppen;

    public Dialoog(string titel)
    {
        Text = titel;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16, 14, 16, 12);
        Icon = Program.Pictogram;
        Inhoud = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
        Knoppen = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, Padding = new Padding(0, 14, 0, 0) };
        Controls.Add(Inhoud);
        // Knoppen is added last, so docking lays it out first along the bottom and leaves Inhoud
        // to fill the space above it.
        Controls.Add(Knoppen);
    }

    protected Label Tekst(string t, bool sub = false, int breedte = 420)
    {
        // A height of 0 in MaximumSize leaves the height free, so the text wraps at breedte
        // logical pixels, scaled to the screen's DPI, and grows downward.
        var l = new Label { Text = t, AutoSize = true, MaximumSize = new System.Drawing.Size(LogicalToDeviceUnits(breedte), 0), Margin = new Padding(0, 0, 0, 8) };
        if (sub) l.Tag = "sub";
        Inhoud.Controls.Add(l);
        return l;
    }

    protected Button Knop(string t, DialogResult r, bool accent = false)
    {
        var b = new Button { Text = t, AutoSize = true, DialogResult = r, Padding = new Padding(10, 2, 10, 2), Margin = new Padding(8, 0, 0, 0), MinimumSize = new System.Drawing.Size(LogicalToDeviceUnits(88), 0) };
        if (accent) b.Tag = "accent";
        // Knoppen flows right to left, so the first button added ends up rightmost.
        Knoppen.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// The theme is applied before base.OnLoad, so it is already in place when Load handlers run.
    /// The buttons stay on one row; where that row is wider than Inhoud, Inhoud is widened to it
    /// (only then, as Mono wraps the texts at Inhoud's minimum width), so each button shows whole.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        Theme.ApplyWindow(this);
        var rij = Knoppen.PreferredSize.Width;
        if (rij > Inhoud.PreferredSize.Width)
            Inhoud.MinimumSize = new System.Drawing.Size(rij, 0);
        base.OnLoad(e);
    }
}
