/*
 * Routes the single executable's command line to one of several modes: console checks and zip
 * creation that return exit codes, installer handoff, uninstall, offscreen screenshots, Explorer
 * menu actions, or the main window. The console modes are handled first, before Windows Forms
 * setup and before saved settings are loaded into the static Instellingen property. The GUI modes
 * run after settings and theme are set. Explorer actions send their paths through Verzamelaar
 * first and end the process with 0 when it returns nothing.
 */
namespace Zip;

static class Program
{
    /// <summary>Het icoon van deze app: het ingebakken icoon van de exe, zodat de bureaubladsnelkoppeling en het venster hetzelfde pictogram hebben.</summary>
    static Icon? _pictogram;
    /// <summary>
    /// The icon is extracted once and cached. ExtractAssociatedIcon can return null, and then the
    /// generic application icon is used.
    /// </summary>
    public static Icon Pictogram => _pictogram ??= Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;

    [STAThread]
    static int Main(string[] args)
    {
        // These modes run before ApplicationConfiguration and settings loading, so they work
        // without the GUI setup or saved settings. Each one returns its own exit code.
        if (args.Length >= 3 && args[0] == "--proef")
            return Proef.Run(args[1], args[2]);
        if (args.Length >= 3 && args[0] == "--zipmaken")
            return ZipMaken(args.Skip(1).ToArray());
        if (args.Length == 2 && args[0] == "--handtekening")
        {
            // Probleem returns null when there is no problem. That gives exit code 0 with a fixed
            // success line, and exit code 1 with the problem text otherwise.
            string? probleem = Handtekening.Probleem(args[1]);
            Console.WriteLine(probleem ?? "Ondertekend door Voorbeeld Software");
            return probleem == null ? 0 : 1;
        }
        if (args.Length >= 2 && args[0] == "--menuproef")       // [exe, map|-, [--doe, id, paden...]|paden...]
        {
            // Example: "--menuproef m --doe x a b" gives doe "x" and paths "a","b" from index 4.
            // "--menuproef m a b" gives doe null and paths from index 2. The Length > 3 test makes
            // sure an id follows "--doe".
            string? doe = args.Length > 3 && args[2] == "--doe" ? args[3] : null;
            return MenuProef.Run(args[1], doe, args.Skip(doe != null ? 4 : 2).ToArray());
        }
        ApplicationConfiguration.Initialize();
        // With CatchException, UI-thread exceptions reach the handler below, which shows a message
        // instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Werk.Melding(null, "Er ging iets mis in Zip.\n\n" + e.Exception.Message);
        Instellingen = Zip.Instellingen.Laad();
        // A nonempty ZIP_THEMA environment variable overrides the saved theme.
        var thema = Environment.GetEnvironmentVariable("ZIP_THEMA");
        Theme.Set(thema is { Length: > 0 } ? thema : Instellingen.Thema);

        // The setup check comes after settings and theme are loaded, so the setup window is themed
        // too.
        if (args.FirstOrDefault() != "--verwijderen" && Setup.IsSetup(args))
            return Setup.Start(args);

        // The first argument is the mode only if it starts with "--". Later "--" switches are
        // dropped from the paths. Example: "--hier a.zip --x b.zip" gives mode "--hier" with paths
        // a.zip and b.zip.
        string modus = args.Length != 0 && args[0].StartsWith("--") ? args[0] : "";
        string[] paden = args.Skip(modus == "" ? 0 : 1).Where(a => !a.StartsWith("--")).ToArray();

        switch (modus)
        {
            case "--verwijderen":
                return Uninstall(args.Contains("/S"));
            case "--plaatje":
                return Plaatje(args);
            case "--hier": case "--map": case "--inpakken": case "--inpakken-als":
                // The mode name is passed without its dashes, e.g. "inpakken-als". A null or empty
                // result exits with 0 and does no work.
                var verzameld = Verzamelaar.Verzamel(modus.TrimStart('-'), paden);
                if (verzameld == null || verzameld.Count == 0)
                    return 0;
                switch (modus)
                {
                    case "--hier": foreach (var pad in verzameld.Where(Archief.IsArchief)) Werk.Hier(pad); break;
                    // Only archive paths are handled here. Each one is opened without an owner
                    // window and skipped when Openen returns null.
                    case "--map": foreach (var pad in verzameld.Where(Archief.IsArchief)) { var archief = Werk.Openen(null, pad); if (archief != null) Werk.NaarEigenMap(null, archief); } break;
                    case "--inpakken": Werk.SnelInpakken(verzameld); break;
                    default: Werk.InpakkenMetVragen(verzameld); break;
                }
                return 0;
        }
        var venster = new MainForm();
        // Opening is deferred to Shown so the window exists first. One existing archive opens
        // directly. Otherwise, if every path exists as a file or folder, the branch below runs.
        if (paden.Length == 1 && File.Exists(paden[0]) && Archief.IsArchief(paden[0]))
            venster.Shown += (_, _) => venster.Openen(paden[0], null);
        else if (paden.Length != 0 && paden.All(p => File.Exists(p) || Directory.Exists(p)))
            venster.Shown += (_, _) =>
            {
                // A single existing non-archive file is still passed to Openen. Several paths, or
                // any folder, go to the packing dialog.
                if (paden.Length == 1 && File.Exists(paden[0]))
                    venster.Openen(paden[0], null);
                else
                    Werk.InpakkenMetVragen(paden);
            };
        Application.Run(venster);
        return 0;
    }

