/*
 * Shows one open archive as a list that can be browsed folder by folder, with a breadcrumb bar in
 * the toolbar, a status line and an update link. Two fields drive everything: _a, the open
 * archive, and _map, the current folder inside it. Most actions change one or both and then call
 * Toon, which rebuilds the breadcrumbs and calls Vul. Vul refills the list and then calls
 * ToonStatus. Adding and deleting write to the archive file through Inpakken, and Herlaad then
 * reopens it from disk. Opening an entry or dragging it out first extracts it into a fresh
 * subfolder of a temp folder via NaarTijdelijk.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Zip;

/// <summary>Het venster. Het venster tekent niets uit archieven; dat werk zit in Archief.</summary>
internal sealed class MainForm : Form
{
	// Mono kent DeviceDpi en LogicalToDeviceUnits niet.
	new int DeviceDpi => Omgeving.Dpi;
	new int LogicalToDeviceUnits(int waarde) => waarde * DeviceDpi / 96;
	private readonly ToolStrip _kop;
	private readonly ToolStripButton _terug;
	private readonly ToolStripSplitButton _uitpakken;
	private readonly ToolStripButton _toevoegen;
	private readonly ToolStripDropDownButton _meer;
	private readonly ListView _lijst;
	private readonly Panel _leeg;
	private readonly StatusStrip _status;
	private readonly ToolStripStatusLabel _info;
	private readonly ToolStripStatusLabel _link;
	private readonly ToolStripStatusLabel _update;
	private readonly ContextMenuStrip _menu;
	private readonly ShellIcons _icons;
	private readonly List<ToolStripItem> _kruimels = [];

	/// <summary>
	/// Null means no archive is open, and the empty panel is shown instead of the list. The archive
	/// is replaced as a whole on open and on reload, and after an extraction hands back a different
	/// instance through its ref parameter.
	/// </summary>
	private Archief? _a;
	/// <summary>
	/// Folder inside the archive as a slash-separated path with no leading or trailing slash; "" is
	/// the top. For example, "docs/img" gives the breadcrumbs archive › docs › img.
	/// </summary>
	private string _map = "";
	/// <summary>
	/// Index of the sort column, 0 to 4, in the order the columns are added. Volgorde treats 0 and
	/// any unknown index as a plain name sort.
	/// </summary>
	private int _sorteer;
	private bool _oplopend = true;
	/// <summary>
	/// True only while a drag out of this list runs, so OpSleep and Neerzetten refuse to take those
	/// files back into the same window.
	/// </summary>
	private bool _sleeptUit;
	/// <summary>
	/// Run when the status link is clicked; ToonLink keeps the link hidden while this is null.
	/// </summary>
	private Action? _linkActie;
	/// <summary>
	/// Release found by the last update check, or null. Bijwerken does nothing while this is null.
	/// </summary>
	private Updater.Release? _nieuw;
	/// <summary>
	/// Type names cached per extension; the comparer ignores case, so ".ZIP" and ".zip" share one
	/// lookup.
	/// </summary>
	private readonly Dictionary<string, string> _types = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Voor het instellingenscherm: na het wissen niet meer opslaan bij het sluiten.</summary>
	public bool NietBewaren { get; set; }

	public MainForm()
	{
		Text = "Zip";
		Icon = Program.Pictogram;
		var ins = Program.Instellingen;
		// The saved size is stored in 96-DPI units (see BewaarMaat), so it is scaled back to
		// device pixels here, with a floor of 560 × 380 logical units.
		Size = new Size(LogicalToDeviceUnits(Math.Max(560, ins.Breedte)), LogicalToDeviceUnits(Math.Max(380, ins.Hoogte)));
		MinimumSize = new Size(LogicalToDeviceUnits(480), LogicalToDeviceUnits(320));
		StartPosition = FormStartPosition.CenterScreen;
		AllowDrop = true;
		KeyPreview = true;

		_icons = new ShellIcons(LogicalToDeviceUnits(20));

		_kop = new ToolStrip
		{
			GripStyle = ToolStripGripStyle.Hidden,
			Dock = DockStyle.Top,
			Padding = new Padding(8, 6, 8, 6),
			ImageScalingSize = new Size(LogicalToDeviceUnits(18), LogicalToDeviceUnits(18)),
			CanOverflow = false
		};

		_terug = new ToolStripButton { DisplayStyle = ToolStripItemDisplayStyle.Image, ToolTipText = "Map omhoog (Backspace)" };
		_terug.Click += (_, _) => Omhoog();

		_meer = new ToolStripDropDownButton
		{
			DisplayStyle = ToolStripItemDisplayStyle.Image,
			ToolTipText = "Meer",
			Alignment = ToolStripItemAlignment.Right,
			ShowDropDownArrow = false
		};

		_uitpakken = new ToolStripSplitButton("Uitpakken") { Alignment = ToolStripItemAlignment.Right, Margin = new Padding(6, 0, 0, 0) };
		// The split button itself and the first dropdown entry do the same thing: extract into a
		// folder of its own next to the archive.
		_uitpakken.ButtonClick += (_, _) => UitpakkenNaar(Bestemming.EigenMap);
		_uitpakken.DropDownItems.Add("Naar een eigen map naast het archief", null, (_, _) => UitpakkenNaar(Bestemming.EigenMap));
		_uitpakken.DropDownItems.Add("Naar de map van het archief", null, (_, _) => UitpakkenNaar(Bestemming.Hier));
		_uitpakken.DropDownItems.Add("Kies een map...", null, (_, _) => UitpakkenNaar(Bestemming.Kiezen));

		_toevoegen = new ToolStripButton("Toevoegen") { Alignment = ToolStripItemAlignment.Right, ToolTipText = "Bestanden aan deze zip toevoegen" };
		_toevoegen.Click += (_, _) => ToevoegenKiezen();

		_kop.Items.AddRange([_terug, _meer, _uitpakken, _toevoegen]);
		BouwMeerMenu();

		_lijst = new ListView
		{
			Dock = DockStyle.Fill,
			View = View.Details,
			FullRowSelect = true,
			HideSelection = false,
			BorderStyle = BorderStyle.None,
			SmallImageList = _icons.Images,
			AllowDrop = true,
			ShowItemToolTips = true
		};
		_lijst.Columns.Add("Naam", LogicalToDeviceUnits(340));
		_lijst.Columns.Add("Grootte", LogicalToDeviceUnits(90), HorizontalAlignment.Right);
		_lijst.Columns.Add("Ingepakt", LogicalToDeviceUnits(90), HorizontalAlignment.Right);
		_lijst.Columns.Add("Type", LogicalToDeviceUnits(150));
		_lijst.Columns.Add("Gewijzigd", LogicalToDeviceUnits(130));

		_lijst.ItemActivate += (_, _) => Activeer();
		_lijst.ColumnClick += (_, e) =>
		{
			// Clicking the same column again flips the direction; a different column always starts
			// ascending. Two clicks on Grootte give largest first.
			_oplopend = e.Column == _sorteer ? !_oplopend : true;
			_sorteer = e.Column;
			Vul();
		};
		_lijst.SelectedIndexChanged += (_, _) => ToonStatus();
		_lijst.ItemDrag += (_, _) => SleepUit();
		// The context menu is only shown with an archive open; VulMenu also cancels it otherwise.
		_lijst.MouseUp += (_, e) => { if (e.Button == MouseButtons.Right && _a != null) _menu.Show(_lijst, e.Location); };

		_menu = new ContextMenuStrip();
		_menu.Opening += (_, e) => VulMenu(e);

		_leeg = BouwLeeg();

		_status = new StatusStrip { SizingGrip = true, Padding = new Padding(8, 2, 4, 2), LayoutStyle = ToolStripLayoutStyle.Table };
		_info = new ToolStripStatusLabel { TextAlign = ContentAlignment.MiddleLeft, Tag = "sub" };
		_link = new ToolStripStatusLabel { IsLink = true, Visible = false, Alignment = ToolStripItemAlignment.Right };
		_link.Click += (_, _) => _linkActie?.Invoke();
		_update = new ToolStripStatusLabel { IsLink = true, Visible = false, Alignment = ToolStripItemAlignment.Right, Margin = new Padding(12, 0, 0, 0) };
		_update.Click += async (_, _) => await Bijwerken();
		_status.Items.AddRange([_info, _link, _update]);

		// WinForms docks controls from the end of the collection backwards, so the status strip
		// and toolbar added last claim their edges first, and the Fill controls get the space that
		// is left.
		Controls.Add(_lijst);
		Controls.Add(_leeg);
		Controls.Add(_kop);
		Controls.Add(_status);

		// The form, the list and the empty panel each get the drop handlers, because a drop lands
		// on the child control under the cursor, not on the form.
		DragEnter += OpSleep;
		_lijst.DragEnter += OpSleep;
		DragDrop += Neerzetten;
		_lijst.DragDrop += Neerzetten;
		KeyDown += Toetsen;

		Theme.ApplyWindow(this);
		Glyphs();
		Toon();

		// The update check waits until the window is shown, so a slow network call does not hold
		// up the first paint.
		Shown += async (_, _) => await ZoekUpdate();
		FormClosed += (_, _) =>
		{
			if (!NietBewaren) BewaarMaat();
			// With alles false, only temp copies older than a day are removed, so files that an
			// opened program may still be using stay on disk.
			TijdelijkOpruimen(false);
		};
	}

	// ---------------------------------------------------------------------------
	// Opbouw
	// ---------------------------------------------------------------------------

	private void Glyphs()
	{
		// Glyphs are drawn in the current theme's text colour, which is why ZetThema calls this
		// again after a theme switch.
		var p = Theme.P;
		var px = LogicalToDeviceUnits(18);
		_terug.Image = Theme.Glyph("\uE74A", px, p.Text);
		_meer.Image = Theme.Glyph("\uE712", px, p.Text);
		_uitpakken.Image = Theme.Glyph("\uE896", px, p.Text);
		_toevoegen.Image = Theme.Glyph("\uE710", px, p.Text);
	}

	private void BouwMeerMenu()
	{
		// Cleared first so the menu can be rebuilt after a theme switch; that refreshes which
		// theme entry carries the check mark.
		_meer.DropDownItems.Clear();
		_meer.DropDownItems.Add("Archief openen...    Ctrl+O", null, (_, _) => OpenKiezen());
		_meer.DropDownItems.Add("Nieuw archief maken...", null, (_, _) => NieuwKiezen());
		_meer.DropDownItems.Add(new ToolStripSeparator());

		var thema = new ToolStripMenuItem("Weergave");
		// Each pair is a menu caption and the mode key that ZetThema stores in the settings and
		// that Theme.Mode is compared to.
		foreach (var (naam, mode) in (IEnumerable<(string naam, string mode)>)[("Donker", "donker"), ("Licht", "licht"), ("Zoals Windows", "systeem")])
		{
			var w = new ToolStripMenuItem(naam) { Checked = Theme.Mode == mode };
			w.Click += (_, _) => ZetThema(mode);
			thema.DropDownItems.Add(w);
		}
		_meer.DropDownItems.Add(thema);
		_meer.DropDownItems.Add("Zoeken naar een nieuwe versie", null, async (_, _) => await ZoekUpdate(true));
		_meer.DropDownItems.Add("Over Zip " + Updater.CurrentVersion, null, (_, _) => Over());
	}

	/// <summary>Het middenvlak als er geen archief open is.</summary>
	private Panel BouwLeeg()
	{
		var paneel = new Panel { Dock = DockStyle.Fill, AllowDrop = true };

		var midden = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Anchor = AnchorStyles.None };
		var icoon = new PictureBox
		{
			Size = new Size(LogicalToDeviceUnits(64), LogicalToDeviceUnits(64)),
			SizeMode = PictureBoxSizeMode.Zoom,
			Anchor = AnchorStyles.None,
			Margin = new Padding(0, 0, 0, 12)
		};
		// If the icon cannot be made at 64 × 64, the picture box simply stays empty.
		try
		{
			icoon.Image = new Icon(Program.Pictogram, 64, 64).ToBitmap();
		}
		catch { }

		var tekst = new Label
		{
			Text = "Sleep een archief hierheen om het te openen",
			AutoSize = true,
			Anchor = AnchorStyles.None,
			Font = new Font(Font.FontFamily, 12f),
			Margin = new Padding(0, 0, 0, 4)
		};
		var hulp = new Label
		{
			Text = "of sleep bestanden en mappen hierheen om ze in te pakken",
			AutoSize = true,
			Anchor = AnchorStyles.None,
			Tag = "sub",
			Margin = new Padding(0, 0, 0, 18)
		};

		var knoppen = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.None, WrapContents = false };
		var openen = new Button { Text = "Archief openen", AutoSize = true, Tag = "accent", Padding = new Padding(12, 3, 12, 3) };
		var nieuw = new Button { Text = "Nieuw archief", AutoSize = true, Padding = new Padding(12, 3, 12, 3), Margin = new Padding(10, 3, 3, 3) };
		openen.Click += (_, _) => OpenKiezen();
		nieuw.Click += (_, _) => NieuwKiezen();
		knoppen.Controls.AddRange([openen, nieuw]);

		var soorten = new Label { Text = "zip, rar, 7z, tar, gz, bz2 en xz", AutoSize = true, Anchor = AnchorStyles.None, Tag = "sub", Margin = new Padding(0, 22, 0, 0) };

		midden.Controls.AddRange([icoon, tekst, hulp, knoppen, soorten]);
		paneel.Controls.Add(midden);
		// Re-centres the content on each resize and lifts it 20 logical units above centre, but
		// never above the top. For example, a 600-pixel panel with 300-pixel content at 100% scale
		// gives y = 150 − 20 = 130.
		paneel.Resize += (_, _) => midden.Location = new Point(
			(paneel.Width - midden.Width) / 2,
			Math.Max(0, (paneel.Height - midden.Height) / 2 - LogicalToDeviceUnits(20)));

		paneel.DragEnter += OpSleep;
		paneel.DragDrop += Neerzetten;
		return paneel;
	}

	/// <summary>Het kruimelpad boven de lijst, en de titel van het venster.</summary>
	private void Toon()
	{
		var a = _a;
		_leeg.Visible = a == null;
		_lijst.Visible = a != null;
		_uitpakken.Visible = a != null;
		_toevoegen.Visible = a is { Aanpasbaar: true };
		_terug.Visible = a != null;
		// The up button stays visible inside an archive but is disabled at the top folder.
		_terug.Enabled = a != null && _map != "";

		Text = a == null ? "Zip" : Path.GetFileName(a.Bestand) + " - Zip";

		// Breadcrumbs share _kop with the fixed buttons, so they are tracked in _kruimels and
		// removed one by one before being rebuilt.
		foreach (var k in _kruimels) _kop.Items.Remove(k);
		_kruimels.Clear();

		if (a != null)
		{
			// The first step is the archive itself, which points to the top folder "".
			var stappen = new List<(string Naam, string Map)> { (Path.GetFileName(a.Bestand), "") };
			var map = "";
			// Builds cumulative paths: for "a/b", this adds ("a", "a") and then ("b", "a/b").
			foreach (var deel in _map.Split('/', StringSplitOptions.RemoveEmptyEntries))
			{
				map = map == "" ? deel : map + "/" + deel;
				stappen.Add((deel, map));
			}

			// Insertion starts at index 1, right after _terug at index 0, and i grows with each
			// separator and crumb so they stay in order.
			var i = 1;
			for (var s = 0; s < stappen.Count; s++)
			{
				if (s > 0)
				{
					var scheiding = new ToolStripLabel("\u203A") { Tag = "sub", Margin = new Padding(0, 0, 0, 2) };
					_kruimels.Add(scheiding);
					_kop.Items.Insert(i++, scheiding);
				}
				var doel = stappen[s].Map;
				// The last crumb, the current folder, is drawn bold.
				ToolStripButton kruimel = new(stappen[s].Naam) { Font = s == stappen.Count - 1 ? new Font(_kop.Font, FontStyle.Bold) : _kop.Font };
				// doel is a fresh local in each iteration, so each crumb jumps to its own folder.
				kruimel.Click += (_, _) => { _map = doel; Toon(); };
				_kruimels.Add(kruimel);
				_kop.Items.Insert(i++, kruimel);
			}
		}

		Vul();
	}

	private void Vul()
	{
		_lijst.BeginUpdate();
		_lijst.Items.Clear();
		var a = _a;
		if (a != null)
		{
			if (_map != "")
			{
				// The ".." row has no Item in its Tag. Activeer treats such a row as "go up",
				// Gekozen skips it through OfType<Item>, and Ctrl+A leaves it unselected.
				var terug = new ListViewItem("..", _icons.Map()) { Tag = null };
				terug.SubItems.AddRange(["", "", "", ""]);
				_lijst.Items.Add(terug);
			}

			// Only the entries directly inside the current folder are listed, sorted with
			// Volgorde.
			var inhoud = a.In(_map).ToList();
			inhoud.Sort(new Volgorde(_sorteer, _oplopend));
			var mappen = MapGroottes();

			foreach (var it in inhoud)
			{
				var rij = new ListViewItem(it.Naam, it.IsMap ? _icons.Map() : _icons.Bestand(it.Naam)) { Tag = it };
				// Folders show the totals from MapGroottes; a folder with no files below it gets
				// the default (0, 0).
				var (gr, ing) = it.IsMap ? mappen.GetValueOrDefault(it.Pad) : (it.Grootte, it.Ingepakt);
				// An empty folder shows a blank size, while a file of 0 bytes still shows its
				// size.
				rij.SubItems.Add(it.IsMap && gr == 0 ? "" : Maat.Bytes(gr));
				// The packed size is left blank when it is 0, for files and folders alike.
				rij.SubItems.Add(ing > 0 ? Maat.Bytes(ing) : "");
				rij.SubItems.Add(it.IsMap ? "Bestandsmap" : TypeNaam(it.Naam));
				rij.SubItems.Add(it.Gewijzigd?.ToString("d-M-yyyy HH:mm") ?? "");
				if (it.Versleuteld) rij.ToolTipText = "Beveiligd met een wachtwoord";
				_lijst.Items.Add(rij);
			}
		}
		_lijst.EndUpdate();
		ToonStatus();
	}

	/// <summary>De kolom Type: wat Windows de bestanden noemt. Zoekt per soort eenmaal op en onthoudt dat.</summary>
	private string TypeNaam(string naam)
	{
		var soort = Path.GetExtension(naam);
		// On a cache miss, the name is looked up once through ShellIcons.Type and stored under its
		// extension.
		if (!_types.TryGetValue(soort, out var n)) _types[soort] = n = ShellIcons.Type(naam);
		return n;
	}

	/// <summary>De gezamenlijke grootte per map, zodat die in de lijst niet nul staat.</summary>
	private Dictionary<string, (long Grootte, long Ingepakt)> MapGroottes()
	{
		// Keys are compared ordinally, so they match item paths exactly, including case.
		var totaal = new Dictionary<string, (long Grootte, long Ingepakt)>(StringComparer.Ordinal);
		if (_a == null) return totaal;
		// Each file's size is added to its parent folder and every folder above it by cutting off
		// the last segment until "" is reached. A 10-byte file in "a/b" adds 10 to "a/b" and to
		// "a"; files at the top add nothing.
		foreach (var it in _a.Items.Where(i => !i.IsMap))
			for (var map = it.Ouder; map != ""; map = map.Contains('/') ? map[..map.LastIndexOf('/')] : "")
			{
				var (g, ing) = totaal.GetValueOrDefault(map);
				totaal[map] = (g + it.Grootte, ing + it.Ingepakt);
			}
		return totaal;
	}

	/// <summary>
	/// StrCmpLogicalW from shlwapi compares strings with embedded numbers by their numeric value.
	/// </summary>
	[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
	private static extern int StrCmpLogicalW(string a, string b);

	/// <summary>Sorteert getallen als getallen; anders steekt b2 tussen b1 en b10.</summary>
	private static int NatuurlijkeVolgorde(string a, string b) => StrCmpLogicalW(a, b);

	private void ToonStatus()
	{
		ToonStatusTekst();
		// The strip uses a table layout, so it is laid out again after the label text changes
		// length.
		_status.PerformLayout();
	}

	private void ToonStatusTekst()
	{
		if (_a == null) { _info.Text = ""; return; }
		var gekozen = Gekozen();
		if (gekozen.Count > 0)
		{
			// The selected size counts each file whose path equals a selected path or lies under a
			// selected folder. The added "/" keeps a selection of "a" from matching "ab/x". Folder
			// entries themselves add nothing.
			var grootte = _a.Items.Where(i => !i.IsMap && gekozen.Any(k => i.Pad == k || i.Pad.StartsWith(k + "/"))).Sum(i => i.Grootte);
			_info.Text = $"{gekozen.Count} geselecteerd, {Maat.Bytes(grootte)}";
			return;
		}
		var bestanden = _a.Items.Count(i => !i.IsMap);
		var mappen = _a.Items.Count(i => i.IsMap);
		var origineel = _a.TotaalGrootte;
		var ingepakt = _a.TotaalIngepakt;
		// Shows the packed size as a share of the original: 250 packed out of 1000 gives " (25%)".
		// It is left out when either total is 0.
		var bespaard = origineel > 0 && ingepakt > 0 ? $" ({Math.Round(ingepakt * 100.0 / origineel)}%)" : "";
		var kenmerken = new List<string> { _a.Soort };
		if (_a.Solide) kenmerken.Add("solide");
		if (_a.HeeftWachtwoord) kenmerken.Add("met wachtwoord");
		// When the packed total is 0, the archive file's size on disk is shown in its place.
		_info.Text = $"{Maat.Aantal(bestanden, "bestand", "bestanden")}, {Maat.Aantal(mappen, "map", "mappen")}   ·   {Maat.Bytes(origineel)}, ingepakt {Maat.Bytes(ingepakt > 0 ? ingepakt : new FileInfo(_a.Bestand).Length)}{bespaard}   ·   {string.Join(", ", kenmerken)}";
	}

	private void ToonLink(string tekst, Action? actie)
	{
		_link.Text = tekst;
		_link.Visible = actie != null;
		_linkActie = actie;
	}

	// ---------------------------------------------------------------------------
	// Archieven openen en sluiten
	// ---------------------------------------------------------------------------

	public void Openen(string pad, string? wachtwoord = null)
	{
		// Werk.Openen returns null when opening fails or is cancelled, and the window then keeps
		// what it had.
		var archief = Werk.Openen(this, pad, wachtwoord);
		if (archief == null) return;
		_a = archief;
		_map = "";
		// Clears any earlier "extracted to" link, since it belonged to the previous archive.
		ToonLink("", null);
		Toon();
		_lijst.Focus();
	}

	private void Herlaad()
	{
		if (_a == null) return;
		try
		{
			// Reopens from disk with the same password, so the list reflects what an add or delete
			// changed.
			_a = Archief.Open(_a.Bestand, _a.Wachtwoord);
			// If the current folder no longer appears as a folder entry, the view falls back to
			// the top.
			if (_map != "" && !_a.Items.Any(i => i.IsMap && i.Pad == _map)) _map = "";
		}
		catch (Exception e)
		{
			Werk.Melding(this, Werk.Uitleg(e));
			// If reopening fails, the archive is closed in the window, and Toon shows the empty
			// panel.
			_a = null;
		}
		Toon();
	}

	private void OpenKiezen()
	{
		using var kies = new OpenFileDialog
		{
			Title = "Archief openen",
			Filter = "Archieven|" + string.Join(";", Archief.Extensies.Select(e => "*" + e)) + ";*.001" + "|Alle bestanden|*.*",
			InitialDirectory = _a == null ? null : Path.GetDirectoryName(_a.Bestand)
		};
		if (kies.ShowDialog(this) == DialogResult.OK) Openen(kies.FileName);
	}

	private void NieuwKiezen()
	{
		using var kies = new OpenFileDialog { Title = "Welke bestanden wil je inpakken?", Multiselect = true, Filter = "Alle bestanden|*.*" };
		if (kies.ShowDialog(this) != DialogResult.OK) return;
		NieuwArchief(kies.FileNames);
	}

	private void NieuwArchief(IReadOnlyList<string> paden)
	{
		using var dialoog = new InpakDialoog(paden, Program.Instellingen);
		if (dialoog.ShowDialog(this) != DialogResult.OK) return;
		// Settings are saved only once the pack dialog is confirmed.
		Program.Instellingen.Bewaar();
		var doel = Werk.Maak(this, paden, dialoog.Doel, dialoog.Formaat, dialoog.Niveau, dialoog.Wachtwoord, dialoog.Versleuteling);
		// The new archive is opened with the password chosen for it.
		if (doel != null) Openen(doel, dialoog.Wachtwoord);
	}

	private void Omhoog()
	{
		if (_a == null || _map == "") return;
		var vanuit = _map;
		// The parent is found by dropping the last segment: "a/b" becomes "a", and "a" becomes "".
		_map = _map.Contains('/') ? _map[.._map.LastIndexOf('/')] : "";
		Toon();
		// After going up, the folder just left is selected and scrolled into view.
		foreach (ListViewItem rij in _lijst.Items)
			if (rij.Tag is Item it && it.Pad == vanuit) { rij.Selected = rij.Focused = true; rij.EnsureVisible(); }
	}

	private void Activeer()
	{
		// Activates only with exactly one row selected.
		if (_lijst.SelectedItems.Count != 1) return;
		var rij = _lijst.SelectedItems[0];
		// A row without an Item is the ".." row.
		if (rij.Tag is not Item it) { Omhoog(); return; }
		if (it.IsMap) { _map = it.Pad; Toon(); return; }
		if (Archief.IsArchief(it.Naam) && MessageBox.Show(this, it.Naam + " is zelf ook een archief. In Zip openen?", "Zip", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
		{
			// A nested archive is first extracted to a temp copy, and that copy is opened in place
			// of the current archive.
			var kopie = NaarTijdelijk([it.Pad]);
			if (kopie != null) Openen(kopie[0]);
			return;
		}
		BestandOpenen(it);
	}

	private void BestandOpenen(Item it)
	{
		var kopie = NaarTijdelijk([it.Pad]);
		if (kopie == null) return;
		try
		{
			// UseShellExecute hands the extracted copy to whatever program Windows associates with
			// it.
			Process.Start(new ProcessStartInfo(kopie[0]) { UseShellExecute = true });
		}
		catch (Exception e)
		{
			Werk.Melding(this, it.Naam + " kan niet geopend worden.\n\n" + e.Message);
		}
	}

	/// <summary>Waar bestanden heen gaan die geopend worden en dus op schijf moeten staan.</summary>
	private static string TijdelijkeMap => Path.Combine(Path.GetTempPath(), "Zip");

	private string[]? NaarTijdelijk(IReadOnlyCollection<string> keuze)
	{
		if (_a == null) return null;
		// Each call gets a new subfolder named by 8 hex characters of a GUID, so extracting
		// entries with the same name twice does not collide.
		var map = Path.Combine(TijdelijkeMap, Guid.NewGuid().ToString("N")[..8]);
		var a = _a;
		// Werk.Uitpakken takes the archive by ref and may hand back a different instance, which is
		// stored back in _a.
		var uit = Werk.Uitpakken(this, ref a, map, keuze, _map);
		_a = a;
		// Null or Gestopt counts as no result, and callers then do nothing.
		if (uit == null || uit.Gestopt) return null;
		return keuze.Select(k =>
		{
			// Entries are extracted relative to the current folder, so its prefix is cut off. With
			// _map "docs" and k "docs/a.txt", the result is map\a.txt.
			var naam = _map == "" ? k : k[(_map.Length + 1)..];
			return Path.Combine(map, naam.Replace('/', '\\'));
		}).ToArray();
	}

	/// <summary>Ruimt de tijdelijke kopieën op; zonder alles alleen wat ouder is dan een dag.</summary>
	public static void TijdelijkOpruimen(bool alles)
	{
		try
		{
			if (!Directory.Exists(TijdelijkeMap)) return;
			// Without alles, only subfolders created more than a day ago are deleted. A folder
			// that cannot be deleted is skipped, and any other error ends the cleanup silently.
			foreach (var m in Directory.GetDirectories(TijdelijkeMap))
				if (alles || Directory.GetCreationTime(m) < DateTime.Now.AddDays(-1))
					try { Directory.Delete(m, true); } catch { }
		}
		catch { }
	}

	// ---------------------------------------------------------------------------
	// Bewerken
	// ---------------------------------------------------------------------------

	private List<string> Gekozen() => _lijst.SelectedItems.Cast<ListViewItem>().Select(l => l.Tag).OfType<Item>().Select(i => i.Pad).ToList();

	private enum Bestemming { EigenMap, Hier, Kiezen }

	private void UitpakkenNaar(Bestemming b)
	{
		if (_a == null) return;
		// Is er iets gekozen, dan gaat alleen dat uit; anders de huidige map, of in de bovenste map alles.
		var gekozen = Gekozen();
		// A selection extracts only the selection. With no selection inside a folder, the current
		// folder itself is extracted. With no selection at the top, keuze is null, meaning the
		// whole archive.
		IReadOnlyCollection<string>? keuze = gekozen.Count > 0 ? gekozen : (_map != "" ? [_map] : null);
		// For a selection or the current folder, _map is passed as the base path, as in
		// NaarTijdelijk; the whole archive uses "".
		var binnen = keuze == null ? "" : _map;
		var basis = Path.GetDirectoryName(_a.Bestand)!;

		var a = _a;
		string? doel;
		switch (b)
		{
			case Bestemming.EigenMap:
				// The whole archive goes through Werk.NaarEigenMap. A selection goes into the
				// folder named by Archief.EigenMapNaam next to the archive. doel stays null if
				// extraction stopped.
				doel = keuze == null
					? Werk.NaarEigenMap(this, a, null)
					: (Path.Combine(basis, Archief.EigenMapNaam(a.Bestand)) is string m && Werk.Uitpakken(this, ref a, m, keuze, binnen) is { Gestopt: false } ? m : null);
				break;
			case Bestemming.Hier:
				var uit = Werk.Uitpakken(this, ref a, basis, keuze, binnen);
				doel = uit is { Gestopt: false } ? basis : null;
				break;
			default:
				using (var kies = new FolderBrowserDialog { Description = "Waar moet het heen?", SelectedPath = basis })
				{
					if (kies.ShowDialog(this) != DialogResult.OK) return;
					var pak = Werk.Uitpakken(this, ref a, kies.SelectedPath, keuze, binnen);
					doel = pak is { Gestopt: false } ? kies.SelectedPath : null;
				}
				break;
		}
		_a = a;
		if (doel != null)
			ToonLink("Uitgepakt naar " + Path.GetFileName(doel.TrimEnd('\\')) + ", openen", () => Werk.ToonInVerkenner(doel));
	}

	/// <summary>Sleept gekozen bestanden en mappen uit het archief naar Verkenner.</summary>
	private void SleepUit()
	{
		var gekozen = Gekozen();
		if (gekozen.Count == 0) return;
		// The files must exist on disk before the drag starts, so they are extracted to temp
		// first.
		var kopie = NaarTijdelijk(gekozen);
		if (kopie == null) return;
		_sleeptUit = true;
		try
		{
			// DoDragDrop blocks until the drop ends, and finally clears the flag even if the drag
			// throws.
			_ = _lijst.DoDragDrop(new DataObject(DataFormats.FileDrop, kopie), DragDropEffects.Copy);
		}
		finally { _sleeptUit = false; }
	}

	// ---------------------------------------------------------------------------
	// Slepen naar het venster
	// ---------------------------------------------------------------------------

	private void OpSleep(object? sender, DragEventArgs e)
	{
		// Accepts only file drops, and none while this window's own drag out is running.
		e.Effect = !_sleeptUit && e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
	}

	private void Neerzetten(object? sender, DragEventArgs e)
	{
		if (_sleeptUit || e.Data?.GetData(DataFormats.FileDrop) is not string[] paden || paden.Length == 0) return;
		// Deferred with BeginInvoke so the drop event returns before Ontvang shows dialogs and
		// does its work.
		BeginInvoke(new Action(() => Ontvang(paden)));
	}

	private void Ontvang(string[] paden)
	{
		// A single existing file with an archive extension is opened rather than added or packed.
		var eenArchief = paden.Length == 1 && File.Exists(paden[0]) && Archief.IsArchief(paden[0]);

		if (_a == null)
		{
			if (eenArchief) Openen(paden[0]);
			else NieuwArchief(paden);
			return;
		}
		if (!_a.Aanpasbaar)
		{
			if (eenArchief) Openen(paden[0]);
			else Werk.Melding(this, "Zip kan alleen zip-archieven aanpassen; dit is " + _a.Soort + ". Maak met Meer > Nieuw archief een zip.");
			return;
		}

		// The question names the target as the archive name plus its folders, joined with ›.
		var hier = _map == "" ? Path.GetFileName(_a.Bestand) : Path.GetFileName(_a.Bestand) + " › " + _map.Replace("/", " › ");
		var wat = paden.Length == 1 ? Path.GetFileName(paden[0]) : $"{paden.Length} onderdelen";
		if (MessageBox.Show(this, $"{wat} toevoegen aan {hier}?", "Toevoegen", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
		Toevoegen(paden);
	}

	private void ToevoegenKiezen()
	{
		if (_a is not { Aanpasbaar: true }) return;
		using var kies = new OpenFileDialog { Title = "Bestanden toevoegen", Multiselect = true, Filter = "Alle bestanden|*.*" };
		if (kies.ShowDialog(this) == DialogResult.OK) Toevoegen(kies.FileNames);
	}

	private void Toevoegen(string[] paden)
	{
		var a = _a!;
		// ww starts as the known password. On WachtwoordNodigException, the loop asks for a new
		// one, with e.WasFout telling the dialog whether the last one was wrong, and tries again;
		// a null answer ends the loop.
		var ww = a.Wachtwoord;
		while (true)
		{
			try
			{
				// Runs under a progress window that passes progress and a cancel token. Name
				// clashes are asked about in BestaatAlDialoog through f.Vraag.
				VoortgangForm.Doe(this, "Toevoegen", "Toevoegen aan " + Path.GetFileName(a.Bestand), (f, p, ct) =>
					Inpakken.Toevoegen(a.Bestand, paden, _map, Program.Instellingen.Niveau,
						naam => f.Vraag(w => BestaatAlDialoog.Vraag(w, naam, "in het archief")), p, ct, ww));
				// If a different password was needed, the archive is reopened with it, so Herlaad
				// below reuses it through _a.Wachtwoord.
				if (ww != a.Wachtwoord) _a = Archief.Open(a.Bestand, ww);
				break;
			}
			catch (WachtwoordNodigException e)
			{
				ww = WachtwoordDialoog.Vraag(this, a.Bestand, e.WasFout);
				if (ww == null) break;
			}
			catch (Exception e)
			{
				Werk.Melding(this, "Toevoegen is niet gelukt.\n\n" + Werk.Uitleg(e));
				break;
			}
		}
		// Herlaad runs after success, failure and cancel alike.
		Herlaad();
	}

	private void Verwijderen()
	{
		if (_a is not { Aanpasbaar: true } a) return;
		var keuze = Gekozen();
		if (keuze.Count == 0) return;
		// A single entry is named by the last segment of its path.
		var wat = keuze.Count == 1 ? keuze[0][(keuze[0].LastIndexOf('/') + 1)..] : $"{keuze.Count} onderdelen";
		// The default button is No, so pressing Enter does not delete.
		if (MessageBox.Show(this, $"{wat} uit {Path.GetFileName(a.Bestand)} verwijderen?\n\nDit kan niet ongedaan worden gemaakt.", "Verwijderen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
		try
		{
			Inpakken.Verwijderen(a.Bestand, keuze);
		}
		catch (Exception e)
		{
			Werk.Melding(this, "Verwijderen is niet gelukt.\n\n" + Werk.Uitleg(e));
		}
		Herlaad();
	}

	// ---------------------------------------------------------------------------
	// Menu en toetsenbord
	// ---------------------------------------------------------------------------

	private void VulMenu(System.ComponentModel.CancelEventArgs e)
	{
		// The menu is rebuilt on each opening, so it matches the current selection and whether the
		// archive can be changed.
		_menu.Items.Clear();
		var keuze = Gekozen();
		if (_a == null) { e.Cancel = true; return; }

		if (keuze.Count == 1 && _lijst.SelectedItems[0].Tag is Item)
			_menu.Items.Add("Openen", null, (_, _) => Activeer()).Font = new Font(_menu.Font, FontStyle.Bold);

		// Only the wording depends on the selection; UitpakkenNaar itself handles an empty
		// selection.
		var doel = keuze.Count == 0 ? "Alles uitpakken" : "Uitpakken";
		_menu.Items.Add(doel + " naar een eigen map", null, (_, _) => UitpakkenNaar(Bestemming.EigenMap));
		_menu.Items.Add(doel + " naar de map van het archief", null, (_, _) => UitpakkenNaar(Bestemming.Hier));
		_menu.Items.Add(doel + " naar...", null, (_, _) => UitpakkenNaar(Bestemming.Kiezen));

		if (_a.Aanpasbaar)
		{
			_menu.Items.Add(new ToolStripSeparator());
			_menu.Items.Add("Bestanden toevoegen...", null, (_, _) => ToevoegenKiezen());
			if (keuze.Count > 0) _menu.Items.Add("Verwijderen uit archief    Del", null, (_, _) => Verwijderen());
		}
	}

	private void Toetsen(object? sender, KeyEventArgs e)
	{
		// Ctrl+O works without an archive; all other keys need one. KeyPreview lets the form see
		// the keys before the list does.
		if (e.Control && e.KeyCode == Keys.O) { OpenKiezen(); e.Handled = true; return; }
		if (_a == null) return;
		if (e.KeyCode == Keys.Back || (e.Alt && e.KeyCode == Keys.Left)) { Omhoog(); e.Handled = true; return; }
		// Delete acts only while the list has focus.
		if (e.KeyCode == Keys.Delete && _lijst.Focused) { Verwijderen(); e.Handled = true; return; }
		if (e.Control && e.KeyCode == Keys.A)
		{
			_lijst.BeginUpdate();
			// Ctrl+A selects every entry but leaves the ".." row unselected.
			foreach (ListViewItem r in _lijst.Items) r.Selected = r.Tag is Item;
			_lijst.EndUpdate();
			e.Handled = true;
		}
	}

	// ---------------------------------------------------------------------------
	// Weergave en bijwerken
	// ---------------------------------------------------------------------------

	private void ZetThema(string mode)
	{
		// The order matters: store the mode, switch the theme and repaint the window, redraw the
		// glyphs in the new colours, rebuild the menu so the right entry is checked, and rebuild
		// the breadcrumbs and list.
		Program.Instellingen.Thema = mode;
		Program.Instellingen.Bewaar();
		Theme.Set(mode);
		Theme.ApplyWindow(this);
		Glyphs();
		BouwMeerMenu();
		Toon();
		Invalidate(true);
	}

	private void Over()
	{
		MessageBox.Show(this,
			"Zip " + Updater.CurrentVersion + "\nVoorbeeld Software\n\n" +
			"Uitpakken: zip, rar, 7z, tar, gz, bz2, xz, zst.\n" +
			"Inpakken: zip (ook met wachtwoord, AES-256) en tar.gz.\n\n" +
			"Rar, 7z en de meeste andere soorten lezen gebeurt met SharpCompress (MIT-licentie).\n" +
			"Rar-archieven met versleutelde bestandsnamen opent Zip met UnRAR.dll van RARLAB. UnRAR.dll is freeware en mag in elk programma gebruikt worden om rar-archieven uit te pakken.",
			"Over Zip", MessageBoxButtons.OK, MessageBoxIcon.Information);
	}

	private void BewaarMaat()
	{
		// Only a normal window's size is saved, so a maximized or minimized size is never stored.
		if (WindowState != FormWindowState.Normal) return;
		// Stored in 96-DPI units: a 1200-pixel width at 144 DPI is saved as 800.
		Program.Instellingen.Breedte = (int)(Width * 96f / DeviceDpi);
		Program.Instellingen.Hoogte = (int)(Height * 96f / DeviceDpi);
		Program.Instellingen.Bewaar();
	}

	private async Task ZoekUpdate(bool handmatig = false)
	{
		var ins = Program.Instellingen;
		// Automatic checks run only for an installed copy and at most once a day; a manual check
		// always runs.
		if (!handmatig && (!Updater.RunningInstalled || DateTime.Now - ins.LaatsteUpdateCheck < TimeSpan.FromDays(1))) return;
		try
		{
			_nieuw = await Updater.CheckAsync();
			// The check time is stored only after a successful check.
			ins.LaatsteUpdateCheck = DateTime.Now;
			ins.Bewaar();
			if (_nieuw != null) { _update.Text = "Versie " + _nieuw.Version + " staat klaar: bijwerken"; _update.Visible = true; }
			else if (handmatig) MessageBox.Show(this, "Je hebt de nieuwste versie (" + Updater.CurrentVersion + ").", "Zip", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		catch (Exception e)
		{
			// Failed automatic checks stay silent; only a manual check reports the error.
			if (handmatig) Werk.Melding(this, "Zoeken naar een nieuwe versie lukte niet.\n\n" + e.Message);
		}
	}

	private async Task Bijwerken()
	{
		if (_nieuw == null) return;
		// The link is disabled during the download, so it cannot start twice.
		_update.Enabled = false;
		try
		{
			// Download progress is shown in the link text. "/bijwerken" is passed to the started
			// download, and this window closes once it has started.
			await Updater.DownloadAndStartAsync(_nieuw, new Progress<int>(p => _update.Text = $"Ophalen... {p}%"), default, "/bijwerken");
			Close();
		}
		catch (Exception e)
		{
			Werk.Melding(this, "Bijwerken lukte niet.\n\n" + e.Message);
			// On failure, the link text and the link itself are restored, so the user can try
			// again.
			_update.Text = "Versie " + _nieuw.Version + " staat klaar: bijwerken";
			_update.Enabled = true;
		}
	}

	/// <summary>Zo kan het vanzelf lopen zonder echte muizen.</summary>
	public void SelecteerVoorProef(int n)
	{
		// Selects the first n rows, clamped to the row count; that includes the ".." row when it
		// is there.
		for (var i = 0; i < Math.Min(n, _lijst.Items.Count); i++) _lijst.Items[i].Selected = true;
	}

	/// <summary>
	/// Lists the status label's text, bounds and visibility, plus the strip's bounds and item
	/// count, in one string.
	/// </summary>
	public string StatusVoorProef => $"'{_info.Text}' {_info.Bounds} zichtbaar={_info.Visible} strip={_status.Bounds} items={_status.Items.Count}";

	public void GaNaarMap(string map)
	{
		// Sets the folder without checking that it exists in the archive.
		_map = map;
		Toon();
	}

	/// <summary>Mappen eerst; daarna op de kolom waarop geklikt is, naar die ene om en om.</summary>
	private sealed class Volgorde(int kolom, bool oplopend) : IComparer<Item>
	{
		/// <summary>
		/// Folders come before files in both directions, because this test runs before the
		/// direction is applied.
		/// </summary>
		public int Compare(Item? x, Item? y)
		{
			if (x!.IsMap != y!.IsMap) return x.IsMap ? -1 : 1;
			// Column 0, the name, and any unknown index give 0 here and fall through to the name
			// compare. The type column sorts by extension, not by the type name shown.
			var c = kolom switch
			{
				1 => x.Grootte.CompareTo(y.Grootte),
				2 => x.Ingepakt.CompareTo(y.Ingepakt),
				3 => string.Compare(Path.GetExtension(x.Naam), Path.GetExtension(y.Naam), StringComparison.OrdinalIgnoreCase),
				4 => Nullable.Compare(x.Gewijzigd, y.Gewijzigd),
				_ => 0
			};
			// Ties on the chosen column are broken by name with natural number order.
			if (c == 0) c = NatuurlijkeVolgorde(x.Naam, y.Naam);
			// Descending order negates the whole result, including the name tie-break; an entry
			// without a date sorts before dated entries when ascending.
			return oplopend ? c : -c;
		}
	}
}
