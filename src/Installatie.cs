/*
 * Where Zip lives once it is installed, for the current user only, so no admin rights are
 * needed: the program's files in Dir, the version and uninstall entry and the Explorer menu verbs
 * under the current user's registry, and plain shortcut files in the Start menu and, when asked,
 * on the desktop. Uninstall removes all of that again.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Zip;

static class Installatie
{
    const string UninstallSleutel = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Zip";
    /// <summary>De menuwerkwoorden: voor bestanden alle vier, voor mappen alleen het inpakken.</summary>
    static readonly (string Sleutel, string Tekst, string Wijze, bool Map)[] Werkwoorden =
    [
        ("1hier", "Hier uitpakken", "--hier", false),
        ("2map", "Uitpakken naar eigen map", "--map", false),
        ("3inpakken", "Toevoegen aan zip", "--inpakken", true),
        ("4inpakkenals", "Inpakken als…", "--inpakken-als", true),
    ];

    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Zip");
    public static string Exe => Path.Combine(Dir, "Zip.exe");
    public static bool IsInstalled => File.Exists(Exe);
    public static string? InstalledVersion => Registry.CurrentUser.OpenSubKey(UninstallSleutel)?.GetValue("DisplayVersion") as string;
    public static bool HasDesktopLink => File.Exists(Snelkoppeling(Environment.SpecialFolder.DesktopDirectory));

    /// <summary>Het Start-menu staat in de programmagegevens van de gebruiker, zoals in Windows.</summary>
    static string Snelkoppeling(Environment.SpecialFolder waar) => waar == Environment.SpecialFolder.Programs
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Zip.url")
        : Path.Combine(Environment.GetFolderPath(waar, Environment.SpecialFolderOption.DoNotVerify), "Zip.url");

    /// <summary>Kopieert exe als Zip.exe, met de bestanden die ernaast horen, en meldt Zip aan.</summary>
    public static void Install(string exe, string version, bool desktopLink)
    {
        Directory.CreateDirectory(Dir);
        var bron = Path.GetDirectoryName(Path.GetFullPath(exe))!;
        if (!string.Equals(Path.GetFullPath(exe), Exe, StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(exe, Exe, true);
            // Without <setup>.exe.config, the Zip.exe.config that the build leaves beside it.
            var config = File.Exists(exe + ".config") ? exe + ".config" : Path.Combine(bron, "Zip.exe.config");
            if (File.Exists(config)) File.Copy(config, Exe + ".config", true);
            foreach (var f in Directory.EnumerateFiles(bron).Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".so", StringComparison.Ordinal)))
                File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)), true);
        }

        using (var k = Registry.CurrentUser.CreateSubKey(UninstallSleutel))
        {
            k.SetValue("DisplayName", "Zip");
            k.SetValue("DisplayVersion", version);
            k.SetValue("Publisher", "Voorbeeld Software");
            k.SetValue("InstallLocation", Dir);
            k.SetValue("DisplayIcon", Exe);
            k.SetValue("UninstallString", $"\"{Exe}\" --verwijderen");
            k.SetValue("QuietUninstallString", $"\"{Exe}\" --verwijderen /S");
            k.SetValue("NoModify", 1);
            k.SetValue("NoRepair", 1);
        }
        foreach (var soort in new[] { "*", "Directory" })
        {
            using var zip = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{soort}\shell\Zip");
            zip.SetValue("MUIVerb", "Zip");
            zip.SetValue("Icon", Exe);
            zip.SetValue("SubCommands", "");
            foreach (var w in Werkwoorden.Where(w => w.Map || soort == "*"))
            {
                using var k = zip.CreateSubKey($@"shell\{w.Sleutel}");
                k.SetValue("MUIVerb", w.Tekst);
                using var c = k.CreateSubKey("command");
                c.SetValue("", $"\"{Exe}\" {w.Wijze} \"%1\"");
            }
        }

        MaakSnelkoppeling(Environment.SpecialFolder.Programs);
        if (desktopLink) MaakSnelkoppeling(Environment.SpecialFolder.DesktopDirectory);
        else File.Delete(Snelkoppeling(Environment.SpecialFolder.DesktopDirectory));
    }

    /// <summary>Een internetsnelkoppeling naar Exe; Windows leest die net als een .lnk.</summary>
    static void MaakSnelkoppeling(Environment.SpecialFolder waar)
    {
        var pad = Snelkoppeling(waar);
        Directory.CreateDirectory(Path.GetDirectoryName(pad)!);
        File.WriteAllText(pad, $"[InternetShortcut]\r\nURL={new Uri(Exe).AbsoluteUri}\r\nIconFile={Exe}\r\nIconIndex=0\r\n");
    }

    /// <summary>Haalt alles weg wat Install neerzette. Er wordt dan niets meer gevraagd, ook niet als <paramref name="gevraagd"/> onwaar is.</summary>
    public static void Uninstall(bool gevraagd)
    {
        Registry.CurrentUser.DeleteSubKeyTree(UninstallSleutel, false);
        foreach (var soort in new[] { "*", "Directory" })
            Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{soort}\shell\Zip", false);
        File.Delete(Snelkoppeling(Environment.SpecialFolder.Programs));
        File.Delete(Snelkoppeling(Environment.SpecialFolder.DesktopDirectory));
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
    }

    /// <summary>De andere processen die Exe draaien.</summary>
    public static List<Process> RunningInstances()
    {
        using var zelf = Process.GetCurrentProcess();
        var programma = zelf.MainModule?.FileName;
        return Process.GetProcesses().Where(p => p.Id != zelf.Id && Draait(p, programma)).ToList();
    }

    static bool Draait(Process p, string? eigenProgramma)
    {
        // Onder Mono is de hoofdmodule mono zelf, net als bij dit proces; Zip.exe staat dan in de opdrachtregel.
        // Een ander programma met Zip.exe als argument (timeout, xvfb-run) telt niet.
        var opdracht = $"/proc/{p.Id}/cmdline";
        try
        {
            var programma = p.MainModule?.FileName;
            return string.Equals(programma, Exe, StringComparison.OrdinalIgnoreCase)
                || programma == eigenProgramma && File.Exists(opdracht) && File.ReadAllText(opdracht).Split('\0').Contains(Exe);
        }
        catch { return false; }
    }

    /// <summary>Vraagt de andere vensters van Zip te sluiten en wacht; waar als er daarna geen meer draait.</summary>
    public static bool CloseRunning(TimeSpan wacht)
    {
        var einde = DateTime.Now + wacht;
        foreach (var p in RunningInstances())
            try { p.CloseMainWindow(); } catch { }
        while (RunningInstances().Count > 0)
        {
            if (DateTime.Now > einde) return false;
            Thread.Sleep(200);
        }
        return true;
    }
}