    /// <summary>Opdrachtregel: <c>--zipmaken uitvoer [--wachtwoord w] [--zipcrypto] [--opslaan] invoer…</c>. Pakt de invoer in een zip-bestand.</summary>
    static int ZipMaken(string[] argumenten)
    {
        // The first argument is the output path. The defaults are AES-256 and normal level. A
        // trailing "--wachtwoord" with no value, or any unknown token, is added as an input path.
        string pad = argumenten[0];
        string? wachtwoord = null;
        var versleuteling = Versleuteling.Aes256;
        var niveau = Niveau.Normaal;
        var paden = new List<string>();
        for (int i = 1; i < argumenten.Length; i++)
            if (argumenten[i] == "--wachtwoord" && i + 1 < argumenten.Length) wachtwoord = argumenten[++i];
            else if (argumenten[i] == "--zipcrypto") versleuteling = Versleuteling.ZipCrypto;
            else if (argumenten[i] == "--opslaan") niveau = Niveau.Opslaan;
            else paden.Add(argumenten[i]);
        // The password is checked before anything is written. A rejection prints its reason to
        // stderr and exits with 2.
        if (wachtwoord != null)
            if (Inpakken.WachtwoordProbleem(wachtwoord) is { } probleem)
            {
                Console.Error.WriteLine(probleem);
                return 2;
            }
        var uitkomst = Inpakken.Maak(paden, pad, Formaat.Zip, niveau, null, default, wachtwoord, versleuteling);
        foreach (var fout in uitkomst.Fouten)
            Console.Error.WriteLine(fout);
        // Exit code 1 if any file error was reported, otherwise 0.
        return uitkomst.Fouten.Count == 0 ? 0 : 1;
    }

    /// <summary>Verwijdert Zip van deze pc; met <paramref name="silent"/> zonder vragen of meldingen.</summary>
    static int Uninstall(bool silent)
    {
        // Records whether the user confirmed, so Installatie.Uninstall knows a question was
        // already asked. Exit codes: 1 declined, 2 Zip still running after 5 seconds, 0 removed.
        bool gevraagd = false;
        if (!silent)
        {
            if (MessageBox.Show("Zip van deze pc verwijderen?", "Zip verwijderen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 1;
            gevraagd = true;
        }
        if (!Installatie.CloseRunning(TimeSpan.FromSeconds(5)))
        {
            if (!silent)
                MessageBox.Show("Sluit Zip eerst af en probeer het daarna opnieuw.", "Zip verwijderen");
            return 2;
        }
        Installatie.Uninstall(gevraagd);
        if (!silent)
            MessageBox.Show("Zip is verwijderd.", "Zip verwijderen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    /// <summary>Schermafbeelding voor proeven: <c>--plaatje uitvoer.png [soort|archief|-] [map|-] [selectie]</c>.</summary>
    static int Plaatje(string[] args)
    {
        var png = args[1];
        // The folder of the png path is created up front so Save cannot fail on a missing folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(png))!);
        var soort = args.Length > 2 ? args[2] : null;
        // Any second argument that is not a listed dialog switch gives the main window, including
        // an archive path, "-" or no argument at all.
        Form venster = soort switch
        {
            "--wachtwoord" => new WachtwoordDialoog("D:\\Downloads\\f\u000Coto's.rar", true),
            "--inpakken" => new InpakDialoog([Path.GetTempPath() + "Vakantie é"], Instellingen),
            "--inpakken-aes" => new InpakDialoog([Path.GetTempPath() + "Vakantie é"], Instellingen).MetWachtwoord("geheim", Versleuteling.Aes256),
            "--inpakken-zipcrypto" => new InpakDialoog([Path.GetTempPath() + "Vakantie é"], Instellingen).MetWachtwoord("geheim", Versleuteling.ZipCrypto),
            "--bestaat" => new BestaatAlDialoog("Vakantie é/klein é.txt", "in de doelmap"),
            "--setup" => new SetupForm(Updater.CurrentVersion),
            _ => new MainForm { NietBewaren = true },
        };
        // The second argument is opened as an archive unless it is "-". An optional folder and
        // selection index follow, and a non-numeric index makes int.Parse throw.
        if (venster is MainForm hoofdvenster && soort is { } archief && archief != "-")
        {
            hoofdvenster.Shown += (_, _) =>
            {
                hoofdvenster.Openen(archief, null);
                if (args.Length > 3 && args[3] != "-")
                    hoofdvenster.GaNaarMap(args[3]);
                if (args.Length > 4)
                    hoofdvenster.SelecteerVoorProef(int.Parse(args[4]));
            };
        }
        if (venster is Dialoog)
            venster.Load += (_, _) => Theme.ApplyWindow(venster);
        BuitenBeeld(venster, png);
        Application.Run(venster);
        return 0;
    }

    /// <summary>Mono tekent met DrawToBitmap alleen het besturingselement zelf, en dat binnen Bounds: elk kind apart, op zijn plaats.</summary>
    static void Teken(Control c, Graphics g, Point plek)
    {
        using (var b = new Bitmap(Math.Max(1, c.Width), Math.Max(1, c.Height)))
        {
            var plaats = c.Location;
            c.Location = Point.Empty;
            c.DrawToBitmap(b, new Rectangle(Point.Empty, c.Size));
            c.Location = plaats;
            g.DrawImage(b, plek);
        }
        // Mono houdt de onderdelen van bijvoorbeeld een lijst (kop, regels) als verborgen kinderen bij.
        var kinderen = c.Controls.GetType().GetMethod("GetAllControls", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.Invoke(c.Controls, null) as Control[];
        foreach (var k in (kinderen ?? c.Controls.Cast<Control>()).Where(k => k.Visible).Reverse())
            Teken(k, g, plek + (Size)k.Location);
    }

    /// <summary>Toont het venster buiten beeld, bewaart het na het tonen als png en sluit het daarna.</summary>
    public static void BuitenBeeld(Form f, string png)
    {
        // A Manual start position at -5000,-5000 keeps the window off screen, and it also stays
        // out of the taskbar.
        f.StartPosition = FormStartPosition.Manual;
        f.Location = new Point(-5000, -5000);
        f.ShowInTaskbar = false;
        f.Shown += async (_, _) =>
        {
            // The window gets 600 ms after Shown before the capture.
            await Task.Delay(600);
            using var plaatje = new Bitmap(f.Width, f.Height);
            using (var g = Graphics.FromImage(plaatje)) Teken(f, g, Point.Empty);
            plaatje.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            // The main window also writes its status text next to the image, as png + ".txt".
            if (f is MainForm hoofdvenster)
                File.WriteAllText(png + ".txt", hoofdvenster.StatusVoorProef);
            f.Close();
        };
    }

    /// <summary>
    /// Holds a default instance until Main loads the saved settings. Modes handled before loading
    /// see only this default.
    /// </summary>
    public static Instellingen Instellingen { get; private set; } = new();
}
